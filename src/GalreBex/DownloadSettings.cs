/*
 * Exposes two switches bound to UserSettings that control background content downloads. The
 * Wi-Fi-only switch is the inverse of AllowDownloadOnCellular and can be used only while
 * background downloading is on.
 */
using System.Net.Http;

using Microsoft.Maui;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Media;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;


namespace GalreBex
{
	public class DownloadSettings: SettingsSubSection
    {
		private readonly SwitchCell DownloadInBackground;
		private readonly SwitchCell OnlyOnWifi;

        public DownloadSettings() : base()
        {
            Title = "Downloads";

            DownloadInBackground = new SwitchCell(UserSettings.AutoDownloadContent)
            {
                Name = "Download content in background",
                Description = "Allows the downloading of all application content for use offline, turning this off will result less internet useage but longer delays.",
                IsEnabled = true
            };

            // The value is negated, so a stored AllowDownloadOnCellular of false shows this switch
            // as on.
            OnlyOnWifi = new SwitchCell(!UserSettings.AllowDownloadOnCellular)
            {
                Name = "Download over Wi-Fi only",
                Description = "Reserve the background downloading of content items to on-demand unless on a Wi-Fi connection.",
                IsEnabled = DownloadInBackground.IsToggled
            };

            // The handlers are attached after both cells exist, because the background handler
            // touches OnlyOnWifi.
            DownloadInBackground.Toggled += OnBackgroundDownloadsToggled;
            OnlyOnWifi.Toggled += WifiOnlyToggled;

            Cells.Add(DownloadInBackground);
            Cells.Add(OnlyOnWifi);
        }

        public void OnBackgroundDownloadsToggled(object sender, ToggledEventArgs args)
        {
            UserSettings.AutoDownloadContent = args.Value;
            // Turning off background downloads greys out the Wi-Fi switch but leaves its stored
            // value unchanged.
            OnlyOnWifi.IsEnabled = args.Value;
        }


        public void WifiOnlyToggled(object sender, ToggledEventArgs args)
        {
            UserSettings.AllowDownloadOnCellular = !args.Value;
        }
	}
}
