/*
 * Builds a table of five settings sections on the app's list background. The sections are static,
 * so every SettingsPage instance shows the same section objects, and any state they hold carries
 * over between pages.
 */
using System.Collections.Generic;

namespace GalreBex
{
    public class SettingsPage : ContentPage
    {
        private TableView SettingsMenu;
        private List<TableSection> Sections;

		static NotificationSettings NotificationSection = new NotificationSettings();
		static DownloadSettings DownloadsSection = new DownloadSettings();
		static StorageSettings StorageSection = new StorageSettings();
		static PrivacySettings PrivacySection = new PrivacySettings();
		static OtherSettings OtherSection = new OtherSettings();

		public SettingsPage()
        {
            Title = "Settings";

            BackgroundColor = App.model.Colors.ListPageBackground;

            // The order of this list is the order shown: notifications, downloads, storage,
            // privacy, other.
            Sections = new List<TableSection>() {
                NotificationSection,
                DownloadsSection,
                StorageSection,
                PrivacySection,
                OtherSection
            };

            SettingsMenu = new TableView()
            {
                BackgroundColor = Colors.Transparent,
                HasUnevenRows = true,
                Root = new TableRoot()
                {
                    Sections
                }
            };

            Content = SettingsMenu;
        }
    }
}
