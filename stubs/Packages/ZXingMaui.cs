// Stands in for ZXing.Net.Maui and ZXing.Net.Maui.Controls (the members the app calls): the barcode format names, the reader
// options, the builder hook and the camera's preview (CameraView). Decoding itself is the served ZXing.Net's (ZXing.Result
// comes from there). The camera is the folder DEVICE_CAMERA_DIR, as for photos: while a CameraView is on the shown page, it
// hands on a frame of each picture there, about twice a second, each picture read by the served SkiaSharp.
using Plugin.Media;
using SkiaSharp;
using ZXing.Net.Maui.Readers;

namespace ZXing.Net.Maui.Readers
{
    /// <summary>A camera frame: its luminance, one byte a pixel row by row (the Y plane of the phone camera's YUV frame).</summary>
    public record PixelBufferHolder
    {
        public Size Size { get; init; }
        public byte[] Data { get; init; }
    }
}

namespace ZXing.Net.Maui
{
    [Flags]
    public enum BarcodeFormat
    {
        Aztec = 1,
        Codabar = 1 << 1,
        Code39 = 1 << 2,
        Code93 = 1 << 3,
        Code128 = 1 << 4,
        DataMatrix = 1 << 5,
        Ean8 = 1 << 6,
        Ean13 = 1 << 7,
        Imb = 1 << 8,
        Itf = 1 << 9,
        MaxiCode = 1 << 10,
        Pdf417 = 1 << 11,
        QrCode = 1 << 12,
        Rss14 = 1 << 13,
        RssExpanded = 1 << 14,
        UpcA = 1 << 15,
        UpcE = 1 << 16,
        UpcEanExtension = 1 << 17
    }

    public class CameraFrameBufferEventArgs(PixelBufferHolder data) : EventArgs
    {
        public PixelBufferHolder Data { get; } = data;
    }

    public record BarcodeReaderOptions
    {
        public bool AutoRotate { get; init; }
        public bool TryInverted { get; init; }
        public BarcodeFormat Formats { get; init; }
        public bool Multiple { get; init; }
    }
}

namespace ZXing.Net.Maui.Controls
{
    public static class BarcodeReaderBuilderExtensions
    {
        public static MauiAppBuilder UseBarcodeReader(this MauiAppBuilder builder) => builder;
    }

    public class CameraView : View
    {
        CancellationTokenSource running;

        /// <summary>Raised on the camera's thread for each frame.</summary>
        public event EventHandler<CameraFrameBufferEventArgs> FrameReady;

        public CameraView()
        {
            Loaded += (_, _) => Task.Run(() => Run((running = new CancellationTokenSource()).Token));
            Unloaded += (_, _) => running?.Cancel();
        }

        async Task Run(CancellationToken stop)
        {
            while (!stop.IsCancellationRequested)
            {
                foreach (var picture in MediaImplementation.Pictures())
                {
                    using var decoded = SKBitmap.Decode(picture);
                    using var frame = decoded?.Copy(SKColorType.Gray8);
                    if (frame != null && !stop.IsCancellationRequested)
                        FrameReady?.Invoke(this, new CameraFrameBufferEventArgs(new PixelBufferHolder { Size = new Size(frame.Width, frame.Height), Data = frame.Bytes }));
                }
                await Task.Delay(500, stop).ContinueWith(_ => { });
            }
        }
    }
}
