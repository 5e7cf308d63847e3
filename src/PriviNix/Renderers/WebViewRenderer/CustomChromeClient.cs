/*
 * Supplies the WebView's chrome callbacks. Pop-up windows opened by page script get a fresh
 * script-enabled WebView whose client forwards navigations to the app navigator. Fullscreen custom
 * views are announced through events rather than shown here.
 */
using Android.Views;
using Android.Webkit;
using System;

namespace PriviNix.Renderers.WebViewRenderer
{
    public class CustomChromeClient : WebChromeClient
    {
        public event EventHandler<FullScreenRequestedEventArgs> EnterFullscreenRequested;
        public event EventHandler ExitFullscreenRequested;

        public override bool OnCreateWindow(WebView view, bool isDialog, bool isUserGesture, Android.OS.Message resultMsg)
        {
            var newWebView = new WebView(view.Context);
            newWebView.Settings.JavaScriptEnabled = true;
            // The parent-view constructor makes TryProcessWindowOpen forward the pop-up's
            // main-frame loads to NavHelper.
            newWebView.SetWebViewClient(new CustomWebViewClient(view));

            // Setting the new WebView on the transport and sending the message completes the
            // window request; returning true reports that a window was created.
            var transport = (WebView.WebViewTransport)resultMsg.Obj;
            transport.WebView = newWebView;
            resultMsg.SendToTarget();

            return true;
        }

        public override void OnShowCustomView(View view, ICustomViewCallback callback)
        {
            EnterFullscreenRequested?.Invoke(this, new FullScreenRequestedEventArgs(view));
        }

        public override void OnHideCustomView()
        {
            ExitFullscreenRequested?.Invoke(this, System.EventArgs.Empty);
        }

        public override void OnReceivedTitle(WebView? view, string? title)
        {
            base.OnReceivedTitle(view, title);
            var mimeTypeMap = MimeTypeMap.Singleton;
            var mimeType = mimeTypeMap.GetMimeTypeFromExtension(MimeTypeMap.GetFileExtensionFromUrl(view.Url));
        }
    }
}
