/*
 * Builds one notes-list row whose labels bind to properties of the cell's BindingContext, an
 * Annotation with a Tile.
 */
namespace GalreBex
{
    /// <summary>
    /// Row of the notes list: an annotation's text, its quote and the title of the annotated tile.
    /// </summary>
    public class NoteViewCell : ViewCell
    {
        public NoteViewCell()
        {
            // Colours and fonts are copied in when the cell is built, so a later colour change
            // reaches only cells built after it.
            var text = new Label { FontFamily = AppSettings.defaultFont, FontSize = 18, TextColor = App.model.Colors.ListPageText, LineBreakMode = LineBreakMode.TailTruncation };
            text.SetBinding(Label.TextProperty, nameof(Annotation.Text));

            var quote = new Label { FontFamily = AppSettings.defaultTextFont, FontSize = 14, FontAttributes = FontAttributes.Italic, TextColor = App.model.Colors.ListPageText, MaxLines = 2, LineBreakMode = LineBreakMode.TailTruncation };
            quote.SetBinding(Label.TextProperty, nameof(Annotation.CleanedQuote));

            // The tile line uses ListPageText passed through MultiplyColor with a factor of 0.5.
            var tile = new Label { FontFamily = AppSettings.defaultFont, FontSize = 12, TextColor = ColorManager.MultiplyColor(App.model.Colors.ListPageText, 0.5d), LineBreakMode = LineBreakMode.TailTruncation };
            // This is a path string, not nameof, so renaming Tile or DisplayTitle breaks the
            // binding without a compile error.
            tile.SetBinding(Label.TextProperty, "Tile.DisplayTitle");

            View = new VerticalStackLayout
            {
                Padding = new Thickness(15, 5),
                Spacing = 2,
                VerticalOptions = LayoutOptions.Center,
                Children = { text, quote, tile }
            };
        }
    }
}
