// Stands in for Mono.Android's Android.Webkit. There is no browser engine: the WebView records what it loads and the
// scripts it is given, runs the client callbacks a page load causes, and lets the page side (the device stand-in or a
// test) call its registered JavaScript interfaces, follow a link or open a window.
using System.Net;
using System.Reflection;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Java.Interop;

namespace Android.Webkit
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class JavascriptInterfaceAttribute : Attribute
    {
    }

    public interface IValueCallback
    {
        void OnReceiveValue(Java.Lang.Object value);
    }

    public interface IWebResourceRequest
    {
        Android.Net.Uri Url { get; }
        bool IsForMainFrame { get; }
    }

    public enum HitTestResult
    {
        Unknown = 0,
        Phone = 2,
        Geo = 3,
        Email = 4,
        SrcAnchor = 7,
        SrcImageAnchor = 8,
    }

    public class WebView : ViewGroup
    {
        readonly Dictionary<string, Java.Lang.Object> interfaces = new Dictionary<string, Java.Lang.Object>();
        WebViewClient client;
        WebChromeClient chromeClient;
        HitTestResult hitType;

        public WebView(Context context) : base(context)
        {
            Created?.Invoke(this);
        }

        // Every WebView made, so the device stand-in can reach views it does not hold.
        public static event Action<WebView> Created;

        // Every script run in any WebView (EvaluateJavascript or a "javascript:" URL); the sender is the WebView.
        public static event EventHandler<string> ScriptRun;

        public WebSettings Settings { get; } = new WebSettings();
        public string Url { get; private set; }
        // The data given to LoadDataWithBaseURL for the current page (null after LoadUrl).
        public string Data { get; private set; }
        public int Progress { get; private set; }
        public int ContentHeight { get; set; }

        // Scripts run in this view, in order.
        public List<string> Scripts { get; } = new List<string>();

        // The value EvaluateJavascript hands back for a script (JSON text); "null" when unset or when it returns null.
        public Func<string, string> ScriptResult { get; set; }

        public void SetWebViewClient(WebViewClient client) => this.client = client;

        public void SetWebChromeClient(WebChromeClient client) => chromeClient = client;

        public void AddJavascriptInterface(Java.Lang.Object obj, string interfaceName)
        {
            lock (interfaces)
            {
                interfaces[interfaceName] = obj;
            }
        }

        public void LoadUrl(string url)
        {
            if (url.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase))
            {
                Run(url.Substring("javascript:".Length).TrimStart());
                return;
            }
            Load(url, null);
        }

        public void LoadDataWithBaseURL(string baseUrl, string data, string mimeType, string encoding, string historyUrl)
        {
            Load(baseUrl ?? "about:blank", data);
        }

        void Load(string url, string data)
        {
            Url = url;
            Data = data;
            Progress = 0;
            client?.OnPageStarted(this, url, null);
            Progress = 100;
            client?.OnPageFinished(this, url);
        }

        public void EvaluateJavascript(string script, IValueCallback resultCallback)
        {
            var result = Run(script);
            resultCallback?.OnReceiveValue(new Java.Lang.String(result));
        }

        string Run(string script)
        {
            lock (Scripts)
            {
                Scripts.Add(script);
            }
            ScriptRun?.Invoke(this, script);
            return ScriptResult?.Invoke(script) ?? "null";
        }

        // The page calls interfaceName.method(args): the [JavascriptInterface] method exported under that name.
        public object CallInterface(string interfaceName, string method, params object[] args)
        {
            Java.Lang.Object target;
            lock (interfaces)
            {
                if (!interfaces.TryGetValue(interfaceName, out target))
                {
                    throw new KeyNotFoundException($"No JavaScript interface '{interfaceName}'");
                }
            }
            var m = target.GetType().GetMethods().First(x => x.GetCustomAttribute<JavascriptInterfaceAttribute>() != null
                && (x.GetCustomAttribute<ExportAttribute>()?.Name ?? x.Name) == method);
            return m.Invoke(target, args);
        }

        // The page navigates (a tapped link, location.href, a form): the client may take the URL over, else it loads here.
        public bool NavigateFromPage(string url, HitTestResult hitType = HitTestResult.Unknown, bool isForMainFrame = true)
        {
            this.hitType = hitType;
            var handled = client != null && client.ShouldOverrideUrlLoading(this, new WebResourceRequest(url, isForMainFrame));
            if (!handled)
            {
                Load(url, null);
            }
            return handled;
        }

        // The page calls window.open(url): the chrome client supplies the new WebView, which then navigates to url.
        public bool OpenWindow(string url)
        {
            var message = new Message { Obj = new WebViewTransport() };
            message.Target = m => ((WebViewTransport)m.Obj).WebView?.NavigateFromPage(url);
            return chromeClient != null && chromeClient.OnCreateWindow(this, false, true, message);
        }

        public HitTestResultInfo GetHitTestResult() => new HitTestResultInfo(hitType);

        public sealed class HitTestResultInfo : Java.Lang.Object
        {
            internal HitTestResultInfo(HitTestResult type)
            {
                Type = type;
            }

            public HitTestResult Type { get; }
        }

        public class WebViewTransport : Java.Lang.Object
        {
            public WebView WebView { get; set; }
        }

        sealed class WebResourceRequest : Java.Lang.Object, IWebResourceRequest
        {
            public WebResourceRequest(string url, bool isForMainFrame)
            {
                Url = Android.Net.Uri.Parse(url);
                IsForMainFrame = isForMainFrame;
            }

            public Android.Net.Uri Url { get; }
            public bool IsForMainFrame { get; }
        }
    }

    public class WebSettings : Java.Lang.Object
    {
        public bool JavaScriptEnabled { get; set; }
        public bool DomStorageEnabled { get; set; }
        public bool AllowFileAccess { get; set; }
        public bool AllowContentAccess { get; set; }
        public bool AllowFileAccessFromFileURLs { get; set; }
        public bool AllowUniversalAccessFromFileURLs { get; set; }
        public bool BuiltInZoomControls { get; set; }
        public bool DisplayZoomControls { get; set; }
        public bool LoadWithOverviewMode { get; set; }
        public bool UseWideViewPort { get; set; }
        public bool MediaPlaybackRequiresUserGesture { get; set; }
        public bool JavaScriptCanOpenWindowsAutomatically { get; set; }
        public bool SupportMultipleWindows { get; private set; }

        public void SetSupportMultipleWindows(bool support) => SupportMultipleWindows = support;
    }

    public class WebViewClient : Java.Lang.Object
    {
        // As on Android, the request overload hands over to the URL overload unless overridden.
        public virtual bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request) => ShouldOverrideUrlLoading(view, request.Url.ToString());

        [Obsolete]
        public virtual bool ShouldOverrideUrlLoading(WebView view, string url) => false;

        public virtual void OnPageStarted(WebView view, string url, Bitmap favicon)
        {
        }

        public virtual void OnPageFinished(WebView view, string url)
        {
        }

        public virtual void OnReceivedHttpAuthRequest(WebView view, HttpAuthHandler handler, string host, string realm)
        {
            handler.Cancel();
        }
    }

    public class WebChromeClient : Java.Lang.Object
    {
        public virtual bool OnCreateWindow(WebView view, bool isDialog, bool isUserGesture, Message resultMsg) => false;

        public virtual void OnShowCustomView(View view, ICustomViewCallback callback)
        {
        }

        public virtual void OnHideCustomView()
        {
        }

        public virtual void OnReceivedTitle(WebView view, string title)
        {
        }

        public interface ICustomViewCallback
        {
            void OnCustomViewHidden();
        }
    }

    public class HttpAuthHandler : Java.Lang.Object
    {
        public virtual void Proceed(string username, string password)
        {
        }

        public virtual void Cancel()
        {
        }
    }

    public class MimeTypeMap : Java.Lang.Object
    {
        static readonly Dictionary<string, string> types = new Dictionary<string, string>
        {
            ["html"] = "text/html", ["htm"] = "text/html", ["pdf"] = "application/pdf", ["png"] = "image/png",
            ["jpg"] = "image/jpeg", ["jpeg"] = "image/jpeg", ["mp3"] = "audio/mpeg", ["mp4"] = "video/mp4",
        };

        public static MimeTypeMap Singleton { get; } = new MimeTypeMap();

        public static string GetFileExtensionFromUrl(string url)
        {
            var path = (url ?? "").Split('#', '?')[0];
            var name = path.Substring(path.LastIndexOf('/') + 1);
            var dot = name.LastIndexOf('.');
            return dot < 0 ? "" : name.Substring(dot + 1);
        }

        public string GetMimeTypeFromExtension(string extension) => types.GetValueOrDefault(extension?.ToLowerInvariant() ?? "");
    }

    // In memory, per URL, with the usual cookie rules (System.Net.CookieContainer); rejected cookies are dropped.
    public class CookieManager : Java.Lang.Object
    {
        readonly CookieContainer cookies = new CookieContainer();

        public static CookieManager Instance { get; } = new CookieManager();

        public static bool AcceptFileSchemeCookies { get; private set; }

        public static void SetAcceptFileSchemeCookies(bool accept) => AcceptFileSchemeCookies = accept;

        public void SetCookie(string url, string value)
        {
            try
            {
                cookies.SetCookies(new System.Uri(url), value);
            }
            catch (Exception e) when (e is CookieException || e is UriFormatException)
            {
            }
        }

        public string GetCookie(string url)
        {
            var header = cookies.GetCookieHeader(new System.Uri(url));
            return header.Length == 0 ? null : header;
        }
    }
}
