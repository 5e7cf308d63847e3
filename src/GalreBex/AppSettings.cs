/*
 * Central static configuration: fixed endpoint paths, service keys, feature and analytics
 * switches, tuning numbers, fonts, colours and file locations. Most members are plain fields. The
 * base URLs and AppID are mutable so App can switch servers at run time, and the path properties
 * are recomputed on each read from AppID and the documents folder. The static constructor runs on
 * first use of any member and fills in the app name, package ID, version, platform fonts and
 * download limit. Each analytics switch combines the user's tracking choice with a private
 * per-service flag.
 */
using System;
using System.IO;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Graphics;

namespace GalreBex
{
    public static class AppSettings
    {
        // Base App Settings
        public const string        MimetraVersion = "2.0.3";
        public const string DataResetThreshold = "0.6.8";
        public const string RequireUpdateThreshold = "";

        /////    DISPLAY    /////
        public static string                AppName;
        public const string               UriScheme = "mimetra-client-app";
    
        /////    API    /////
        public const string      ITUNES_SECRET = "";
        public const string    OneSignalAppID  = "YOUR_ONESIGNAL_APP_ID";
        public const string    FacebookAppID   = "";
        public const string    FacebookAppName = "";
        /// <summary>
        /// Kept static rather than const because App.LoadNewApp overwrites both base URLs and
        /// RestoreBaseApp puts them back.
        /// </summary>
        public static string   ENTITLEMENT_BASE_URL = "https://client.mimetra.example/";
        public static string   CONTENT_API_BASE_URL = "https://client-cc.mimetra.example/";
                                                                                    
        /////    AUTHENTICATION    /////
        public const string              GOOGLE_SECRET_1 = "";
        public const string              GOOGLE_SECRET_2 = "";
        public const string              GOOGLE_SECRET_3 = "";
        public static bool                  USE_AUTH_MICRO = false;
        public static string                AUTH_BASE_URL  = "https://client.mimetra.example/";
        public const string                    AppsFlyerID = "";
        public const string                    AppleAppID  = "";
        public static string                   OktaOrgUrl  = "https://YOUR_OKTA_ORG.okta.com";
        public const string               OktaAuthServerId = "default";
        public const string                 OktaClientSecret = null;
        public const string                   OktaClientID = "";

        public const string        OktaScheme   = "com.oktapreview.your-okta-org";
        public static string       FacebookLoginUrl = "https://www.facebook.com/v19.0";
        public static string       AzureAdAuthority = "https://login.microsoftonline.com/common";
        public const string        AzureAdClientID  = "YOUR_AZURE_AD_CLIENT_ID";
        public const string        AzureAdScope     = "User.Read";

        /////    SYNCING    /////
        public static int    ParallelDownloadMax  = 6;
        public static int       PreloadedLevels   = 1;

        /////    FUNCTIONALITY    /////
        public static bool          AutoDownloadContent   = true;
        public static bool          AllowDownloadOnCellular  = false;
        public static bool          AllowHistory       = true;
        public static bool          PreFlightModeEnabled = false;
        public static bool          PurchaseEnabled = false;
        public static bool          DownloadsEnabled = false;
        public static bool          NotesEnabled = false;
        public static bool          DarkModeEnabled = false;

        /////    ANALYTICS    /////
        public static bool    AllowTracking = true;
        public static int     AnalyticsDispatchPeriod = 10;
        public static int     AnalyticsDispatchThreshold = 10;
        /// <summary>
        /// Each Enable property is true only when both UserSettings.AllowTracking and its private
        /// flag are set. It reads the user setting, not the AllowTracking field above. With the
        /// flags as written, only the in-house channel can report.
        /// </summary>
        public static bool    EnableFirebase { get { return UserSettings.AllowTracking && _EnableFirebase;  } }
        private static bool _EnableFirebase = false;

        public static bool    EnableInHouse { get { return UserSettings.AllowTracking && _EnableInHouse;    } }
        private static bool _EnableInHouse = true;

        public static bool    EnableAppsFlyer { get { return UserSettings.AllowTracking && _EnableAppsFlyer; } }
        private static bool _EnableAppsFlyer = false;


        /////    MIMETRA WEBSERVICE ENDPOINTS    ///// 
        //Common Service endpoints
        public const   string ES_PING_ENDPOINT           = "ws/Ping";
        //Mimetra 2.0 - Account Services
        public const   string SYNC_ACCOUNT_ENDPOINT      = "ws/v2/accountSync";
        public const   string AUTHENTICATION_ENDPOINT    = "ws/v2/authenticate";
        public const   string SIGN_OUT_ENDPOINT          = "ws/v2/signOut";
        public const   string DEVICE_UPDATE_ENDPOINT     = "ws/v2/updateDevice";
        //Mimetra 2.0 - Background Services
        public const   string INHOUSE_ANALYTICS_ENDPOINT = "ws/SaveAppEvents";
        public const   string REGISTER_ENDPOINT          = "ws/v2/register";

        //Mimetra 2 - Content Services
        public const   string CC_PING_ENDPOINT  = "Ping";
        public const   string GET_UPDATES_ENDPOINT = "v2/app/request/getApplicationUpdates";
        public const   string GET_RESOURCE_ENDPOINT = "v2/app/request/getResource";

        public const string RESETDATE = "1970-01-01 00:00:00";
        public const  string COPYRIGHT_TEXT    = "Powered by Mimetra";



        /// <summary>
        /// Parsed from hex strings once, at type initialization.
        /// </summary>
        public static Color SplashBackground = Color.FromArgb("#00A87D");
        public static Color SplashText = Color.FromArgb("#FFFFFF");

        public const int MenuBannerHeight = 200;

        public static string defaultFont = "default_font";
        public static string defaultTextFont = "default_text";
        public static string defaultBoldFont = "default_heading";

        /// <summary>
        /// Both locks are All, so the property below returns the same value on phones and tablets.
        /// It still picks by idiom, so either lock can be changed on its own.
        /// </summary>
        private const OrientationLock TabletOrientation = OrientationLock.All;
        private const OrientationLock PhoneOrientation  = OrientationLock.All;
        public static OrientationLock OrientationLock   {
            get { return Device.Idiom == Microsoft.Maui.Devices.DeviceIdiom.Phone ? PhoneOrientation : TabletOrientation; }
        }

        /// <summary>
        /// Starts as the package name, set by the static constructor; LoadNewApp and RestoreBaseApp
        /// replace it.
        /// </summary>
        public static string AppID { get; set; }

        public static string AssetPath = "";
        public static string WebRoot = "";
        public static string PackageRoot = "";
        public static string WebAssetRoot = "";
        public static string AppVersion;

        public const string RESOURCE_FOLDER = "Resources";
        /// <summary>
        /// The personal documents folder. App.Reset empties it, and both the resource library and
        /// the database live under it.
        /// </summary>
        public static string AppDirectory { get { return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments); } }
        public static string ResourceLibraryPath { get { return Path.Combine(AppDirectory, RESOURCE_FOLDER); } }

        public const string SQLITE_EXTENSION = ".sqlite";
        /// <summary>
        /// Recomputed on each read, so it follows AppID: with AppID "x", the database is "x.sqlite"
        /// in AppDirectory.
        /// </summary>
        public static string DatabaseFilePath { get { return Path.Combine(AppDirectory, AppID + SQLITE_EXTENSION); } }
        /// <summary>
        /// This initializer runs before the static constructor has set AppID, which is why the
        /// constructor computes the path again. Unlike DatabaseFilePath, it is stored once and does
        /// not follow later AppID changes.
        /// </summary>
        public static string analyticsQueueFilePath = Path.Combine(AppDirectory, AppID + "_analyticsData.xml");


        static AppSettings()
        {
            // App.model may still be null this early, in which case the name falls back to
            // "ClientApp".
            AppName = App.model?.Defaults?.applicationName ?? "ClientApp";
            AppID = Microsoft.Maui.ApplicationModel.AppInfo.Current.PackageName;
            analyticsQueueFilePath = Path.Combine(AppDirectory, AppID + "_analyticsData.xml");
            AppVersion = Microsoft.Maui.ApplicationModel.AppInfo.Current.VersionString;
            // Switches on the platform's string name. iOS replaces the font placeholders with
            // bundled font names. Android appends a file and family suffix, so "default_text"
            // becomes "default_text.ttf#FuturaLight". Other platforms keep the placeholders.
            switch (Microsoft.Maui.Devices.DeviceInfo.Platform.ToString())
            {
                case "iOS":
                    defaultTextFont = "OpenSansRegular";
                    defaultFont = "OpenSansSemibold";
                    defaultBoldFont = "OpenSansBold";

                    break;
                case "Android":
                    defaultTextFont += ".ttf#FuturaLight";
                    defaultFont += ".ttf#FuturaBT-Medium";
                    defaultBoldFont += ".ttf#FuturaBT-Bold";
                    ParallelDownloadMax = 4;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// True only when a last known version was stored and differs from MimetraVersion. With
        /// nothing stored, as on first run, it reads false.
        /// </summary>
        public static bool NewVersion
        {
            get {
                var lastVersion = Parameters.GetParameter(Parameter.LastKnownVersion);
                return !string.IsNullOrEmpty(lastVersion) && lastVersion != MimetraVersion;
            }
        }

        public static string[] ShareableRegexes = null;
    }

}
