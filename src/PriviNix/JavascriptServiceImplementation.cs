/*
 * Hosts a WebView created in code that acts as a JavaScript bridge for MimetraAPI. Native code
 * sends script into the page through RunScript, which MimetraAPI receives as its output channel.
 * The page calls back either through the exported invokeRequest method on the jsBridge object, or
 * by navigating to a URL with the mimetra-rch-khi prefix, which ShouldOverrideUrlLoading catches.
 * Both paths end in API.HandleRequest.
 */
using System;
using Android.Webkit;
using GalreBex;
using Android.App;
namespace PriviNix
{
    public class JavascriptServiceImplementation : WebViewClient, IJSHandler, IDisposable
    {

        private readonly WebView Control;

        private readonly MimetraAPI API;

        public JavascriptServiceImplementation()
        {
            var activity = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity;

            Control = new WebView(activity);
            // The interface is registered before the first load so that the loaded page receives
            // the jsBridge object.
            Control.AddJavascriptInterface(this, "jsBridge");
            Control.SetWebViewClient(this);
            Control.Settings.DomStorageEnabled = true;
            Control.Settings.JavaScriptEnabled = true;
            Control.Settings.AllowUniversalAccessFromFileURLs = true;
            // jsBridge and the injected client exist only once a page has loaded.
            Control.LoadUrl("about:blank");

            // API is built after the WebView is set up, so its script callback has a loaded
            // control to run in.
            API = new MimetraAPI(RunScript);
            API.InitializeMimetraAPI();
        }

        /// <summary>
        /// Runs script by loading a javascript: URL on the main thread. Nothing is returned to the
        /// caller, and load failures are only logged at debug level.
        /// </summary>
        public void RunScript(string script)
        {
            if (this.Control != null)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        this.Control.LoadUrl($"javascript: {script}");
                    }
                    catch (System.Exception ex)
                    {
                        Logger.Debug(ex);
                    }
                });
            }
        }

        [Obsolete]
        public override bool ShouldOverrideUrlLoading(WebView view, string url)
        {
            // Only non-empty URLs that start with the prefix and do not end in '#' reach the API.
            // The request runs on a pool thread with a null request ID. Returning true for every
            // URL means the WebView never navigates away from its current document.
            if (string.IsNullOrEmpty(url) == false && !StringExtensions.EndsWith(url, "#") && StringExtensions.StartsWith(url, "mimetra-rch-khi"))
            {
                System.Threading.Tasks.Task.Run(() =>
                {
                    API.HandleRequest(url, null);
                });
            }

            return true;
        }

        [JavascriptInterface]
        [Java.Interop.Export("invokeRequest")]
        public void InvokeRequest(string requestID, string data)
        {
            API.HandleRequest(data, requestID);
        }

        /// <summary>
        /// Frees the WebView before the client's own resources.
        /// </summary>
        public void Dispose()
        {
            Control.Dispose();
            base.Dispose();
        }
    }
}
