/*
 * Hosts an Android WebView behind a cross-platform hybrid web view, wiring in a script bridge,
 * custom web and chrome clients, and a MimetraAPI that can inject script back into the page. On
 * connect, the virtual view's current Source is loaded, and later SourceChanged events reload it.
 * LoadSource sends HTML strings to the app's asset base URL and local files by extension. It sends
 * web URLs through a background sniff that downloads PDFs to a temp file for the bundled pdfjs
 * viewer. WebView changes are posted to the main thread, either through the captured
 * SynchronizationContext or through Device.BeginInvokeOnMainThread. AllowReNavigation is shared
 * with CustomWebViewClient to control how a redirect back to the requested URL is handled.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Platform;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using PriviNix.Renderers.WebViewRenderer;
using GalreBex;
using LordeBex.ViewModels.CustomModels;
using PriviNix.Renderers.WebViewHandlers;
using System.Net;
using Android.Webkit;
using Android.Content;
using WebView = Android.Webkit.WebView;
using Device = GalreBex.Device;

namespace PriviNix.Renderers.WebViewHandlers
{
	public class HybridWebViewHandler : ViewHandler<IHybridWebView, WebView>
	{
		private const string JavascriptFunction = "function invokeCSharpAction(data){jsBridge.invokeAction(data);}";

		/// <summary>
		/// Created in CreatePlatformView, exposed to page script as "jsBridge", and disposed and
		/// cleared in DisconnectHandler.
		/// </summary>
		private JSBridge jsBridgeHandler;

		/// <summary>
		/// Set in CreatePlatformView; JSBridge and CustomWebViewClient pass request strings to its
		/// HandleRequest, and OnPageFinished calls its InitializeMimetraAPI.
		/// </summary>
		public MimetraAPI JSHandler;

		/// <summary>
		/// Set true whenever a new source is loaded and false on a malformed URL;
		/// CustomWebViewClient clears it when it lets a non-link navigation through, and while it
		/// is false a navigation ending in that recorded URL loads without the tap check.
		/// </summary>
		public bool AllowReNavigation;

		private readonly Context LocalContext;
		private bool StageResourcesCopied;
		private CustomChromeClient ChromeClient;

		/// <summary>
		/// Static, so every handler instance shares it and each constructor overwrites it; it is
		/// used only to post script evaluation.
		/// </summary>
		private static SynchronizationContext sync;

		public static PropertyMapper<IHybridWebView, HybridWebViewHandler> HybridWebViewMapper = new (ViewMapper)
		{
			// Nothing Editable Yet
		};

		public HybridWebViewHandler(Context context) : base(HybridWebViewMapper)
		{
			LocalContext = context;
			// SynchronizationContext.Current is null on a thread without a context, so
			// CreatePlatformView tries again.
			sync = SynchronizationContext.Current;
		}

		/******Xamarin Event Handlers******/
		private void VirtualView_SourceChanged(object sender, SourceChangedEventArgs e)
		{
			LoadSource(e.Source);
		}

		private void VirtualView_RequestEvaluateJavaScript(object sender, EvaluateJavaScriptAsyncRequest e)
		{
			// Evaluation is posted asynchronously to the captured context; the result callback is
			// null, so any value the script returns is discarded.
			sync.Post(x => PlatformView.EvaluateJavascript(e.Script, null), null);
		}

		/******Handler Event Initialisation Methods******/
		protected override WebView CreatePlatformView()
		{
			sync = sync ?? SynchronizationContext.Current;

			// The bridge holds this handler only weakly, so the Java-side object does not keep the
			// handler alive.
			jsBridgeHandler = new JSBridge(this);
			var displayInfo = DeviceDisplay.Current.MainDisplayInfo;

			var MimetraWebView = new WebView(this.Context)
			{
				Settings =
				{
					JavaScriptEnabled = true,
				}
			};
			// The name "jsBridge" is what page scripts call; the web paths remove the interface by
			// this same name before loading http pages.
			MimetraWebView.AddJavascriptInterface(jsBridgeHandler, "jsBridge");
			MimetraWebView.SetWebViewClient(new CustomWebViewClient(this));

			// Enable JS.
			MimetraWebView.Settings.DomStorageEnabled = true;
			MimetraWebView.Settings.JavaScriptEnabled = true;

			// Enable AllowFileAccess.
			MimetraWebView.Settings.AllowFileAccess = true;
			MimetraWebView.Settings.AllowContentAccess = true;
			MimetraWebView.Settings.AllowFileAccessFromFileURLs = false;
			// Cross access from file URLs starts off; the PDF paths enable one of these two
			// settings just before loading the viewer.
			MimetraWebView.Settings.AllowUniversalAccessFromFileURLs = false;
			MimetraWebView.Settings.BuiltInZoomControls = true;
			MimetraWebView.Settings.DisplayZoomControls = false;
			MimetraWebView.Settings.LoadWithOverviewMode = true;
			MimetraWebView.Settings.UseWideViewPort = true;
			MimetraWebView.Settings.MediaPlaybackRequiresUserGesture = false;
			MimetraWebView.Settings.JavaScriptCanOpenWindowsAutomatically = true;
			// With multiple windows supported, window.open and target=_blank reach
			// CustomChromeClient.OnCreateWindow instead of replacing this page.
			MimetraWebView.Settings.SetSupportMultipleWindows(true);

			// Enable Cookies
			CookieManager.SetAcceptFileSchemeCookies(true);

			ChromeClient = new CustomChromeClient();
			MimetraWebView.SetWebChromeClient(ChromeClient);
			MimetraWebView.ScrollChange += OnScrolled;
			// InjectJS is how the API sends script back to the page; the cast yields null if the
			// virtual view is not a HybridWebView.
			JSHandler = new MimetraAPI(VirtualView as HybridWebView, InjectJS);
			VirtualView.RegisterAPI(JSHandler);

			return MimetraWebView;
		}

		public void InjectJS(string script)
		{
			// Null or empty scripts are dropped. Others are handed to the virtual view on the main
			// thread, which raises RequestEvaluateJavaScript and so reaches
			// VirtualView_RequestEvaluateJavaScript. A synchronous exception is logged at debug
			// level, not rethrown.
			if(!string.IsNullOrEmpty(script))
			{
				Device.BeginInvokeOnMainThread(() => {
					try
					{
						VirtualView.EvaluateJavaScriptAsync(new EvaluateJavaScriptAsyncRequest(script));
					}
					catch(Exception ex)
					{
						Logger.Debug(ex);
					}
				});
			}			
		}

		protected override void ConnectHandler(WebView platformView)
		{
			base.ConnectHandler(platformView);

			if (VirtualView != null)
			{
				platformView.SetBackgroundColor(VirtualView.BackgroundColor.ToPlatform());
			}

			// Loads a source set before the handler connected; later changes arrive through the
			// SourceChanged subscription below.
			if (VirtualView.Source != null)
				LoadSource(VirtualView.Source);

			VirtualView.SourceChanged += VirtualView_SourceChanged;
			VirtualView.RequestEvaluateJavaScript += VirtualView_RequestEvaluateJavaScript;
		}

		protected override void DisconnectHandler(WebView platformView)
		{
			base.DisconnectHandler(platformView);

			VirtualView.SourceChanged -= VirtualView_SourceChanged;
			// The virtual view cleans up after the event is detached, and then the bridge's Java
			// peer is released.
			VirtualView.Cleanup();

			jsBridgeHandler?.Dispose();
			jsBridgeHandler = null;
		}

		private void OnScrolled(object sender, EventArgs e)
		{
			var webview = (WebView)sender;
			// Converts native pixel offsets into virtual-view units using the size ratio. For
			// example, a virtual height of 800 over a native height of 2000 gives 0.4, so a
			// ScrollY of 500 is reported as 200. The content height is passed minus 2, and the
			// width is passed unconverted.
			var deltaHeight = (VirtualView.Height / webview.Height);
			var deltaWidth = (VirtualView.Width / webview.Width);
			var contentOffsetY = webview.ScrollY * deltaHeight;
			var contentOffsetX = webview.ScrollX * deltaWidth;
			VirtualView.NotifyScrolled(webview.ContentHeight - 2, webview.Width, contentOffsetY, contentOffsetX);
		}

		/******Handler Navigation Control******/
		private void LoadSource(WebViewSource source)
		{
			// A null source is ignored; source types other than HTML and URL also fall through
			// without loading.
			if (source == null)
				return;
			
			// Reset on every load so the first redirect after a new source goes through
			// CustomWebViewClient's tap check.
			AllowReNavigation = true;
			if (source is HtmlWebViewSource stageHtml)
			{
				NavigateToStageUri(stageHtml);
			}
			else if (source is UrlWebViewSource UrlSource)
			{
				try
				{
					// A string without a scheme, such as "example.org/page", makes new Uri throw;
					// the catch below then alerts and navigates back. Existence is checked on the
					// raw Url string, which is therefore expected to be a filesystem path that Uri
					// also accepts as a file URI.
					var uri = new Uri(UrlSource.Url);
					if (uri.IsFile)
					{
						if (File.Exists(UrlSource.Url))
						{
							NavigateToFileUri(UrlSource.Url);
						}
						else
						{
							// The alert and back navigation run on the thread pool and are not
							// awaited, so LoadSource returns at once.
							_ = Task.Run(async () =>
							{
								await NavHelper.DisplayBlockingAlert("File not Found", $"Can't navigate to a file that doesnt exist!", "OK");
								NavHelper.GoBack();
							});
						}
					}
					else
					{
						NavigateToWebsiteUri(UrlSource.Url);
					}
				}
				catch (Exception)
				{
					AllowReNavigation = false;
					_ = Task.Run(async () => {
						await NavHelper.DisplayBlockingAlert("Incorrect Format", $"The URL: {UrlSource.Url} is not a valid URL to navigate to. You may need to specify the URL scheme ('http', 'https', 'ftp', etc).", "OK");
						NavHelper.GoBack();
					});
				}
			}
		}

		private void NavigateToFileUri(string fileUri)
		{
			string navigateTo = null;
			// The extension is matched by lower-cased suffix without a dot, so
			// "/sdcard/Report.PDF" matches here. PDFs cannot be loaded directly, so the bundled
			// viewer page opens the file passed in its file query.
			if (fileUri.ToLower().EndsWith("pdf", false))
			{
				// We cannot load external pdfs from content:// URI => using PdfJS heavy lifting
				navigateTo = $"file:///android_asset/pdfjs/web/viewer.html?file={$"file:///{System.Uri.EscapeUriString(fileUri)}"}";
				// The viewer reads the PDF and its own files from file:// URLs.
				PlatformView.Settings.AllowFileAccessFromFileURLs = true;
			}
			else if (fileUri.ToLower().EndsWith("html", false) || fileUri.ToLower().EndsWith("htm", false))
			{
				navigateTo = $"file://{fileUri}";
			}
			else if (fileUri.ToLower().EndsWith("png", false) || fileUri.ToLower().EndsWith("jpg", false) || fileUri.ToLower().EndsWith("jpeg", false))
			{
				navigateTo = $"file://{fileUri}";
			}
			
			if (!string.IsNullOrEmpty(navigateTo))
			{
				// This try covers only posting the delegate; LoadUrl runs later on the main
				// thread, outside it.
				try
				{
					Device.BeginInvokeOnMainThread(delegate {
						PlatformView.LoadUrl(System.Uri.EscapeUriString(navigateTo));
					});
				}
				catch (Exception e)
				{
					Logger.Error(e, $"An error was thrown when navigating to: {fileUri}");
					_ = NavHelper.DisplayBlockingAlert("Content Unavailable", "Unfortunately the content you requested is not currently available, please try again soon.", "OK").ContinueWith(t =>
					{
						NavHelper.GoBack();
					});
				}
			}
			else
			{
				Logger.Error($"The following file has an unsupported file extension: {fileUri}");
				_ = NavHelper.DisplayBlockingAlert("Content Unavailable", "Unfortunately the content you requested is not currently available, please try again soon.", "OK").ContinueWith(t =>
				{
					NavHelper.GoBack();
				});
			}
		}

		private void NavigateToWebsiteUri(string websiteUrl)
		{
			// All of the work runs on the thread pool. Exceptions are only written to the console,
			// so a failure leaves the current page unchanged.
			_ = Task.Run(async () =>
			{
				try
				{
					if (websiteUrl.ToLower().EndsWith("pdf", false))
					{
						// A URL that ends in pdf skips sniffing; the viewer is given the
						// URL-encoded remote address.
						var url = $"file:///android_asset/pdfjs/web/viewer.html?file={WebUtility.UrlEncode(websiteUrl)}";
						Device.BeginInvokeOnMainThread(() =>
						{
							// The viewer, a file:// page, reads the PDF from the website.
							PlatformView.Settings.AllowUniversalAccessFromFileURLs = true;
							PlatformView.LoadUrl(url);
						});
					}
					else
					{
						bool isPdf = false;
						// For other URLs, a GET with cookies fetches the start of the response to
						// test whether it is a PDF whatever the URL looks like.
						var httpRequest = new HttpRequest()
						{
							UseCookies = true,
							UriString = websiteUrl,
							PostData = "",
							RequestType = HttpRequestType.GET
						};

						try
						{
							using (var stream = await httpRequest.GetStreamAsync())
							{
								isPdf = await IsPdf(stream);
							}
						}
						catch (Exception e)
						{
							// If the sniff fails, isPdf stays false and the URL is loaded as a
							// normal page.
							Console.WriteLine(e.Message);
						}

						if (isPdf)
						{
							// A second request is made because IsPdf has already consumed the
							// first stream.
							using (var resStream = await httpRequest.GetStreamAsync())
							{
								var tempFile = await WriteStreamToTempFile(resStream);
								var url = $"file:///android_asset/pdfjs/web/viewer.html?file={WebUtility.UrlEncode(tempFile)}";
								Device.BeginInvokeOnMainThread(() =>
								{
									PlatformView.Settings.AllowFileAccessFromFileURLs = true;
									PlatformView.LoadUrl(url);
								});
							}
						}
						else
						{
							Device.BeginInvokeOnMainThread(() =>
							{
								// The app's bridge is for its own pages only, not for a website's scripts.
								PlatformView.RemoveJavascriptInterface("jsBridge");
								PlatformView.LoadUrl(websiteUrl);
							});
						}
					}
				}
				catch (Exception ex)
				{
					Console.WriteLine(ex.Message);
				}
			});
		}

		private async Task<string> WriteStreamToTempFile(Stream responseStream)
		{
			// The file is always "temp.pdf" in the app's external "shared" folder, and
			// FileMode.Create truncates it, so each download replaces the previous one. The
			// absolute path that is returned becomes the viewer's file parameter.
			var path = LocalContext.GetExternalFilesDir("shared");
			var tempFile = new Java.IO.File(path, "temp.pdf");
			using (var fileStream = new System.IO.FileStream(tempFile.Path, FileMode.Create, FileAccess.Write))
			{
				await responseStream.CopyToAsync(fileStream);
			}
			return tempFile.AbsolutePath;
		}

		public static async Task<bool> IsPdf(Stream stream)
		{
			byte[] header = new byte[1024];
			// A single read may return fewer than 1024 bytes, and unread bytes stay zero. Leading
			// CR, LF and spaces are skipped before the signature is compared, so "\r\n%PDF-1.7"
			// gives a start of 2 and a match.
			await stream.ReadAsync(header, 0, header.Length);
			Console.WriteLine(System.Text.Encoding.Default.GetString(header));
			int start = 0;
			while (start < header.Length && (header[start] == '\r' || header[start] == '\n' || header[start] == ' '))
			{
				start++;
			}
			var pdfSignature = System.Text.Encoding.ASCII.GetBytes("%PDF-1.");

			for (int i = 0; i < pdfSignature.Length; i++)
			{
				if (header[start + i] != pdfSignature[i])
				{
					return false;
				}
			}
			return true;
		}

		private void NavigateToStageUri(HtmlWebViewSource stageHtml)
		{
			Device.BeginInvokeOnMainThread(delegate {
				// The asset base URL makes relative links and scripts in the HTML resolve to the
				// app's assets; the history URL is null.
				PlatformView.LoadDataWithBaseURL("file:///android_asset/", stageHtml.Html, "text/html", "UTF-8", null);
			});
		}
	};
}
