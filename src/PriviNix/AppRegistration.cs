/*
 * Extension methods on MauiAppBuilder that plug the Android implementations into the shared core.
 * RegisterAppServices maps each core service interface to its Android class in DependencyService.
 * RegisterHandlers tells MAUI which handler or renderer to build for HybridWebView, NavigationPage
 * and TextCell. Both return the same builder so they can be chained at startup, and both must run
 * before the core first resolves any of these types.
 */
using GalreBex;
using GalreBex.Utilities.AppStoreService;
using GalreBex.Utilities.AudioService;
using GalreBex.Utilities.Calendar;
using GalreBex.Utilities.Communication;
using GalreBex.Utilities.Notifications.Local;
using LordeBex.ViewModels.CustomModels;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Hosting;
using Microsoft.Maui.Hosting;
using PriviNix.Renderers.WebViewHandlers;
using PriviNix.ServiceImplementations.Calendar;
using PriviNix.ServiceImplementations.Notifications.Local;
using PriviNix.ServiceImplementations.SharePdfService;
using PriviNix.Utilities;

namespace PriviNix
{
    public static class AppRegistration
    {
        /// <summary>
        /// Registers each Android implementation against the interface the core resolves through DependencyService.
        /// </summary>
        public static MauiAppBuilder RegisterAppServices(this MauiAppBuilder builder)
        {
            // With the default global lifetime, DependencyService.Get makes one shared instance of
            // the class on the first request for the interface and hands that same instance out
            // afterwards.
            DependencyService.Register<IJSHandler, JavascriptServiceImplementation>();
            DependencyService.Register<IScreenService, ScreenServiceImplementation>();
            DependencyService.Register<IStorageService, StorageServiceImplementation>();
            DependencyService.Register<IUuidService, UuidServiceImplementation>();
            DependencyService.Register<IAudioService, ServiceImplementations._AudioService.AudioService>();
            DependencyService.Register<ILocalNotificationService, LocalNotificationServiceImplementation>();
            DependencyService.Register<IRemoteNotificationService, RemoteNotificationServiceImplementation>();
            DependencyService.Register<IAppStoreService, AppStoreServiceImplementation>();
            DependencyService.Register<ICalendarService, CalendarServiceImplementation>();
            DependencyService.Register<IBackgroundTaskService, BackgroundTaskService>();
            DependencyService.Register<ISettingsService, SettingsService>();
            DependencyService.Register<ICookieStore, CookieStore>();
            DependencyService.Register<IShare, AndroidShare>();
            return builder;
        }

        /// <summary>
        /// The handlers and renderers take the activity's context, so they are made by factories.
        /// </summary>
        public static MauiAppBuilder RegisterHandlers(this MauiAppBuilder builder)
        {
            // Each factory runs when MAUI creates a handler for a control of that type, so
            // Platform.CurrentActivity is read at that moment rather than when the app is built.
            // If no activity is current then, the handler receives null.
            return builder.ConfigureMauiHandlers(handlers =>
            {
                handlers.AddHandler<HybridWebView>(_ => new HybridWebViewHandler(Platform.CurrentActivity));
                handlers.AddHandler<NavigationPage>(_ => new NavBarRenderer(Platform.CurrentActivity));
                handlers.AddHandler<TextCell>(_ => new TableSectionHeaderRenderer());
            });
        }
    }
}
