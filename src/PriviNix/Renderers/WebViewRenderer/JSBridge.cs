/*
 * Exposed to page script as the jsBridge object; its exported invokeRequest passes a request ID
 * and data to the handler's MimetraAPI. It holds the handler weakly and drops calls once the
 * handler is gone or has no API.
 */
using System;
using Android.Webkit;
using Java.Interop;
using PriviNix.Renderers.WebViewHandlers;
using LordeBex.ViewModels.CustomModels;

namespace PriviNix.Renderers.WebViewRenderer
{
	public class JSBridge : Java.Lang.Object
	{
		readonly WeakReference<HybridWebViewHandler> hybridWebViewRenderer;

		public JSBridge(HybridWebViewHandler hybridRenderer)
		{
			hybridWebViewRenderer = new WeakReference<HybridWebViewHandler>(hybridRenderer);
		}

		/// <summary>
		/// WebView calls interface methods on a background thread, not the UI thread.
		/// </summary>
		[JavascriptInterface]
		[Export("invokeRequest")]
		public void InvokeRequest(string requestID, string data)
		{
			HybridWebViewHandler hybridRenderer;
			if (hybridWebViewRenderer != null && hybridWebViewRenderer.TryGetTarget(out hybridRenderer) && hybridRenderer.JSHandler != null)
			{
				hybridRenderer.JSHandler.HandleRequest(data, requestID);
			}
		}
	}
}
