/*
 * Shows a setting row whose description line is replaced by a thin progress bar, with a row under
 * it holding a current-value label at the left and a maximum label at the right. The maximum is
 * fixed at construction and is used to turn values into the bar's 0 to 1 fraction.
 */
using System;
using System.Collections.Generic;

namespace GalreBex
{
    public class ProgressCell : SettingCell
    {
        /// <summary>
        /// Both label strings are set exactly as given, directly rather than posted to the main
        /// thread, and are not derived from CurrentValue or the maximum.
        /// </summary>
        public string MaxValueString { get { return MaxLabel.Text; } set { MaxLabel.Text = value; } }
        public string CurrentValueString { get { return CurrentLabel.Text; } set { CurrentLabel.Text = value; } }

        /// <summary>
        /// The bar stores a 0 to 1 fraction; with MaxValue 50, setting 25 animates to 0.5 over 200
        /// ms (at once when not on screen) and the getter then returns 25. A MaxValue of zero makes the fraction infinite or
        /// NaN.
        /// </summary>
        public double CurrentValue { get { return Control.Progress * MaxValue; } set { Device.BeginInvokeOnMainThread(() => { if (Control.Handler == null) Control.Progress = value / MaxValue; else Control.ProgressTo(value / MaxValue, 200, Easing.CubicInOut); }); } }

        private readonly double MaxValue;

        protected Label CurrentLabel;
        protected Label MaxLabel;
        protected StackLayout ValueTextLayout;
        protected ProgressBar Control;

        public ProgressCell(double Max)
        {
            // The bar is drawn at 1.5 times its 4 unit height request, about 6 units, while still
            // taking 4 units in layout.
            Control = new ProgressBar
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Colors.LightGray,
                HeightRequest = 4,
                ScaleY = 1.5
            };

            MaxValue = Max;

            CurrentLabel = new Label
            {
                FontSize = 14,
                TextColor = DescriptionColor,
                HorizontalOptions = LayoutOptions.StartAndExpand
            };

            MaxLabel = new Label
            {
                FontSize = 14,
                TextColor = DescriptionColor,
                HorizontalOptions = LayoutOptions.EndAndExpand
            };

            ValueTextLayout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal,
                Children = { CurrentLabel, MaxLabel }
            };

            // With DescriptionLabel removed, the inherited Description property still sets text,
            // but nothing displays it.
            TextLayout.Children.Remove(DescriptionLabel);
            TextLayout.Children.Add(Control);
            TextLayout.Children.Add(ValueTextLayout);

            Initialize();
        }
    }
}
