/*
 * Adds HttpClient helpers for sending requests and checking reachability. PatchAsync and PostAsync
 * return a result instead of throwing when the send is cancelled. The availability checks share
 * the private Ping, which sends a GET with a two-second limit and reports true only for a 200
 * reply. AreAppServersAvailable runs both pings at once and is true only when both succeed.
 * IsInternetConnected reads the device's network access state and sends no request.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

using Microsoft.Maui.Networking;

namespace GalreBex
{
    public static class HttpClientExtensions
    {
        /// <summary>
        /// PATCH is built as a custom HttpMethod. On cancellation the caller gets a request-timeout
        /// response rather than an exception, so check the status before trusting it.
        /// </summary>
        public static async Task<HttpResponseMessage> PatchAsync(this HttpClient client, Uri requestUri, HttpContent iContent)
        {
            var method = new HttpMethod("PATCH");
            var request = new HttpRequestMessage(method, requestUri)
             {
                 Content = iContent
             };

            // Starts as a timed-out response so a cancelled send still returns non-null, and fails.
            HttpResponseMessage response = new HttpResponseMessage(System.Net.HttpStatusCode.RequestTimeout);
            try
            {
                response = await client.SendAsync(request);
            }
            catch (TaskCanceledException e)
            {
                Logger.Debug(e, "HttpClientExtensions->PatchAsync() - Task Cancelled!");
            }
            return response;
        }

        /// <summary>
        /// Unlike PatchAsync, a cancelled send returns null rather than a timeout response, so
        /// callers must check for null before reading the status.
        /// </summary>
        public static async Task<HttpResponseMessage> PostAsync(this HttpClient client, Uri requestUri, HttpContent iContent, HttpCompletionOption completeWhen)
        {
            HttpResponseMessage response = null;
            try
            {
                var method = new HttpMethod("POST");
                var request = new HttpRequestMessage(method, requestUri)
                 {
                     Content = iContent
                 };
                response = await client.SendAsync(request, completeWhen);

                return response;
            }
            catch (TaskCanceledException e)
            {
                Logger.Debug(e, "HttpClientExtensions->PostAsync() - Task Cancelled!");
            }

            return response;
        }


        public static bool IsInternetConnected(this HttpClient client)=> Connectivity.NetworkAccess == NetworkAccess.Internet;

        public static async Task<bool> IsCCAvailable(this HttpClient client)
        {
            string uri = Path.Combine(AppSettings.CONTENT_API_BASE_URL, "Ping");
            return await client.Ping(uri);
        }
        public static async Task<bool> IsESAvailable(this HttpClient client)
        {
            string uri = Path.Combine(AppSettings.ENTITLEMENT_BASE_URL, "ws/Ping");
            return await client.Ping(uri);
        }

        /// <summary>
        /// Both pings start before either is awaited, so the wait is bounded by the slower one,
        /// roughly two seconds, not by the sum of the two.
        /// </summary>
        public static async Task<bool> AreAppServersAvailable(this HttpClient client)
        {
            Task<bool> esPingTask = client.Ping(Path.Combine(AppSettings.ENTITLEMENT_BASE_URL, "ws/Ping"));
            Task<bool> ccPingTask = client.Ping(Path.Combine(AppSettings.CONTENT_API_BASE_URL, "Ping"));

            bool[] results = await Task.WhenAll(esPingTask, ccPingTask);
            return !results.Any(b => !b);
        }

        /// <summary>
        /// Any failure yields false, including the timeout cancelling the request, a refused
        /// connection or a malformed address. A non-200 status such as 204 or 404 also yields
        /// false.
        /// </summary>
        private static async Task<bool> Ping(this HttpClient client, string path)
        {
            using (var cancellationTokenSource = new System.Threading.CancellationTokenSource())
            {
                // The 2000 ms limit covers the whole GetAsync, so a server slower than that counts
                // as unavailable.
                cancellationTokenSource.CancelAfter(2000);
                try{
                    var pingResponse = await client.GetAsync(path, cancellationTokenSource.Token);
                    return pingResponse.StatusCode == System.Net.HttpStatusCode.OK;
                }
                catch(Exception)
                {
                    // Do nothing, this is just ping.
                }
            }

            return false;
        }
    }
}
