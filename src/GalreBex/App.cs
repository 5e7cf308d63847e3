/*
 * Holds the app's process-wide state in static members: the current model, root page and
 * navigation, plus a second set of backup fields. A counter nests sleep and resume callbacks, so
 * Sleeping fires only on the first of several sleeps and Resuming fires only when the last sleep
 * is matched. LoadNewApp points the settings at another server and parks the current model, page,
 * ID and URLs in the backup fields. RestoreBaseApp moves them back, and InPreflight reports which
 * side is live. OnStart and Reset both end in Initialize, which raises Resuming and then clears
 * Initializing.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Extensions.Configuration;

namespace GalreBex
{
    public class App : Microsoft.Maui.Controls.Application
    {
        /// <summary>
        /// True from construction until Initialize has raised Resuming. Reset sets it again, and
        /// OnResume passes it on to Resuming handlers.
        /// </summary>
        public static bool Initializing { get; set; } = true;

        private static bool _SuppressSleepResume = false;
        /// <summary>
        /// Also reads true while any sleep is unmatched, so clearing the field has no effect until
        /// the counter returns to zero. After two OnSleep calls, it stays true through the first
        /// OnResume.
        /// </summary>
        public static bool SuppressSleepResume
        {
            get {
                return _SuppressSleepResume || StackedSleeps > 0;
            }
            set {
                _SuppressSleepResume = value;
            }
        }

        public static bool InBackground
        {
            get {
                return StackedSleeps > 0;
            }
        }

        public static bool InPreflight
        {
            get
            {
                return backupModel != null;
            }
        }

        public static AppModel model;
        public static AppModel backupModel;
        public static string backupAppID;
        public static string backupEntitlementURL;
        public static string backupContentURL;

        public static INavigation Navigation { get; set; }
        public static RootPage RootPage { get; set; }
        public static RootPage backupRootPage { get; set; }
        public static object RootViewController { get; set; }

        public static event EventHandler<AppResumeEventArgs> Resuming;
        public static event EventHandler<EventArgs> Sleeping;
        /// <summary>
        /// Number of OnSleep calls not yet matched by OnResume; zero means the app is in the
        /// foreground.
        /// </summary>
        private static int StackedSleeps {
            get; set;
        }

        protected override void OnStart()
        {
            Initialize();
        }

        public App()
        {
            Current = this;
            Initializing = true;
            NavHelper.DisplayLoadPage();
        }

        public void Initialize()
        {
            LaunchManager.Initialize();
            if (VersionUtil.NeedsDataReset)
            {
                SplashLoader.UpdateText("Recalibrating Quantum Matrix");
                Parameters.SaveParameter(Parameter.DateTimeModelUpdated, null);
                Database.EmptyNonFixedTables();
            };

            AnalyticsService.TrackEvent(EventCategory.Opened);

            // The arguments follow OnResume's order: the initializing flag, then the suppressed
            // flag. Initializing is cleared only afterwards, so handlers still see startup.
            Resuming?.Invoke(this, new AppResumeEventArgs(true, false));
            Initializing = false;
        }

        public void TestAPI(string script = null)
        {
            Task.Run(async () => {
                try
                {
                    await Task.Delay(5000);
                }
                catch (JSException)
                {
                }
            });
        }

        protected override void OnSleep()
        {
            // The getter is already true on a nested sleep, so the sync and Closed event run at
            // most once per outermost sleep.
            if (!SuppressSleepResume)
            {
                BackgroundTask.Run(async () =>
                {
                    await Authentication.Sync();
                    await AnalyticsService.TrackEvent(EventCategory.Closed);
                });
            }

            // Checked before the increment, so only the step from zero to one raises Sleeping.
            if (StackedSleeps == 0)
            {
                Sleeping?.Invoke(this, new EventArgs());
            }
            StackedSleeps++;
        }

        protected override void OnResume()
        {
            // The guard keeps the counter from going below zero on an unmatched resume.
            if (StackedSleeps > 0) { StackedSleeps--; };

            if (StackedSleeps == 0)
            {
                Resuming?.Invoke(this, new AppResumeEventArgs(Initializing, SuppressSleepResume));
                AnalyticsService.TrackEvent(EventCategory.Opened);
            }
        }

        public static async Task Reset()
        {
            NavHelper.DisplayLoadPage();
            // Downloads are cancelled before the app directory is emptied and authentication is
            // reset.
            model.Resources.CancelAllDownloads();
            StorageService.CleanDirectory(AppSettings.AppDirectory);
            await Authentication.Reset();

            await AnalyticsService.TrackEvent(AnalyticsProvider.Mimetra, EventCategory.AppReset);

            // With the model and page cleared and Initializing set, Initialize runs as on a fresh
            // start and raises Resuming with the initializing flag.
            RootPage = null;
            model = null;
            Initializing = true;

            (Application.Current as App).Initialize();
        }

        public static async Task LoadNewApp(string serverName)
        {
            NavHelper.DisplayLoadPage();

            // The current ID and server URLs are saved before they are overwritten, because
            // RestoreBaseApp puts them back from these fields.
            App.backupAppID = AppSettings.AppID;
            App.backupEntitlementURL = AppSettings.ENTITLEMENT_BASE_URL;
            App.backupContentURL = AppSettings.CONTENT_API_BASE_URL;
            // For serverName "demo", the ID gets the suffix ".demo" and the two hosts start with
            // "demo" and "demo-cc". Calling this again while InPreflight overwrites the backups
            // with the preflight values.
            AppSettings.AppID = "com.example.mimetra." + serverName;
            AppSettings.ENTITLEMENT_BASE_URL = "https://" + serverName + ".mimetra.example";
            AppSettings.CONTENT_API_BASE_URL = "https://" + serverName + "-cc.mimetra.example";

            // The live model and page move to the backups and are nulled before authentication is
            // reset, so UpdateModel then runs against the new settings.
            App.backupModel = App.model;
            App.backupRootPage = App.RootPage;
            App.model = null;
            App.RootPage = null;

            await Authentication.Reset();
            await Authentication.Initialize();
            model = await AppModel.UpdateModel();
            await NavHelper.NavigateHome();
        }

        public static async Task RestoreBaseApp()
        {
            if (!InPreflight)
            {
                NavHelper.DisplayAlert("No App To Restore", "There was an error while trying to restore the base application. Please close and re-open the Mimetra.", "Dismiss");
                return;
            }
            NavHelper.DisplayLoadPage();

            // Authentication is reset while the settings still point at the preflight server, and
            // only then are the saved values put back.
            await Authentication.Reset();
            AppSettings.AppID = App.backupAppID;
            AppSettings.ENTITLEMENT_BASE_URL = App.backupEntitlementURL;
            AppSettings.CONTENT_API_BASE_URL = App.backupContentURL;

            App.model = App.backupModel;
            App.RootPage = App.backupRootPage;
            // Navigation must follow the restored page, so it is taken from that page's Detail.
            App.Navigation = App.RootPage.Detail.Navigation;

            App.backupModel = null;
            App.backupRootPage = null;

            // MainPage is swapped on the main thread. Authentication is then reinitialized in the
            // background and not awaited, so this method returns before that finishes.
            Device.BeginInvokeOnMainThread(() => { Application.Current.MainPage = App.RootPage; });

            BackgroundTask.Run(Authentication.Initialize);
        }
    }
}
