/*
 * Intercepts navigation and the page lifecycle for WebViews owned by HybridWebViewHandler or
 * opened as pop-ups. The handler constructor keeps only a weak reference; the parent-view
 * constructor is used for pop-ups, whose main-frame loads are passed to the app navigator.
 * ShouldOverrideUrlLoading dispatches instruction URLs to MimetraAPI and sends tapped links to
 * NavHelper. It lets other loads proceed and records their URL for the AllowReNavigation check.
 * Page start and finish toggle the virtual view's IsLoading, and finish initialises the API once
 * progress reaches 100 or 250 ms pass.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Text;
using Android.Views;
using Android.Webkit;
using System;
using PriviNix.Renderers.WebViewHandlers;
using GalreBex;
using XamarinWebView = Microsoft.Maui.Controls.WebView;
using WebView = Android.Webkit.WebView;
using Microsoft.Maui.ApplicationModel;
using LordeBex.ViewModels.CustomModels;
using Microsoft.Maui.Controls;
using System.Threading.Tasks;
using Android.Text.Style;
using Android.Widget;
using Android.Hardware.Camera2;

namespace PriviNix.Renderers.WebViewRenderer
{
    public class CustomWebViewClient : WebViewClient
    {
        /// <summary>
        /// The last URL let through to this WebView, compared by suffix against later navigations
        /// while AllowReNavigation is false.
        /// </summary>
        private string RequestedUrl;

        private readonly WeakReference<HybridWebViewHandler> hybridWebViewRenderer;

        private readonly WebView ParentWebView;

        /// <summary>
        /// Null when the handler has been collected, when this is a pop-up client, or when the
        /// virtual view is not a HybridWebView.
        /// </summary>
        private HybridWebView WebView => Renderer?.VirtualView as HybridWebView;

        private HybridWebViewHandler Renderer
        {
            get
            {
                HybridWebViewHandler hybridRenderer;
                return hybridWebViewRenderer != null && hybridWebViewRenderer.TryGetTarget(out hybridRenderer) ? hybridRenderer : null;
            }
        }

        public CustomWebViewClient(WebView parentWebview)
        {
            ParentWebView = parentWebview;
        }

        public CustomWebViewClient(HybridWebViewHandler newRenderer)
        {
            hybridWebViewRenderer = new WeakReference<HybridWebViewHandler>(newRenderer);
        }

        public override void OnReceivedHttpAuthRequest(WebView view, HttpAuthHandler handler, string host, string realm)
        {
            var activity = Platform.CurrentActivity;

            var layout = new LinearLayout(activity);
            layout.Orientation = Orientation.Vertical;
            var txtUsername = new EditText(activity);
            txtUsername.Hint = "Username";
            layout.SetPadding(50, 0, 50, 0);
            layout.AddView(txtUsername);

            var txtPassword = new EditText(activity);
            txtPassword.Hint = "Password";
            txtPassword.InputType = InputTypes.ClassText | InputTypes.TextVariationPassword;
            layout.AddView(txtPassword);

            AlertDialog.Builder alert = new AlertDialog.Builder(new ContextThemeWrapper(activity, 16974382));
            alert.SetTitle("Requires Authentication");
            alert.SetMessage($"Credentials required for: {host}");
            // The dialog cannot be dismissed by tapping outside it, so the request stays pending
            // until Login or Cancel is pressed.
            alert.SetCancelable(false);

            var input = new EditText(activity);
            alert.SetView(layout);

            alert.SetPositiveButton("Login", (senderAlert, args) =>
            {
                var username = txtUsername.Text;
                var password = txtPassword.Text;
                // Login passes the typed credentials to the WebView, which retries the request
                // with them.
                handler.Proceed(username, password);
            });

            alert.SetNeutralButton("Cancel", delegate
            {
                handler.Cancel();
                NavHelper.GoBack();
            });

            alert.Create().Show();
        }

        public override bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request)
        {
            string url = request.Url?.ToString();
            // The pop-up check comes first because pop-up clients have no handler; without a
            // handler the WebView loads the URL itself.
            if (TryProcessWindowOpen(view, request)) { return true; }

            if (Renderer == null) { return false; }

            if (string.IsNullOrEmpty(url) || url.EndsWith("#", false)) { return true; }

            // Instruction URLs are never loaded; they run on the thread pool, and they are ignored
            // when the current page is an http or https page.
            if (url.StartsWith("mimetra-rch-khi", false))
            {
                // Only the app's own pages run instructions, not a website.
                if (view.Url?.StartsWith("http", true) == true) { return true; }
                _ = Task.Run(() =>
                {
                    Renderer.JSHandler.HandleRequest(url, null);
                });
                return true;
            }

            // Force user to wait for the redirected page to load before navigating back to the previous URL.
            // Enables the AllowReNavigation parameter to indicate the expected return to the original URL.
            if (!(Renderer.AllowReNavigation == false && url.EndsWith(RequestedUrl, false)))
            {
                // The hit test shows whether the navigation came from a tapped link, image link,
                // phone number, email or map address. Those go to the app navigator, and scripted
                // navigations and redirects load in this view.
                var tapped = view.GetHitTestResult();
                var type = tapped.Type;
                if (type == HitTestResult.SrcAnchor || type == HitTestResult.SrcImageAnchor || type == HitTestResult.Phone || type == HitTestResult.Email || type == HitTestResult.Geo)
                {
                    NavHelper.NavTo(url);
                    return true;
                }
                else
                {
                    Renderer.AllowReNavigation = false;
                    RequestedUrl = url;
                    // A website loaded in this view gets no bridge to the app.
                    if (url.StartsWith("http", true)) { view.RemoveJavascriptInterface("jsBridge"); }
                    return false;
                }
            }

            return false;
        }

        private bool TryProcessWindowOpen(WebView view, IWebResourceRequest request)
        {
            // Only pop-up clients have ParentWebView, so the app navigator receives any main-frame
            // load to a URL other than the parent's current one.
            if (request.IsForMainFrame && ParentWebView != null && request.Url.ToString() != ParentWebView.Url)
            {
                NavHelper.NavTo(request.Url.ToString());
                return true;
            }

            return false;
        }

        public override void OnPageStarted(WebView view, string url, Bitmap favicon)
        {
            base.OnPageStarted(view, url, favicon);
            WebView?.IsLoading = true;
        }

        public async override void OnPageFinished(WebView view, string url)
        {
            base.OnPageFinished(view, url);

            // Waits at most five 50 ms steps for progress to reach 100; at 100 after the second
            // wait, the API initialises after 100 ms.
            for (int i = 0; i < 5; i++)
            {
                await Task.Delay(50);
                if(view.Progress == 100)
                {
                    break;
                }
            }
            Renderer?.JSHandler?.InitializeMimetraAPI();

            WebView?.IsLoading = false;
        }
    }
}
