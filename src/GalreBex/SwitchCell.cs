/*
 * Settings row with a switch at the right end. The switch starts in the state passed to the
 * constructor and is enabled or disabled along with the row.
 */
using System;

namespace GalreBex
{
    public class SwitchCell : SettingCell
    {
        protected Switch Control;
        public bool IsToggled
        {
            get => Control.IsToggled;
            // This setter is posted to the main thread, so reading IsToggled straight after
            // setting it may still give the old state; the constructor sets the switch directly.
            set => Device.BeginInvokeOnMainThread(() => Control.IsToggled = value);
        }

        public event EventHandler<ToggledEventArgs> Toggled 
        { 
            // Each added handler is wrapped so that it receives the cell, not the switch, as
            // sender.
            add => Control.Toggled += (sender, e) => value(this, e);
            remove => Control.Toggled -= value;
        }

        public SwitchCell(bool initialState)
        {
            Control = new Switch
            {
                OnColor = Colors.Aqua,
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center,
                IsToggled = initialState
            };
            CellLayout.Children.Add(Control);

            Initialize();
        }

        protected override void SetEnabled()
        {
            base.SetEnabled();

            Device.BeginInvokeOnMainThread(() =>
            {
                Control.IsEnabled = true;
            });
        }

        protected override void SetDisabled()
        {
            base.SetDisabled();

            Device.BeginInvokeOnMainThread(() =>
            {
                Control.IsEnabled = false;
            });
        }
    }
}
