// Stand-in for the phone's platform parts that MAUI Essentials reads (app and device info, network, storage, launcher,
// display, preferences, share, browser), installed through Essentials' own SetCurrent/SetDefault hooks; what the app opens
// (a URI, a map, a share sheet, another app's screen) is shown instead of the app, which is in the background meanwhile.
using System.Reflection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace Stubs.Device
{
    public static class Phone
    {
        /// <summary>What the app asked the phone to open (URIs, files, shares, browser pages), newest last.</summary>
        public static readonly List<string> Opened = new List<string>();
        public static event Action<string> OpenedChanged;
        static bool installed;

        public static void Install(string packageName = "com.mimetra.client")
        {
            if (installed) return;
            installed = true;
            DispatcherProvider.SetCurrent(UiThread.Instance);
            Call(typeof(MainThread), "SetCustomImplementation", (Func<bool>)(() => !UiThread.Instance.IsDispatchRequired), (Action<Action>)(a => UiThread.Instance.Dispatch(a)));
            Call(typeof(AppInfo), "SetCurrent", new App(packageName));
            Call(typeof(DeviceInfo), "SetCurrent", new Info());
            Call(typeof(Connectivity), "SetCurrent", Network.Instance);
            Call(typeof(FileSystem), "SetCurrent", new Files());
            Call(typeof(DeviceDisplay), "SetCurrent", new Display());
            Call(typeof(Preferences), "SetDefault", new Prefs());
            Call(typeof(Launcher), "SetDefault", new Opener());
            Call(typeof(Browser), "SetDefault", new Opener());
            Call(typeof(Share), "SetDefault", new Opener());
            Call(typeof(Geolocation), "SetDefault", new Gps());
            Call(typeof(Geocoding), "SetCurrent", new Gps());
            Call(typeof(Map), "SetDefault", new Opener());
            Call(typeof(HapticFeedback), "SetDefault", new Opener());
            // The phone's user has granted the app's permissions; the fingerprint sensor asks through a dialog.
            GalreBex.PermissionService.Ask = (permission, request) => Task.FromResult(PermissionStatus.Granted);
            LordeBex.Shared.Utilities.Authentication.Biometric.BiometricAuthentication.Prompt =
                async () => await Dialogs.Show("Fingerprint", "Touch the sensor", "Match", "No match") == "Match";
            Call(typeof(Microsoft.Maui.Authentication.WebAuthenticator), "SetDefault", new WebBrowser());
            // An intent for another app's screen (settings, store, share sheet) opens that screen over the app.
            Android.Content.Context.ActivityStarted += (_, intent) =>
            {
                if (intent.Component == null)
                    Open(string.Join(" ", new[] { intent.Action, intent.Data?.ToString(), intent.GetStringExtra("app_package") }.Where(s => s != null)));
            };
        }

        static void Call(Type type, string method, params object[] args)
        {
            type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).Invoke(null, args);
        }

        /// <summary>The phone's screen that is shown instead of the app (null while the app is shown).</summary>
        public static string Away => away;
        static string away;

        /// <summary>Another screen of the phone opens over the app, which goes to the background until the user comes back.</summary>
        internal static void Open(string what)
        {
            lock (Opened) Opened.Add(what);
            OpenedChanged?.Invoke(what);
            Leave(what);
        }

        /// <summary>The user leaves the app for another screen: its activity is paused and stopped, as Android does.</summary>
        public static void Leave(string screen)
        {
            if (Launch.Activity is { } app && Interlocked.Exchange(ref away, screen) == null)
                UiThread.Instance.Dispatch(app.PerformStop);
        }

        /// <summary>The user comes back to the app: its activity is restarted and resumed.</summary>
        public static void Return()
        {
            if (Interlocked.Exchange(ref away, null) != null)
                UiThread.Instance.Dispatch(Launch.Activity.PerformRestart);
        }

        sealed class App(string packageName) : IAppInfo
        {
            public string PackageName => packageName;
            public string Name => "LordeBex";
            public string VersionString => "2.0.3";
            public Version Version => new Version(2, 0, 3);
            public string BuildString => "1";
            public void ShowSettingsUI() => Open("settings:" + packageName);
            public AppTheme RequestedTheme => AppTheme.Light;
            public AppPackagingModel PackagingModel => AppPackagingModel.Packaged;
            public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
        }

        sealed class Info : IDeviceInfo
        {
            public string Model => "Device stand-in";
            public string Manufacturer => "stubs";
            public string Name => Environment.MachineName;
            public string VersionString => "14";
            public Version Version => new Version(14, 0);
            public DevicePlatform Platform => DevicePlatform.Android;
            public DeviceIdiom Idiom => DeviceIdiom.Phone;
            public DeviceType DeviceType => DeviceType.Virtual;
        }

        /// <summary>The phone's network: Wi-Fi and internet until a test or the user switches it.</summary>
        public sealed class Network : IConnectivity
        {
            public static readonly Network Instance = new Network();
            NetworkAccess access = NetworkAccess.Internet;
            ConnectionProfile[] profiles = { ConnectionProfile.WiFi };
            public IEnumerable<ConnectionProfile> ConnectionProfiles => profiles;
            public NetworkAccess NetworkAccess => access;
            public event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;

            public void Set(NetworkAccess newAccess, params ConnectionProfile[] newProfiles)
            {
                access = newAccess;
                profiles = newProfiles;
                ConnectivityChanged?.Invoke(this, new ConnectivityChangedEventArgs(access, profiles));
            }
        }

        sealed class Files : IFileSystem
        {
            static string Home => Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            public string CacheDirectory => Directory.CreateDirectory(Path.Combine(Home, "cache")).FullName;
            public string AppDataDirectory => Directory.CreateDirectory(Path.Combine(Home, "files")).FullName;
            /// <summary>
            /// Package files are read from the program's own folder, where Android reads them from
            /// the assets inside the app package.
            /// </summary>
            public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));
            public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
        }

        sealed class Display : IDeviceDisplay
        {
            public bool KeepScreenOn { get; set; }
            /// <summary>
            /// The display is fixed: KeepScreenOn only stores the value, and MainDisplayInfoChanged
            /// drops its handlers, so it is never raised.
            /// </summary>
            public DisplayInfo MainDisplayInfo => new DisplayInfo(1080, 1920, 2.625, DisplayOrientation.Portrait, DisplayRotation.Rotation0);
            public event EventHandler<DisplayInfoChangedEventArgs> MainDisplayInfoChanged { add { } remove { } }
        }

        sealed class Prefs : IPreferences
        {
            /// <summary>
            /// Values live only in this dictionary, keyed "sharedName/key", so they are lost when
            /// the process ends, unlike Android's shared preferences, which are kept on disk.
            /// </summary>
            readonly Dictionary<string, object> values = new Dictionary<string, object>();
            public bool ContainsKey(string key, string sharedName) { lock (values) return values.ContainsKey(sharedName + "/" + key); }
            public void Remove(string key, string sharedName) { lock (values) values.Remove(sharedName + "/" + key); }
            public void Clear(string sharedName) { lock (values) foreach (var k in values.Keys.Where(k => k.StartsWith(sharedName + "/")).ToList()) values.Remove(k); }
            public void Set<T>(string key, T value, string sharedName) { lock (values) values[sharedName + "/" + key] = value; }
            public T Get<T>(string key, T defaultValue, string sharedName) { lock (values) return values.TryGetValue(sharedName + "/" + key, out var v) ? (T)v : defaultValue; }
        }

        /// <summary>
        /// The phone's position, from DEVICE_LOCATION ("latitude,longitude"). No geocoding service can be had here: addresses
        /// and places are found only where the text is itself a "latitude,longitude" pair.
        /// </summary>
        sealed class Gps : IGeolocation, IGeocoding
        {
            static Location Here => Parse(Environment.GetEnvironmentVariable("DEVICE_LOCATION") ?? "52.5163,13.3777");
            static Location Parse(string text) => text.Split(',') is [var lat, var lon] && double.TryParse(lat, System.Globalization.CultureInfo.InvariantCulture, out var a)
                && double.TryParse(lon, System.Globalization.CultureInfo.InvariantCulture, out var b) ? new Location(a, b) { Timestamp = DateTimeOffset.UtcNow } : null;
            public Task<Location> GetLastKnownLocationAsync() => Task.FromResult(Here);
            public Task<Location> GetLocationAsync(GeolocationRequest request, CancellationToken cancelToken) => Task.FromResult(Here);
            /// <summary>
            /// Foreground listening never starts in this stub: it reports false and LocationChanged
            /// and ListeningFailed drop their handlers, whereas on Android listening delivers
            /// location updates.
            /// </summary>
            public Task<bool> StartListeningForegroundAsync(GeolocationListeningRequest request) => Task.FromResult(false);
            public void StopListeningForeground() { }
            public bool IsListeningForeground => false;
            public bool IsEnabled => true;
            public event EventHandler<GeolocationLocationChangedEventArgs> LocationChanged { add { } remove { } }
            public event EventHandler<GeolocationListeningFailedEventArgs> ListeningFailed { add { } remove { } }
            public Task<IEnumerable<Placemark>> GetPlacemarksAsync(double latitude, double longitude) =>
                Task.FromResult<IEnumerable<Placemark>>(new[] { new Placemark { Location = new Location(latitude, longitude) } });
            public Task<IEnumerable<Location>> GetLocationsAsync(string address) =>
                Task.FromResult(Parse(address) is { } found ? new[] { found } : Enumerable.Empty<Location>());
        }

        sealed class Opener : ILauncher, IBrowser, IShare, IMap, IHapticFeedback
        {
            public Task OpenAsync(double latitude, double longitude, MapLaunchOptions options) { Open($"map:{latitude},{longitude}"); return Task.CompletedTask; }
            public Task OpenAsync(Placemark placemark, MapLaunchOptions options) => OpenAsync(placemark.Location.Latitude, placemark.Location.Longitude, options);
            public Task<bool> TryOpenAsync(double latitude, double longitude, MapLaunchOptions options) => OpenAsync(latitude, longitude, options).ContinueWith(_ => true);
            public Task<bool> TryOpenAsync(Placemark placemark, MapLaunchOptions options) => OpenAsync(placemark, options).ContinueWith(_ => true);
            public bool IsSupported => true;
            /// <summary>
            /// Haptic feedback does nothing here, where Android makes the device vibrate.
            /// </summary>
            public void Perform(HapticFeedbackType type) { }
            /// <summary>
            /// Every URI counts as openable, and TryOpenAsync and the map methods always report
            /// success, whereas on Android these give false when no installed app handles the
            /// request.
            /// </summary>
            public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
            public Task<bool> OpenAsync(Uri uri) { Open(uri.ToString()); return Task.FromResult(true); }
            public Task<bool> OpenAsync(OpenFileRequest request) { Open(request.File.FullPath); return Task.FromResult(true); }
            public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);
            public Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options) => OpenAsync(uri);
            public Task RequestAsync(ShareTextRequest request) { Open("share:" + (request.Uri ?? request.Text)); return Task.CompletedTask; }
            public Task RequestAsync(ShareFileRequest request) { Open("share:" + request.File.FullPath); return Task.CompletedTask; }
            public Task RequestAsync(ShareMultipleFilesRequest request) { Open("share:" + string.Join(",", request.Files.Select(f => f.FullPath))); return Task.CompletedTask; }
        }
    }
}
