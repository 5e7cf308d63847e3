/*
 * Wraps one HTTP exchange. A caller sets the Uri, request type, body, headers and flags, then
 * calls SendAsync, or GetStreamAsync for the raw body. Each attempt builds a fresh
 * HttpRequestMessage and sends it through one shared static HttpClient. Static interceptor sets
 * let other code edit every outgoing request and ask for a single resend after seeing a response.
 * Cookies go through an ICookieStore resolved from DependencyService: they are loaded before
 * sending when UseCookies is set and persisted after successful replies that carry set-cookie.
 * DownloadResource instead streams a POST reply straight into a file while updating the resource's
 * byte count.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Web;

using Microsoft.Maui.Controls;

using GalreBex.Utilities.Communication;

using Application = Microsoft.Maui.Controls.Application;
namespace GalreBex
{
    public class HttpRequest
    {
        public const int STREAM_CHECK_TIME = 50;   // 50ms
        public const int STREAM_TIMEOUT = 1000;   // 1s
        public const int BUFFER_SIZE = 1024 * 16;
        public const int HTTP_CONTENT_BUFFER_MB = 5;
        /// <summary>
        /// Run before each send attempt, a resend included, in no set order since this is a
        /// HashSet. When a resend happens, an interceptor sees the same instance twice.
        /// </summary>
        public static HashSet<Action<HttpRequest>> RequestInterceptors { get; set; } = new HashSet<Action<HttpRequest>>();
        /// <summary>
        /// Every response interceptor runs after each send, and if any returns true the request is
        /// sent once more (see GetStreamAsync).
        /// </summary>
        public static HashSet<Func<HttpRequest, Task<bool>>> ResponseInterceptors { get; set; } = new HashSet<Func<HttpRequest, Task<bool>>>();



        private static HttpClient _Client ;

        /// <summary>
        /// Built on first access and then shared by all instances. The Android handler takes its
        /// cookie container from CookieStore. Buffered replies are capped at 5 * 1024 * 1024 =
        /// 5,242,880 bytes, but replies read with ResponseHeadersRead are streamed rather than
        /// buffered against that cap.
        /// </summary>
        public static HttpClient Client
        {
            get
            {
                if (_Client == null)
                    _Client = new HttpClient(new Xamarin.Android.Net.AndroidClientHandler { UseCookies = true, CookieContainer = CookieStore.GetCookieContainer() }) { MaxResponseContentBufferSize = HTTP_CONTENT_BUFFER_MB * 1024 * 1024 };

                return _Client;
            }
        }

        public const string COOKIES_KEY = "in_app_cookies";

        public HttpResponseMessage Response { get; set; }
        public HttpRequestType RequestType;

        public Uri Uri { get; set; }
        public System.Collections.Generic.Dictionary<string, string> Headers { get; set; } = new System.Collections.Generic.Dictionary<string, string>();
        public string Accepts { get; set; }
        public Encoding Encoding { get; set; } = Encoding.UTF8;
        public string ContentType { get; set; } = "application/xml";
        public bool IsResend { get; private set; }

        
        private string _PostData;
        /// <summary>
        /// Reads return a placeholder while SendingSensitiveData is true, which is the default, so
        /// ToString hides the body. CreateMessage reads the field directly, so the body that is
        /// sent is unaffected.
        /// </summary>
        public string PostData
        {
            get
            {
                if (!SendingSensitiveData)
                    return _PostData;
                else
                    return "Contains Sensitive Information";
            }

            set
            {
                _PostData = value;
            }
        }
        /// <summary>
        /// Reading throws NullReferenceException when Uri is null; setting throws for strings that
        /// are not absolute URIs.
        /// </summary>
        public string UriString
        {
            get
            {
                return Uri.AbsoluteUri;
            }

            set
            {
                Uri = new Uri(value);
            }
        }
        public string ResponseString { get; private set; } = "No Response Received!";
        public bool SendingSensitiveData { get; set; } = true;

        public bool UseCookies { get; set; }

        private static ICookieStore _CookieStore { get; set; }
        /// <summary>
        /// Resolved on first use, either the first cookie operation or the first Client creation,
        /// and then cached for the process.
        /// </summary>
        private static ICookieStore CookieStore
        {
            get
            {
                if (_CookieStore == null)
                {
                    _CookieStore = DependencyService.Get<ICookieStore>();
                }

                return _CookieStore;
            }
        }

        public HttpRequest() { }

        public HttpRequest(Uri url) : this()
        {
            Uri = url;
        }

        public HttpRequest(string url) : this()
        {

            Uri = new Uri(url);
        }

        public StringContent CreateMessage()
        {
            // Used for every non-GET request. A null _PostData is sent as an empty body.
            return new StringContent(_PostData ?? string.Empty, Encoding, ContentType);
        }

        /// <summary>
        /// Blocks the calling thread on SendAsync. Failures arrive wrapped in AggregateException,
        /// because SendAsync's own unwrapping happens inside the task.
        /// </summary>
        public string SendSynchronously()
        {
            return SendAsync().Result;
        }

        /// <summary>
        /// A cancelled first attempt, such as an HttpClient timeout, gets one more try after a
        /// STREAM_TIMEOUT pause of 1000 ms. Any other failure, or a second cancellation, goes to
        /// the outer handler.
        /// </summary>
        public async Task<string> SendAsync()
        {
            if (Uri != null)
            {
                try
                {
                    try
                    {
                        return await Send();
                    }
                    catch (TaskCanceledException)
                    {
                        await Task.Delay(STREAM_TIMEOUT);
                        return await Send();
                    }
                }
                catch (Exception e)
                {
                    // The unwrapped exception is used only when wrapping below; the bare throw
                    // rethrows the exception as originally caught.
                    if (e is AggregateException ae)
                        e = ae.InnerException;

                    // When the device is online and a Response has been set, the request and cause
                    // are wrapped together. With no Response, the exception propagates unchanged.
                    if (HttpClientExtensions.IsInternetConnected(Client) == true)
                    {
                        //We failed to connect to a server
                        if (Response != null)
                            throw new CommunicationErrorException(this, e);
                        else
                            throw;
                    }
                    else
                    {
                        // Reached whenever the device reports no internet access, whatever the
                        // actual exception was.
                        string eMessage = "Error: Internet was unavailable while trying to contact: " + UriString;
                        throw new CommunicationErrorException(this, eMessage, e)
                        {
                            ErrorCode = HttpStatusCode.NoInternetConnection
                        };
                    }
                }
            }

            // A null Uri fails here without any request being sent.
            throw new ArgumentNullException(nameof(Uri), "ERROR in HttpRequest->Send(): No URL provided!");
        }

        /// <summary>
        /// Decodes as UTF-8 with byte-order-mark detection off, regardless of the Encoding
        /// property, which only shapes the outgoing body.
        /// </summary>
        private async Task<string> Send()
        {
            using (var stream = await GetStreamAsync())
            using (var reader = new StreamReader(stream, Encoding.UTF8, false, BUFFER_SIZE))
            {
                return await reader.ReadToEndAsync();
            }
        }

        /// <summary>
        /// Returns the body stream of a successful reply, which the caller disposes; any other
        /// status throws after the response interceptors have run.
        /// </summary>
        public async Task<Stream> GetStreamAsync()
        {
            foreach (var interceptor in RequestInterceptors.ToList())
                interceptor.Invoke(this);


            if (UseCookies)
            {
                await CookieStore.LoadCookiesForUri(Uri);
            }

            var request = new HttpRequestMessage(RequestType.ToHttpMethod(), Uri);

            // GET carries no content. Every other type sends CreateMessage, so an unset body
            // becomes an empty one with the ContentType header.
            if (RequestType != HttpRequestType.GET)
                request.Content = CreateMessage();

            if (!string.IsNullOrEmpty(Accepts))
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(Accepts));

            // HttpRequestHeaders.Add rejects content headers such as Content-Type, so the body's
            // type must come from ContentType instead.
            if (Headers != null)
            {
                foreach (var header in Headers)
                {
                    request.Headers.Add(header.Key, header.Value);
                }
            }

            // Writes every request header to the console, not only cookies.
            foreach (var kv in request.Headers)
                Console.WriteLine($"GetStreamAsync cookie: {kv.Key}: {kv.Value}");

            // avoid buffering everything into memory
            Response = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);

            //Do all necessary post connection/post response actions here
            bool retry = false;
            // ToList snapshots the set so it can change while this loop awaits. Every interceptor
            // runs, and |= keeps retry true once any of them asks for it.
            foreach(var interceptor in ResponseInterceptors.ToList())
            {
               retry |= await interceptor.Invoke(this);
            }
            // IsResend is only ever set to true, so an instance is resent at most once in its
            // lifetime. The recursive call runs the request interceptors again and replaces
            // Response.
            if (!IsResend & retry)
            {
                IsResend = true;
                return await GetStreamAsync();
            }

            // Cookies are persisted only for 2xx replies. Any other status, including one after a
            // resend, ends in CommunicationErrorException carrying this request.
            if (Response.IsSuccessStatusCode)
            {
                // Handle (persist) cookies
                if (Response.Headers.Contains("set-cookie"))
                {
                    CookieStore.PersistCookies(Uri);
                }
                return await Response.Content.ReadAsStreamAsync();
            }
            else
            {
                throw new CommunicationErrorException(this);
            }
        }

        /// <summary>
        /// A zero size is rejected before any request, since completion is judged only by reaching
        /// the listed size.
        /// </summary>
        public async Task DownloadResource(Resource resource, string destination, System.Threading.CancellationToken ct)
        {
            if (resource.bites == 0)
            {
                throw new DownloadException("HttpRequest->DownloadResource(resource: " + resource.ID + ", " + destination + ", cancellationToken): Can't download a file with a size of 0 bites. Unknown end of stream.");
            }

            if (Uri != null)
            {
                // Cancellation is checked only here and after the status check; once bytes flow,
                // the read loop does not watch the token.
                ct.ThrowIfCancellationRequested();

                // Always POSTs the CreateMessage body, whatever RequestType says, and streams the
                // reply. The using disposes Response when the download ends.
                using (Response = await Client.PostAsync(Uri, CreateMessage(), HttpCompletionOption.ResponseHeadersRead))
                {
                    
                    try
                    {
                        Response.EnsureSuccessStatusCode();
                    }
                    catch (Exception e)
                    {
                        throw new CommunicationErrorException(this, "HttpRequest->DownloadResource(resource: " + resource.ID + ", " + destination + ", cancellationToken)", e);
                    }

                    ct.ThrowIfCancellationRequested();

                    using (Stream contentStream = await Response.Content.ReadAsStreamAsync())
                    using (FileStream fileStream = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, HttpRequest.BUFFER_SIZE, true))
                    {
                        // Progress restarts at zero on each call and FileMode.Create truncates the
                        // file, so an earlier partial download is not resumed.
                        resource.TotalBitesDownloaded = 0;
                        long totalRead = 0;
                        long totalReads = 0;
                        byte[] buffer = new byte[HttpRequest.BUFFER_SIZE];
                        int endOfStreamCount = 0;

                        try
                        {
                            while (totalRead != resource.bites)
                            {
                                int read = await contentStream.ReadAsync(buffer, 0, buffer.Length);
                                //Android has a bug (common throughout .NET libs for Android and CrossPlatform libs like a CrossPlatform Zip implementation) 
                                //where networkstreams (or any copied stream) may not call an EOF (End of file) read request until several seconds after
                                //because of this bug we will arbitrarily ignore end of stream reads until the finished file size exactly matches the expected.
                                //due to the way these streams are read, this may cause up to 20 incorrect reads, so its important to manipulate the response 
                                //prior to buffering and resending (believe me, it took a while to figure this out)

                                if (read == 0)  //read == 0 is how we know the file is finished. Unless this is early on Android and the bug is called.
                                {
                                    // The counter is never reset by later data, so at most 20
                                    // empty reads are tolerated over the whole download, about 20
                                    // × 50 ms = 1 s of waiting. The 21st empty read throws.
                                    if (endOfStreamCount >= 20)
                                    {
                                        throw new System.Exception($"HttpRequest->DownloadResource(resource: {resource.ID}, {destination}, cancellationToken): Stream ended at {totalRead}b, file size listed at {resource.bites}. Can't determine if file was completed.");
                                    }
                                    endOfStreamCount++;
                                    await Task.Delay(STREAM_CHECK_TIME);
                                }
                                else
                                {
                                    await fileStream.WriteAsync(buffer, 0, read);

                                    totalRead += read;
                                    totalReads++;

                                    // Updated after each chunk so listeners watching the resource
                                    // see progress; any failure below resets it to 0.
                                    resource.TotalBitesDownloaded = totalRead;
                                }
                            }
                        }
                        catch (Exception)//On failure, reset the downloaded count and rethrow.
                        {
                            resource.TotalBitesDownloaded = 0;
                            throw;
                        }
                        finally
                        {

                            #region releaseMemory
                            if (contentStream != null)
                            {
                                contentStream.Close();
                                contentStream.Dispose();
                            }

                            if (fileStream != null)
                            {
                                fileStream.Close();
                                fileStream.Dispose();
                            }
                            #endregion
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uses the masked PostData, so the body stays hidden while SendingSensitiveData is true.
        /// </summary>
        public override string ToString()
        {
            return "<---- HttpRequest ---->\n" +
                    "Uri => " + UriString + '\n' +
                    "Accepts => " + Accepts + '\n' +
                    "PostData => " + PostData + '\n' +
                    "Response => " + ResponseString;
        }

    }

    static class HttpRequestTypeExtensions
    {
        /// <summary>
        /// The enum member name becomes the method string verbatim, so GET maps to "GET".
        /// </summary>
        public static HttpMethod ToHttpMethod(this HttpRequestType requestType)
        {
            return new HttpMethod(requestType.ToString());
        }
    }
}
