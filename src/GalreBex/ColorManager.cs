/*
 * Resolves app theme colours from stored colour records keyed by AppColor value, falling back
 * along a chain of defaults that ends in fixed colours. Most properties default to another
 * property, so reading one may run GetColor several times, innermost first. In dark mode each
 * result is luminosity-inverted, and a thread-static slot keeps a default that was just inverted
 * from being inverted again. Static helpers derive lighter inactive and darker pressed variants,
 * and FromRGBA turns hex or rgba strings into opaque colours.
 */
#nullable enable
using System;
using System.Xml.Serialization;
using System.Text.RegularExpressions;


namespace GalreBex;

[XmlRoot("colorList")]
public class ColorManager : DBCollection<MimetraColor>
{
    [XmlElement("color")]
    public override List<MimetraColor> ObjectsToLoad { get; set; }

    [XmlElement("colorIDToDelete")]
    public override List<long> ObjectIDsToDelete { get; set; }

    public static Color SplashBackground => AppSettings.SplashBackground;
    public static Color SplashText => AppSettings.SplashText;

    /// <summary>
    /// Plain flag that is not written to XML; flipping it changes what every colour property
    /// returns on its next read.
    /// </summary>
    private bool _inDarkMode = false;
    [XmlIgnore]
    public bool InDarkMode { get => _inDarkMode; set => _inDarkMode = value; }

    /// <summary>
    /// The colour GetColor last returned in dark mode on this thread: a property whose default is
    /// another property gets this colour as its default, already inverted.
    /// </summary>
    [ThreadStatic] private static Color? _lastDarkColor;

    /// <summary>
    /// Example: with nothing stored, MenuText resolves DefaultText, which resolves DefaultDark,
    /// which returns Colors.Black; in dark mode only that innermost black is inverted, and the
    /// outer calls pass the same instance through.
    /// </summary>
    public Color MenuHeader => GetColor(AppColor.MenuHeader, DefaultBackground);
    public Color MenuBackground => GetColor(AppColor.MenuBackground, DefaultBackground);
    public Color MenuText => GetColor(AppColor.MenuText, DefaultText);

    public Color ActionBarText => GetColor(AppColor.ActionBarText, DefaultLightBrand);
    public Color ActionBarBackground => GetColor(AppColor.ActionBarBackground, DefaultBrand);

    public Color TextEntry => GetColor(AppColor.TextEntry, DefaultText);
    public Color TextEntryPlaceholder => GetColor(AppColor.TextEntryPlaceholder, DefaultInactive);

    public Color ListPageBackground => GetColor(AppColor.ListPageBackground, DefaultBackground);
    public Color ListPageText => GetColor(AppColor.ListPageText, DefaultText);
    public Color RefreshSpinner => GetColor(AppColor.RefreshSpinner, DefaultText);

    public Color TextHighlighter => GetColor(AppColor.TextHighlighter, Colors.LightYellow);

    public Color ButtonPositiveText => GetColor(AppColor.ButtonPositiveText, Colors.White);
    public Color ButtonPositive => GetColor(AppColor.ButtonPositive, Color.FromArgb("#4BB543"));
    public Color ButtonPositiveInactive => GetInactiveVariant(ButtonPositive);
    public Color ButtonPositivePressed => GetPressedVariant(ButtonPositive);

    public Color ButtonNegativeText => GetColor(AppColor.ButtonNegativeText, Colors.White);
    public Color ButtonNegative => GetColor(AppColor.ButtonNegative, Color.FromArgb("#D6492F"));
    public Color ButtonNegativeInactive => GetInactiveVariant(ButtonNegative);
    public Color ButtonNegativePressed => GetPressedVariant(ButtonNegative);

    public Color DefaultButtonText => GetColor(AppColor.DefaultButtonText, DefaultLight);
    public Color DefaultButton => GetColor(AppColor.DefaultButton, DefaultDark);
    public Color DefaultButtonInactive => GetInactiveVariant(DefaultButton);
    public Color DefaultButtonPressed => GetPressedVariant(DefaultButton);

    public Color DefaultText => GetColor(AppColor.DefaultText, DefaultDark);
    public Color DefaultBackground => GetColor(AppColor.DefaultBackground, DefaultLight);
    public Color DefaultBrand => GetColor(AppColor.DefaultBrand, DefaultDark);
    public Color DefaultLightBrand => GetColor(AppColor.DefaultLightBrand, DefaultLight);
    public Color DefaultActive => GetColor(AppColor.DefaultActive, Color.FromArgb("#0533FF"));
    public Color DefaultInactive => GetColor(AppColor.DefaultInactive, Colors.LightGray);
    public Color DefaultLight => GetColor(AppColor.DefaultLight, Colors.White);
    public Color DefaultDark => GetColor(AppColor.DefaultDark, Colors.Black);

    public Color GetColor(AppColor color, Color? defaultColor = null)
    {
        // A record that is missing or flagged ParseFailed falls back to the default; a null
        // default logs the call stack and uses black.
        var loadedColor = GetObjectByID(((long)color), true);
        Color retValue;
        if ( loadedColor == null || loadedColor.ParseFailed)
        {
            if (defaultColor == null)
            {
                Logger.Error($"ColorManager->GetColor({color}, null): Color not found, no default color given.\n\n---- StackTrace ----\n{Environment.StackTrace}");
                retValue = Colors.Black;
            }
            else
                retValue = defaultColor;
        }
        else
            retValue = loadedColor.AsColor();

        // Dark mode inverts luminosity of whichever colour was chosen, stored or default, once: a
        // default that another property's GetColor has just returned is inverted already.
        if (InDarkMode)
            return _lastDarkColor = ReferenceEquals(retValue, _lastDarkColor) ? retValue : retValue.InvertLuminosity();

        return retValue;
    }

    public static Color GetInactiveVariant(Color originalColor)
    {
        // A multiplier of 0.3 keeps 30% of each channel and adds 0.7, pulling the colour toward
        // white, so pure black becomes a light grey of 0.7.
        return MultiplyColor(originalColor, .3);
    }

    public static Color GetPressedVariant(Color originalColor)
    {
        // A multiplier of 1.3 scales each channel by 0.7, darkening it; alpha is kept in both
        // variants.
        return MultiplyColor(originalColor, 1.3);
    }

    public static Color MultiplyColor(Color originalColor, double multiplier)
    {
        if (multiplier == 1)
            return originalColor;
        else if (multiplier < 1)
        {
            // Negative multipliers clamp to 0, which gives white, since each channel becomes c*m +
            // (1-m).
            multiplier = multiplier < 0 ? 0 : multiplier;
            return Color.FromRgba(originalColor.Red * multiplier + (1 - multiplier), originalColor.Green * multiplier + (1 - multiplier), originalColor.Blue * multiplier + (1 - multiplier), originalColor.Alpha);
        }
        else
        {
            // Above 2 the colour goes fully black; otherwise m-1 is the share taken off each
            // channel, so 1.5 halves them.
            multiplier = multiplier > 2 ? 1 : multiplier - 1;
            return Color.FromRgba(originalColor.Red * (1 - multiplier), originalColor.Green * (1 - multiplier), originalColor.Blue * (1 - multiplier), originalColor.Alpha);
        }
    }

    public Color FromRGBA(string rgba)
    {
        var hex = "#";
        var alpha = 1.0;
        Color retval = DefaultBackground;

        // Hex input is passed straight to Color.FromHex; input matching neither prefix returns
        // DefaultBackground.
        if (rgba.StartsWith("#", StringComparison.CurrentCulture))
        {
            hex = rgba;
            retval = Color.FromHex(hex);
        }
        else if (rgba.StartsWith("rgba", StringComparison.CurrentCulture))
        {
            // The pattern allows no spaces, so 'rgba(255, 0, 0, 0.5)' does not match and the
            // default is returned; an alpha outside 0 to 1 also falls through.
            var pattern = @"rgba\((\d+),(\d+),(\d+),(\d\.?\d*)\).*";
            var matches = Regex.Matches(rgba, pattern);

            if (matches.Count > 0 && matches[0].Groups.Count == 5 &&
                double.TryParse(matches[0].Groups[4].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out alpha) && alpha >= 0 && alpha <= 1.0)
            {
                for (var i = 1; i < 4; i++)
                {
                    if (int.TryParse(matches[0].Groups[i].Value, out var rgb) && rgb >= 0 && rgb < 256)
                    {
                        // Each channel is blended over white by alpha: for rgba(255,0,0,0.5), red
                        // gives 255 while green and blue give 127.5, which Convert.ToInt32 rounds
                        // to the even 128, so the result is #FF8080.
                        var blend = Convert.ToInt32((rgb * alpha) + (255 * (1 - alpha)));
                        hex += ((blend <= 255 ? blend : 255).ToString("X2"));

                        // The colour is built only once the third channel has been appended.
                        if (i == 3)
                            retval = Color.FromHex(hex);
                    }
                }
            }
        }

        return retval;
    }
}
