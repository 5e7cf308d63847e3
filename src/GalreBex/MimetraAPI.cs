/*
 * Bridges one web page to the app's handlers. The page's instruction string is parsed into
 * arguments and a dotted method path. A leading number picks an object returned earlier; otherwise
 * ApplicationAPI routes the path. Results that are syncable or method-mapped are bound to this
 * bridge and kept by Id so the page can address them later, and Dispose releases them all. Answers
 * go back as script through RunScript.
 */
using System.Collections.Concurrent;
using System.Collections.Specialized;
using GalreBex.WebJSAPI;
using Newtonsoft.Json;
using HybridWebView = LordeBex.ViewModels.CustomModels.HybridWebView;

namespace GalreBex
{
    /// <summary>
    /// A handler of page instructions; the queue holds the dotted path still to route.
    /// </summary>
    public interface IJSInvokeable
    {
        Task<JSResult> HandleRequest(Queue<string> invocationList, NameValueCollection args, MimetraAPI caller = null);
    }

    /// <summary>
    /// Runs scripts outside any page (the platform's hidden web view).
    /// </summary>
    public interface IJSHandler
    {
        void RunScript(string script);
    }

    /// <summary>
    /// The app end of one page's bridge: routes the page's instructions and answers each request with
    /// Mimetra.resolveRequest(requestID, result, isError) through RunScript.
    /// </summary>
    public class MimetraAPI : IDisposable
    {
        /// <summary>
        /// Loaded once per process from the first embedded resource whose name ends in mimetra.js.
        /// First throws if no such resource exists.
        /// </summary>
        static readonly Lazy<string> ClientScript = new(() =>
        {
            var assembly = typeof(MimetraAPI).Assembly;
            var name = assembly.GetManifestResourceNames().First(n => n.EndsWith("mimetra.js"));
            using var reader = new StreamReader(assembly.GetManifestResourceStream(name));
            return reader.ReadToEnd();
        });

        /// <summary>
        /// Results kept for later calls by Id. Entries stay until Dispose, and a result whose Id is
        /// already present replaces the old entry.
        /// </summary>
        readonly ConcurrentDictionary<int, JSResult> Objects = new();

        public MimetraAPI(HybridWebView boundWebView, Action<string> runScript)
        {
            BoundWebView = boundWebView;
            RunScript = runScript;
        }

        public MimetraAPI(Action<string> runScript) : this(null, runScript)
        {
        }

        public HybridWebView BoundWebView { get; }

        public Action<string> RunScript { get; }

        public void InitializeMimetraAPI()
        {
            RunScript(ClientScript.Value);
        }

        /// <summary>
        /// Runs off the calling thread; with a requestID the page gets the result or error back.
        /// </summary>
        public Task HandleRequest(string data, string requestID)
        {
            return Task.Run(async () =>
            {
                JSResult result;
                try
                {
                    result = await Invoke(data);
                }
                catch (Exception ex)
                {
                    result = ex.ToJSResult();
                }

                if (requestID != null)
                {
                    // requestID is JSON-encoded, so quotes in it stay inside a string literal. The
                    // result's ToString is inserted as a script expression, and a null result
                    // becomes null.
                    RunScript($"Mimetra.resolveRequest({JsonConvert.SerializeObject(requestID)}, {result?.ToString() ?? "null"}, {(result?.IsError == true ? "true" : "false")});");
                }
            });
        }

        async Task<JSResult> Invoke(string data)
        {
            // Text without a colon gets the internal: prefix, so it parses like a full
            // instruction.
            var args = ApplicationAPI.ParseUrlInstruction(data?.Contains(':') == true ? data : "internal:" + data);
            var invocationList = new Queue<string>(args["method"].Split('.'));
            JSResult result;

            // For example, method 7.close sends [close] to stored object 7, while
            // account.attemptSignIn sends [account, attemptSignIn] to ApplicationAPI. An unknown
            // number throws, and HandleRequest turns that into an error result.
            if (int.TryParse(invocationList.Peek(), out var id))
            {
                invocationList.Dequeue();
                if (!Objects.TryGetValue(id, out var target))
                {
                    throw new MissingMemberException("MimetraAPI does not contain object: " + id);
                }
                result = await target.HandleRequest(invocationList, args, this);
            }
            else
            {
                result = await ApplicationAPI.HandleRequest(invocationList, args, this);
            }

            if (result != null && (result.IsSyncable || result.IsMethodMapped))
            {
                result.BindToAPI(this);
                Objects[result.Id] = result;
            }
            return result;
        }

        public void Dispose()
        {
            foreach (var result in Objects.Values)
            {
                result.Dispose();
            }
            Objects.Clear();
        }
    }
}
