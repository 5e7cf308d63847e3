/*
 * Settings row with a slider under the name and a label at the right end that shows the rounded
 * value through a format string. Slider moves are forwarded to the cell's own ValueChanged event
 * with the cell as sender. The cell subscribes its own label update first, so handlers added later
 * run after it. Changing the format string also redraws the label from the current value.
 */
using System;

namespace GalreBex
{
    public class SliderCell : SettingCell
    {
        /// <summary>
        /// Handlers are kept here and raised with this cell as the sender, so remove detaches the
        /// one that was added.
        /// </summary>
        public event EventHandler<ValueChangedEventArgs> ValueChanged
        {
            add { _ValueChanged += value; }
            remove { _ValueChanged -= value; }
        }
        private EventHandler<ValueChangedEventArgs> _ValueChanged;

        public string CurrentValueString { get { return CurrentLabel.Text; } private set { Device.BeginInvokeOnMainThread(() => CurrentLabel.Text = value); } }
        public double CurrentValue { get { return Control.Value; } set { Device.BeginInvokeOnMainThread(() => Control.Value = value); } }
        public double Maximum { get { return Control.Maximum; } set { Device.BeginInvokeOnMainThread(() => Control.Maximum = value); } }
        /// <summary>
        /// Minimum and Maximum are posted to the main thread, so the slider receives them in the
        /// order they were set.
        /// </summary>
        public double Minimum { get { return Control.Minimum; } set { Device.BeginInvokeOnMainThread(() => Control.Minimum = value); } }

        /// <summary>
        /// The default format turns a value of 42.6 into "-&gt; 43 &lt;-". Any replacement format
        /// must take the number as argument 0.
        /// </summary>
        private string _CurrentValueFormat = "-> {0} <-";
        public string CurrentValueFormat
        {
            get => _CurrentValueFormat;
            set
            {
                if(_CurrentValueFormat != value)
                {
                    _CurrentValueFormat = value;
                    OnValueChanged();
                }
            }
        }

        protected Label CurrentLabel;
        protected StackLayout ValueTextLayout;
        protected Slider Control;

        /// <summary>
        /// The label stays empty until the slider first changes or the format is set to a different
        /// string.
        /// </summary>
        public SliderCell()
        {
            Control = new Slider
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Colors.Transparent,
                MinimumTrackColor = Colors.Aqua,
                MaximumTrackColor = Colors.Gray,
                Margin = new Thickness(0,5,0,0),
                ScaleY = 3,
                ScaleX = 1.075
            };

            CurrentLabel = new Label
            {
                FontSize = 14,
                TextColor = DescriptionColor,
                HorizontalOptions = LayoutOptions.EndAndExpand
            };

            Control.ValueChanged += (sender, e) => _ValueChanged?.Invoke(this, e);
            ValueChanged += OnValueChanged;
            TextLayout.Children.Add(Control);
            TextLayout.Children.Add(CurrentLabel);

            Initialize();
        }

        protected void OnValueChanged(object sender = null, ValueChangedEventArgs args = null)
        {
            // Math.Round rounds halves to even, so 2.5 shows as 2 and 3.5 as 4. When args is null,
            // as from the format setter, the slider's current value is used.
            var newValue = Math.Round(args?.NewValue ?? CurrentValue);
            CurrentValueString = String.Format(CurrentValueFormat, newValue);
        }

        protected override void SetDisabled()
        {
            base.SetDisabled();

            Device.BeginInvokeOnMainThread(() => 
            {
                Control.IsEnabled = false; 
            });
        }

        protected override void SetEnabled()
        {
            base.SetEnabled();

            Device.BeginInvokeOnMainThread(() =>
            {
                Control.IsEnabled = true;
            });
        }
    }
}
