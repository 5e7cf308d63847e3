/*
 * Wraps a settings row in a see-through button so that a tap anywhere on the row runs an action,
 * which may be synchronous or asynchronous. The constructor builds a RelativeLayout with the
 * inherited CellLayout underneath and the button stacked over it, then installs that layout as the
 * cell's view. While the action runs, the cell is disabled and tinted. Through SettingCell's
 * IsEnabled hook this also disables the button, so taps are refused until the action finishes.
 */
using Microsoft.Maui.Controls.Compatibility;
using System;

namespace GalreBex
{
    public sealed class ButtonCell : SettingCell
    {
        private readonly Func<Task> TappedAction;
        private readonly TaskButton HiddenButton;
        private readonly RelativeLayout Layout;

        /// <summary>
        /// The Action overload wraps the call in a delegate that returns an already completed task,
        /// so both overloads share one tap path.
        /// </summary>
        public ButtonCell(Action action) : this(() => { action(); return Task.CompletedTask; }) { }
        public ButtonCell(Func<Task> action)
        {
            // Setting IsEnabled to false runs SetDisabled, which also disables HiddenButton, so a
            // second tap cannot start the action again until IsEnabled is set back to true after
            // the await.
            TappedAction = async () =>
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    HiddenButton.BackgroundColor = ColorManager.MultiplyColor(Colors.Black, 0.1d);

                    IsEnabled = false;
                });

                await action();

                Device.BeginInvokeOnMainThread(() =>
                {
                    IsEnabled = true;
                    HiddenButton.BackgroundColor = Colors.Transparent;
                });
            };

            Layout = new RelativeLayout { HorizontalOptions = LayoutOptions.FillAndExpand };
            HiddenButton = new TaskButton(TappedAction)
            {
                Opacity = 0.1d,
                CornerRadius = 0,
                BackgroundColor = Colors.Transparent,
                TextColor = Colors.DarkGray,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            Layout.Children.Add(CellLayout,
                Constraint.Constant(0),
                Constraint.Constant(0),
                Constraint.RelativeToParent((parent) => parent.Width));

            // The button is added after CellLayout so it lies on top and takes the taps. Its width
            // follows the parent, but its height follows CellLayout.
            Layout.Children.Add(HiddenButton,
                Constraint.Constant(0),
                Constraint.Constant(0),
                Constraint.RelativeToParent((parent) => parent.Width),
                Constraint.RelativeToParent((parent) => CellLayout.Height));

            Initialize();
        }

        protected override void Initialize()
        {
            // This is set before base.Initialize, whose View-is-null check then keeps this layout
            // instead of replacing it with CellLayout.
            View = Layout;
            base.Initialize();
        }

        protected override void SetDisabled()
        {
            base.SetDisabled();

            Device.BeginInvokeOnMainThread(() =>
            {
                HiddenButton.IsEnabled = false;
            });
        }

        protected override void SetEnabled()
        {
            base.SetEnabled();

            Device.BeginInvokeOnMainThread(() =>
            {
                HiddenButton.IsEnabled = true;
            });
        }

        public static void UpdateConstraintsBasedOnWidth(RelativeLayout layout, View view)
        {
            view.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == nameof(view.Width) || e.PropertyName == nameof(view.Height))
                {
                    layout.ForceLayout();
                }
            };
        }
    }
}
