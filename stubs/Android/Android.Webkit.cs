// Stands in for Mono.Android's Android.Webkit. There is no browser: each page of a WebView gets one script engine (the
// served Jint), where its JavaScript interfaces are globals and `window` is the global object; its `document` only answers
// getElementById with the element's `value` and `textContent`. The WebView fetches a page loaded by http(s) URL over the
// phone's network and reads a file:// URL from the app's assets or the phone's storage, runs the inline scripts of each page
// and the scripts it is given, runs the client callbacks a page load causes, and lets the page side (the device stand-in
// or a test) call its interfaces, fill in an element, fire an onclick or onsubmit, follow a link or open a window.
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using Jint;
using Jint.Native;
using Jint.Native.Json;
using Jint.Runtime.Interop;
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
        Engine page;
        // The current page's elements that have an id, as document.getElementById answers them.
        Dictionary<string, JsObject> elements = new Dictionary<string, JsObject>();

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
        // The current page's HTML: the data given to LoadDataWithBaseURL, what an http(s) URL answered or a file:// URL held.
        public string Data { get; private set; }
        public string Title { get; private set; }
        // Why the current page could not be shown (as the error page says), or null.
        public string Error { get; private set; }
        public int Progress { get; private set; }
        public int ContentHeight { get; set; }

        // Scripts the app ran in this view, in order.
        public List<string> Scripts { get; } = new List<string>();

        public void SetWebViewClient(WebViewClient client) => this.client = client;

        public void SetWebChromeClient(WebChromeClient client) => chromeClient = client;

        public void AddJavascriptInterface(Java.Lang.Object obj, string interfaceName)
        {
            lock (interfaces)
            {
                interfaces[interfaceName] = obj;
            }
        }

        // Pages loaded from now on are without the object, as on Android.
        public void RemoveJavascriptInterface(string name)
        {
            lock (interfaces)
            {
                interfaces.Remove(name);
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
            Title = Error = null;
            Progress = 0;
            page = NewPage();
            client?.OnPageStarted(this, url, null);
            if (data == null && Regex.IsMatch(url, "^https?:", RegexOptions.IgnoreCase))
            {
                _ = Fetch(url);
                return;
            }
            if (data == null && url.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
            {
                // As Android reads it: file:///android_asset/... from the app's assets, any other path from the phone's storage.
                var path = System.Uri.UnescapeDataString(url.Substring("file://".Length).Split('?', '#')[0]);
                if (path.StartsWith("/android_asset/"))
                    path = System.IO.Path.Combine(AppContext.BaseDirectory, "assets", path.Substring("/android_asset/".Length));
                if (File.Exists(path))
                    data = File.ReadAllText(path);
                else
                    Error = "net::ERR_FILE_NOT_FOUND";
            }
            Show(data);
        }

        // The page's HTML is in: its elements and inline scripts go into the page, its title to the chrome client, and it has finished.
        void Show(string data)
        {
            Data = data;
            elements = new Dictionary<string, JsObject>();
            lock (page)
            {
                foreach (Match element in Regex.Matches(data ?? "", "<(\\w+)\\s[^>]*?\\bid=\"([^\"]*)\"[^>]*>"))
                {
                    var node = elements[element.Groups[2].Value] = new JsObject(page);
                    node.Set("value", element.Groups[1].Value == "input" ? WebUtility.HtmlDecode(Regex.Match(element.Value, "\\bvalue=\"([^\"]*)\"").Groups[1].Value) : "");
                    node.Set("textContent", "");
                }
            }
            foreach (Match script in Regex.Matches(data ?? "", @"<script(?![^>]*\bsrc=)[^>]*>(.*?)</script>", RegexOptions.Singleline | RegexOptions.IgnoreCase))
            {
                Evaluate(script.Groups[1].Value);
            }
            var title = Regex.Match(data ?? "", "<title>(.*?)</title>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            Title = title.Success ? WebUtility.HtmlDecode(title.Groups[1].Value.Trim()) : Url;
            chromeClient?.OnReceivedTitle(this, Title);
            Progress = 100;
            client?.OnPageFinished(this, Url);
        }

        async Task Fetch(string url)
        {
            string content = null;
            try
            {
                using var http = new HttpClient(new Xamarin.Android.Net.AndroidClientHandler());
                content = await http.GetStringAsync(url).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"[web view] {url}: {e.Message}");
            }
            Looper.Post(() =>
            {
                if (Url != url || Progress == 100) return;
                Show(content);
            });
        }

        // A new page: a fresh engine with the interfaces as globals, `window` as the global object and a console.
        Engine NewPage()
        {
            var js = new Engine();
            js.SetValue("window", js.Global);
            var console = new JsObject(js);
            foreach (var level in new[] { "log", "info", "warn", "error" })
                console.Set(level, new ClrFunction(js, level, (_, args) =>
                {
                    Console.Error.WriteLine($"[web console] {string.Join(" ", args.Select(a => a.ToString()))}");
                    return JsValue.Undefined;
                }));
            js.SetValue("console", console);
            var document = new JsObject(js);
            document.Set("getElementById", new ClrFunction(js, "getElementById", (_, args) => elements.GetValueOrDefault(args.ElementAtOrDefault(0)?.ToString() ?? "") ?? JsValue.Null));
            js.SetValue("document", document);
            lock (interfaces)
            {
                foreach (var (name, target) in interfaces)
                {
                    var exported = new JsObject(js);
                    // Each exported method takes strings (as the app's do); a missing, null or undefined argument is null.
                    foreach (var m in Exported(target))
                        exported.Set(MethodName(m), new ClrFunction(js, MethodName(m), (_, args) => JsValue.FromObject(js, m.Invoke(target,
                            m.GetParameters().Select((_, i) => args.ElementAtOrDefault(i) is { } a && !a.IsNull() && !a.IsUndefined() ? a.ToString() : null).ToArray<object>()))));
                    js.SetValue(name, exported);
                }
            }
            return js;
        }

        static IEnumerable<MethodInfo> Exported(Java.Lang.Object target) => target.GetType().GetMethods().Where(x => x.GetCustomAttribute<JavascriptInterfaceAttribute>() != null);

        static string MethodName(MethodInfo m) => m.GetCustomAttribute<ExportAttribute>()?.Name ?? m.Name;

        // Runs a script in the current page; its value as JSON text, "null" for undefined, null or a failed script (its error printed).
        string Evaluate(string script)
        {
            var js = page ??= NewPage();
            lock (js)
            {
                try
                {
                    var json = new JsonSerializer(js).Serialize(js.Evaluate(script));
                    return json.IsString() ? json.ToString() : "null";
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine($"[web view {Url}] {e.Message}");
                    return "null";
                }
            }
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
            return Evaluate(script);
        }

        // An event on an element of the page (a tap's click, a form's submit): its handler attribute runs, given the event.
        public void Fire(string handler, string type)
        {
            Evaluate($"(function (event) {{ {handler}\n}})({{ type: '{type}', preventDefault: function () {{}} }});");
        }

        // The ids of the current page's elements, in page order.
        public IEnumerable<string> ElementIds => elements.Keys;

        // A property of the page's element with that id (its value, its textContent), as the page's script sees it; null where there is none.
        public string GetElementProperty(string id, string name)
        {
            lock (page)
            {
                return elements.GetValueOrDefault(id)?.Get(name).ToString();
            }
        }

        // The user fills in the element with that id: its value is what was typed.
        public void SetElementProperty(string id, string name, string value)
        {
            lock (page)
            {
                elements.GetValueOrDefault(id)?.Set(name, value);
            }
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
            return Exported(target).First(x => MethodName(x) == method).Invoke(target, args);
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
