/*
 * Shows a live camera preview, with an optional custom overlay on top, and turns camera frames
 * into barcode results. The camera's FrameReady handler wraps each frame and passes it to
 * ProcessFrame. ProcessFrame decodes only while IsScanning is true and raises OnScanResult for
 * each code found. The reader's options are fixed in the constructor.
 */
using ZXing;
using ZXing.Net.Maui;

namespace LordeBex.Shared.Utilities.BarcodeScanning
{
    /// <summary>
    /// The scanner page: the overlay over the camera preview. Each camera frame handed to ProcessFrame while
    /// IsScanning is decoded by ZXing.Net; a code found is reported through OnScanResult.
    /// </summary>
    public class ZXingScannerPage : ContentPage
    {
        private readonly BarcodeReaderGeneric Reader;

        public event Action<Result> OnScanResult;

        public bool IsScanning { get; set; }

        public bool DefaultOverlayShowFlashButton { get; set; }

        public ZXingScannerPage(BarcodeReaderOptions options = null, View customOverlay = null)
        {
            var camera = new ZXing.Net.Maui.Controls.CameraView();
            // Each frame is read as planar YUV over the whole image with no crop, and the final
            // false means it is not mirrored.
            camera.FrameReady += (_, frame) => ProcessFrame(new PlanarYUVLuminanceSource(frame.Data.Data, (int)frame.Data.Size.Width, (int)frame.Data.Size.Height,
                0, 0, (int)frame.Data.Size.Width, (int)frame.Data.Size.Height, false));
            Content = new Grid { camera };
            if (customOverlay != null)
                ((Grid)Content).Add(customOverlay);
            Reader = new BarcodeReaderGeneric { AutoRotate = options?.AutoRotate ?? false };
            Reader.Options.TryInverted = options?.TryInverted ?? false;
            Reader.Options.TryHarder = true;
            // Formats is a flags value. A ZXing format is kept when its name with the underscores
            // removed matches, ignoring case, a ZXing.Net.Maui flag that is set, so QR_CODE
            // matches QrCode. With zero, PossibleFormats is left unset.
            var formats = options?.Formats ?? 0;
            if (formats != 0)
                Reader.Options.PossibleFormats = Enum.GetValues<ZXing.BarcodeFormat>()
                    .Where(f => Enum.TryParse(f.ToString().Replace("_", ""), true, out ZXing.Net.Maui.BarcodeFormat m) && formats.HasFlag(m))
                    .ToList();
        }

        public Result ProcessFrame(LuminanceSource frame)
        {
            if (!IsScanning)
                return null;
            var result = Reader.Decode(frame);
            if (result != null)
                OnScanResult?.Invoke(result);
            return result;
        }
    }
}
