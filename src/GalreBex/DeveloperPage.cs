/*
 * Gathers diagnostic values into four titled table sections: the app's identity and versions, the
 * signed-in subscriber and its tokens, device metadata and third-party ids, and the base URLs of
 * the auth, entitlement and content servers. Every value is read once when the page is
 * constructed, so the page shows a snapshot and must be recreated to see new values. The sections
 * are declared in one order but added to the table root in another, and the root order is what
 * appears on screen. The only interactive row opens an AccountPage for the current subscriber.
 */
using System;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;


namespace GalreBex
{
    public class DeveloperPage: ContentPage
	{
        public DeveloperPage()
        {
            // Title of the page will appear in the navigation bar.
            this.Title = "Developer";
            this.BackgroundColor = App.model.Colors.ListPageBackground;

            // This section is declared first but shown last; the TableRoot below sets the
            // displayed order.
            TableSection ServerInfoSection = new TableSection("Server Info")
            {
                new InfoCell()
                {
                    Name = "Auth server",
                    Description = AppSettings.AUTH_BASE_URL
                },
                new InfoCell()
                {
                    Name = "Entitlement server",
                    Description = AppSettings.ENTITLEMENT_BASE_URL
                },
                new InfoCell()
                {
                    Name = "Content server",
                    Description = AppSettings.CONTENT_API_BASE_URL
                }
            };

            TableSection UserInfoSection = new TableSection("User Info")
            {
                new InfoCell()
                {
                    // The ?? fallbacks turn a missing value into the literal text "null", so the
                    // row still shows visible content instead of an empty description.
                    Name = "Username",
                    Description = Authentication.Subscriber.Username ?? "null"
                },
                new InfoCell()
                {
                    Name = "UUID",
                    Description = Authentication.Subscriber.Uuid ?? "null"
                },
                new InfoCell()
                {
                    Name = "Authentication token",
                    Description = Authentication.Subscriber.AuthToken ?? "null"
                },
                new InfoCell()
                {
                    Name = "Authentication Service",
                    Description = Authentication.Subscriber.AuthenticationType.ToString()
                },
                new InfoCell()
                {
                    Name = "Service token",
                    Description = Authentication.Subscriber.ServiceAuthToken ?? "null"
                },
                new ButtonCell(() => NavHelper.NavTo(new AccountPage(), false, true))
                {
                    // Each tap creates a new AccountPage, which reads the subscriber and account
                    // data at that moment rather than using this page's snapshot.
                    Name = "Account Data",
                    Description = "All synced account data for user: " + Authentication.Subscriber.Uuid
                }
            };

            TableSection DeviceInfoSection = new TableSection("Device Info")
            {
                new InfoCell()
                {
                    // Only the optional third-party ids and the update time have fallbacks.
                    // "Never" is shown when DateTimeUpdated is null.
                    Name = "Form factor",
                    Description = Device.MetaData.FormFactor
                },
                new InfoCell()
                {
                    Name = "Platform",
                    Description = Device.MetaData.Platform
                },
                new InfoCell()
                {
                    Name = "Model",
                    Description = Device.MetaData.Model
                },
                new InfoCell()
                {
                    Name = "OS version",
                    Description = Device.MetaData.OSVersion
                },
                new InfoCell()
                {
                    Name = "UUID",
                    Description = Device.MetaData.UUID
                },
                new InfoCell()
                {
                    Name = "Appsflyer id",
                    Description = Device.MetaData.AppsFlyerUID ?? "null"
                },
                new InfoCell()
                {
                    Name = "Onesignal id",
                    Description = Device.MetaData.OneSignalUID ?? "null"
                },
                new InfoCell()
                {
                    Name = "Last content update",
                    Description = Device.MetaData.DateTimeUpdated ?? "Never"
                }
            };

            TableSection AppInfoSection = new TableSection("Application Info")
            {
                new InfoCell()
                {
                    // The Uri scheme row shows a fixed literal rather than a value read from
                    // AppSettings, so changing AppSettings does not change what this row shows.
                    Name = "Name",
                    Description = AppSettings.AppName
                },
                new InfoCell()
                {
                    Name = "Bundle id",
                    Description = AppSettings.AppID
                },
                new InfoCell()
                {
                    Name = "Uri scheme",
                    Description = "mimetra-sample-app"
                },
                new InfoCell()
                {
                    Name = "Application version",
                    Description = AppSettings.AppVersion
                },
                new InfoCell()
                {
                    Name = "Mimetra version",
                    Description = AppSettings.MimetraVersion
                }
            };

            // The root order sets the on-screen order: application, user, device, then server
            // info.
            Content = new TableView()
            {
                BackgroundColor = Colors.Transparent,
                HasUnevenRows = true,
                Root = new TableRoot()
                {
                    AppInfoSection,
                    UserInfoSection,
                    DeviceInfoSection,
                    ServerInfoSection
                }
            };
        }
    }
}
