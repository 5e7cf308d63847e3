/*
 * Builds a read-only table of account and version details with two action rows: one asks the
 * platform store for a review, and the other confirms and then wipes the app through App.Reset.
 * All text is read once in the constructor from Authentication, Device.MetaData and AppSettings,
 * so an existing page does not pick up later changes.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;


namespace GalreBex
{
    /// <summary>
    /// Settings-style page showing the signed-in user, app and Mimetra versions, a store review
    /// link and a full reset.
    /// </summary>
    public class AboutPage: ContentPage
	{
        readonly TableSection Section;
		readonly TableView SettingsMenu;
        InfoCell CurrentUser;
        InfoCell AppVersion;
        InfoCell MimetraVersion;
        ButtonCell Feedback;
        ButtonCell RateUs;
        ButtonCell Reset;

        public AboutPage()
        {
            // Title of the page will appear in the navigation bar.
            this.Title = "About";
            this.BackgroundColor = App.model.Colors.ListPageBackground;

            // Username and Uuid are concatenated as they are at construction. A null value becomes
            // an empty piece of the string rather than an error.
            CurrentUser = new InfoCell()
            {
                Name = "Current User",
                Description = "Username: " + Authentication.Subscriber.Username + "\nId: " + Authentication.Subscriber.Uuid
            };

            AppVersion = new InfoCell()
            {
                Name = "App version",
                Description = Device.MetaData.AppVersion
            };

            MimetraVersion = new InfoCell()
            {
                Name = "Mimetra version",
                Description = AppSettings.MimetraVersion
            };

            Feedback = new ButtonCell(SendFeedback)
            {
                Name = "Give feedback",
                Description = $"Help us make {AppSettings.AppName} the best it can be.",
                IsEnabled = false
            };

            RateUs = new ButtonCell(AppStoreReview)
            {
                Name = "Rate us",
                Description = "Leave a review in the app store.",
                IsEnabled = true
            };

            Reset = new ButtonCell(ResetApp)
            {
                Name = "Reset",
                Description = "This will remove all application data and may help fix some issues."
            };

            // The order of this list is the order of the rows on screen.
            Section = new TableSection()
            {
                CurrentUser,
                RateUs,
                AppVersion,
                MimetraVersion,
                Reset
            };

            // The transparent background lets the page's ListPageBackground colour show through.
            // Uneven rows let multi-line descriptions, such as the two-line user cell, size
            // themselves.
            SettingsMenu = new TableView()
            {
                BackgroundColor = Colors.Transparent,
                HasUnevenRows = true,
                Root = new TableRoot()
                {
                    Section
                }
            };

            Content = SettingsMenu;
        }

        public async Task SendFeedback()
        {
            await Task.Delay(2000);
        }

        public async Task AppStoreReview()
        {
            await ApplicationAPI.Account.AppStore.RequestReview(true);
        }

        public async Task ResetApp()
        {
            // Nothing is removed until the user answers. Any answer other than Yes returns false
            // and leaves all data in place.
            bool answer = await NavHelper.DisplayBlockingAlert("Reset", "This will log you out and remove all application data from this device.\n\nAre you sure you want to continue?", "Yes", "No");

            // App.Reset is started on the thread pool and not awaited. This handler returns as
            // soon as the reset begins, and any exception from the reset is not observed here.
            if (answer)
                _ = Task.Run(App.Reset);
        }
    }
}
