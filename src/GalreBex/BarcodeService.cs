/*
 * Opens a ZXing camera page and turns its outcome into an awaited string. Scan builds reader
 * options from the requested format names and checks the camera, then StartScan creates the page,
 * a fresh completion source and the event hooks. A scan result or the page disappearing completes
 * that source, and Cleanup first unhooks the events and clears the sleep/resume suppression.
 * Options, overlay and completion source are static, so only one scan is served at a time.
 */
using Microsoft.Maui.Graphics;
using ZXing.Net.Maui;
using ZXing.Net.Maui.Controls;
using LordeBex.Shared.Utilities.BarcodeScanning;

namespace GalreBex
{
	public static class BarcodeService
	{
		static BarcodeService()
		{
			// Used when a scan names no types.
			DefaultFormats = Enum.GetValues(typeof(BarcodeFormat)).Cast<BarcodeFormat>().ToList();

			// Three rows sized 0.5:1:0.5 give the clear middle band half the height, e.g. 200, 400
			// and 200 on an 800-unit screen.
			ScanOverlay = new Grid {
				RowDefinitions = {
					new() { Height = new GridLength(0.5, GridUnitType.Star) },
					new() { Height = new GridLength(1, GridUnitType.Star) },
					new() { Height = new GridLength(0.5, GridUnitType.Star) }
				}
            };

			// 'Scan' Bar
			ScanLine = new() { BackgroundColor = Microsoft.Maui.Graphics.Colors.OrangeRed, VerticalOptions = LayoutOptions.Center, HeightRequest = 3, Opacity = 0.8 };

			// 'Focus box' - 2 black boxes (top and bottom) to allow 'focus box' in transparent middle
			ScanOverlay.Add(new BoxView { BackgroundColor = Microsoft.Maui.Graphics.Colors.Black, Opacity = 0.5 }, 0, 0);
			ScanOverlay.Add(ScanLine, 0, 1);	
			ScanOverlay.Add(new BoxView { BackgroundColor = Microsoft.Maui.Graphics.Colors.Black, Opacity = 0.5 }, 0, 2);
			ScanOverlay.BindingContext = ScanOverlay;
		}

		/// <summary>
		/// Returns the enum names, the same strings ParseBarcodeTypes accepts.
		/// </summary>
		public static List<string> GetBarcodeTypes() => Enum.GetValues(typeof(BarcodeFormat)).Cast<BarcodeFormat>().Select(val => val.ToString()).ToList();

		private static List<BarcodeFormat> ParseBarcodeTypes(IEnumerable<string> types)
		{
			List<BarcodeFormat> formats = new();

			foreach(string type in types)
			{
				if(Enum.TryParse(type, out BarcodeFormat format))
				{
					formats.Add(format);
				}
				else
				{
					// One unrecognised name rejects the whole request rather than being skipped.
					throw new JSException(ErrorType.InvalidBarcodeFormat);
				}
			}

			return formats;
		}

		private static ZXingScannerPage? ScanPage { get; set; }
		private static ZXing.Net.Maui.BarcodeReaderOptions Options { get; set; }

        /// <summary>
        /// Scans for any of the requested formats; an empty list scans for every format.
        /// </summary>
        public static async Task<string> Scan(IEnumerable<string> types)
        {
            // Formats are OR-ed into one flags value, e.g. ["QrCode","Ean13"] gives QrCode |
            // Ean13; an empty list uses DefaultFormats, so Aggregate always gets at least one
            // item. StartScan reads this static value, so options set while a scan is pending are
            // not applied to the page already open.
            Options = new ZXing.Net.Maui.BarcodeReaderOptions
            {
                AutoRotate = false,
                TryInverted = true,
                Formats = (types.Any() ? ParseBarcodeTypes(types) : DefaultFormats).Aggregate((a, b) => a | b),
                Multiple = true
            };

            return await Scan();
        }

        private static List<BarcodeFormat> DefaultFormats { get; set; }

        private static async Task<string> Scan()
        {
            // IMPORTANT: Camera must be functional, if not throw exception.
            await Device.RunOnMainThread(async () =>
            {
                // Ensure we have camera permission
                await PermissionService.Require<Permissions.Camera>();

                if (!Plugin.Media.CrossMedia.Current.IsCameraAvailable || !Plugin.Media.CrossMedia.Current.IsTakePhotoSupported)
                {
                    throw new JSException(ErrorType.CameraUnavailable);
                }

                return;
            });

            // A call made while a scan is pending awaits the same task instead of opening a second
            // page.
            if (CurrentScan == null || CurrentScan.IsCompleted) StartScan();

            return await CurrentScan;
        }

        private static Grid ScanOverlay { get; set; }
		private static BoxView ScanLine { get; set; }

		private static TaskCompletionSource<string>? CompletionSource { get; set; }
		private static Task<string>? CurrentScan => CompletionSource?.Task;

		private static void HandleScanCompletion(ZXing.Result result)
		{   // Get the first valid result (if any)
			// Cleanup runs first so later results, and the Disappearing raised by GoBack below, no
			// longer reach these handlers.
			Cleanup();

			Device.BeginInvokeOnMainThread(async () =>
			{   // Indicate scan success then hide scanner after result is displayed
				ScanLine.Color = Microsoft.Maui.Graphics.Colors.Green;
				HapticFeedback.Perform(HapticFeedbackType.LongPress);
				// The 400 ms pause keeps the green line visible before the page closes.
				await Task.Delay(400);

				if(result != null)
				{
					CompletionSource!.TrySetResult(result.Text);
				}
				else
				{
					CompletionSource!.TrySetException(new JSException(ErrorType.NoBarcodeFound));
				}

				// Goes back only when the scanner is still on top, so another page is not closed.
				if(NavHelper.CurrentDisplayedPage() is ZXingScannerPage) NavHelper.GoBack(true);	// Navigate back to script
				ScanLine.Color = Microsoft.Maui.Graphics.Colors.Red;
			});
		}

		private static void HandleUserCancellation(object? sender, EventArgs args)
		{
			Cleanup();
			// TrySetException leaves an already completed scan unchanged.
			CompletionSource!.TrySetException(new JSException(ErrorType.UserCancelled));
		}

		private static void Cleanup()
		{
			// The null check makes repeated calls harmless.
			if(ScanPage != null)
			{
				ScanPage.IsScanning = false;
				ScanPage.OnScanResult -= HandleScanCompletion;
				ScanPage.Disappearing -= HandleUserCancellation;

				ScanPage = null;
			}
			App.SuppressSleepResume = false;
		}

        private static void StartScan()
        {
			ScanPage = new ZXingScannerPage(Options, ScanOverlay)
			{
				Title = "Scanning...",
				IsScanning = true,
                DefaultOverlayShowFlashButton = false
                
			};
			// The source exists before the handlers are attached and the page is shown, so both
			// handlers always find it.
			CompletionSource = new();
			ScanPage.OnScanResult += HandleScanCompletion;
			ScanPage.Disappearing += HandleUserCancellation;
			App.SuppressSleepResume = true; // Prevent resume from interrupting scan
            NavHelper.NavTo(ScanPage);
		}
    }
}
