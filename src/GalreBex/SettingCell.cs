/*
 * Base class for settings rows. It builds a name label over a description label inside a padded
 * horizontal row. Subclasses add their own control, may choose another root view, and then call
 * Initialize at the end of their constructor. Enabling and disabling go through IsEnabled, which
 * calls the SetEnabled or SetDisabled hooks that subclasses extend to switch their own control.
 */
namespace GalreBex
{
    public abstract class SettingCell : ViewCell
    {
        public bool IsEnabled
        {
            get => base.IsEnabled;
            set
            {
                // The hooks run only on a real change, so setting the same value twice queues no
                // extra UI work.
                if (base.IsEnabled != value)
                {
                    base.IsEnabled = value;
                    if (value)
                        SetEnabled();
                    else
                        SetDisabled();
                }
            }
        }

        /// <summary>
        /// These setters post to the main thread, so a getter read straight after a set may still
        /// return the old value.
        /// </summary>
        public string Name { get { return NameLabel.Text; } set { Device.BeginInvokeOnMainThread(() => NameLabel.Text = value); } }
        public string Description { get { return DescriptionLabel.Text; } set { Device.BeginInvokeOnMainThread(() => DescriptionLabel.Text = value); } }
        public Thickness Margin { get { return View.Margin; } set { Device.BeginInvokeOnMainThread(() => View.Margin = value); } }

        protected Color TitleColor => App.model.Colors.ListPageText;
        /// <summary>
        /// This is the title colour at half strength via ColorManager; disabled text multiplies
        /// both colours again by 0.4.
        /// </summary>
        protected Color DescriptionColor => ColorManager.MultiplyColor(TitleColor, 0.5d);

        protected Label NameLabel;
        protected Label DescriptionLabel;

        protected StackLayout TextLayout;
        protected StackLayout CellLayout;

        protected SettingCell() : base()
        {
            NameLabel = new Label
            {
                FontSize = 16,
                TextColor = TitleColor
            };

            DescriptionLabel = new Label
            {
                FontSize = 14,
                TextColor = DescriptionColor
            };

            TextLayout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = { NameLabel, DescriptionLabel }
            };

            CellLayout = new StackLayout
            {
                BackgroundColor = Colors.Transparent,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal,
                Padding = new Thickness(17, 5, 17, 5),
                Children = { TextLayout }
            };
        }

        protected virtual void Initialize()
        {
            if (View is null)
                View = CellLayout;
            // Margin is set only after View is chosen, because its setter writes to View.Margin;
            // every row gets a 10 unit gap below.
            Margin = new Thickness(0, 0, 0, 10);
        }

        protected virtual void SetEnabled()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                NameLabel.TextColor = TitleColor;
                DescriptionLabel.TextColor = DescriptionColor;
            });
        }

        protected virtual void SetDisabled()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                NameLabel.TextColor = ColorManager.MultiplyColor(TitleColor, 0.4);
                DescriptionLabel.TextColor = ColorManager.MultiplyColor(DescriptionColor, 0.4);
            });
        }
    }
}
