/*
 * Controls local history with a switch that stores UserSettings.AllowHistory and a button that
 * clears the access times recorded on the model's tiles.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.Maui;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace GalreBex
{
	public class PrivacySettings: SettingsSubSection
	{
        private readonly SwitchCell AllowHistory;
        private readonly ButtonCell ClearHistoryButton;
        private readonly SwitchCell DisableAnalytics;

        public PrivacySettings(): base()
        {
            Title = "Privacy";

            // Starts at the stored AllowHistory value.
            AllowHistory = new SwitchCell(UserSettings.AllowHistory)
            {
                Name = "Allow history tracking",
                Description = "This data is only stored on your device, and is solely for your own convenience.",
                IsEnabled = App.model.SideMenuItems.GetAllObjects().Any(sm => sm.enumText == "RECENT")
            };

            // The switch can be used only when some side menu item has enumText "RECENT". Without
            // that item, the stored value is shown but cannot be changed here.
            AllowHistory.Toggled += OnHistoryTrackingToggled;

            ClearHistoryButton = new ButtonCell(ClearHistory)
            {
                Name = "Clear history",
                Description = "This will remove all items you have visited from your history page."
            };

            Cells.Add(AllowHistory);
            Cells.Add(ClearHistoryButton);
        }

        protected void OnAnalyticsToggled(object sender, ToggledEventArgs args)
        {
            UserSettings.AllowTracking = args.Value;
        }

        protected void OnHistoryTrackingToggled(object sender, ToggledEventArgs args)
        {
            UserSettings.AllowHistory = args.Value;
        }

        protected async Task ClearHistory()
        {
            // ClearAccessTimes runs on the thread pool so the tap does not block the UI while the
            // tiles are updated. The returned task completes when the clearing finishes.
            await Task.Run(() =>
            {
                App.model.Tiles.ClearAccessTimes();
            });
        }
    }
}
