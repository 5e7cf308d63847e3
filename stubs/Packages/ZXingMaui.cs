// Stands in for ZXing.Net.Maui and ZXing.Net.Maui.Controls (the members the app calls): the barcode format names, the reader
// options and the builder hook. Decoding itself is the served ZXing.Net's (ZXing.Result comes from there).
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
}
