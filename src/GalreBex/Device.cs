using Microsoft.Maui.Dispatching;

namespace GalreBex
{
    /// <summary>
    /// The app's view of the phone: main-thread helpers (inline when already on the main thread), network state,
    /// device metadata and hand-offs to other apps. Inside namespace GalreBex it stands in for MAUI's old Device.
    /// </summary>
    public static class Device
    {
        public static class MetaData
        {
            public static string FormFactor => DeviceInfo.Current.Idiom.ToString();
            public static string Model => DeviceInfo.Current.Model;
            public static string OSVersion => DeviceInfo.Current.VersionString;
            public static string UUID => UuidService.DeviceID;
            public static string Platform => DeviceInfo.Current.Platform.ToString();
            public static string AppVersion => AppSettings.AppVersion;
            public static string AppID => AppSettings.AppID;
            public static string AppsFlyerUID { get; set; }
            public static string OneSignalUID { get; set; }

            /// <summary>
            /// The content model's last update time: the same stored parameter that AppModel reads.
            /// </summary>
            public static string DateTimeUpdated
            {
                get => Parameters.GetParameter(Parameter.DateTimeModelUpdated);
                set => Parameters.SaveParameter(Parameter.DateTimeModelUpdated, value);
            }
        }

        public static DeviceIdiom Idiom => DeviceInfo.Current.Idiom;

        #region Main thread

        private static IDispatcher _MainDispatcher;
        /// <summary>
        /// Taken on the first call from the main thread (the App is built there); without any dispatcher work runs inline.
        /// </summary>
        private static IDispatcher MainDispatcher => _MainDispatcher ??= Dispatcher.GetForCurrentThread();
        private static bool OnMainThread => MainDispatcher?.IsDispatchRequired != true;

        public static void BeginInvokeOnMainThread(Action action)
        {
            if (OnMainThread)
                action();
            else
                MainDispatcher.Dispatch(action);
        }

        public static Task RunOnMainThread(Action action) => RunOnMainThread(() => { action(); return Task.CompletedTask; });

        public static Task RunOnMainThread(Func<Task> func) => OnMainThread ? func() : MainDispatcher.DispatchAsync(func);

        public static Task<T> GetResultFromMainThread<T>(Func<Task<T>> func) => OnMainThread ? func() : MainDispatcher.DispatchAsync(func);

        #endregion

        #region Network

        private static event EventHandler<NetworkChangedEventArgs> _NetworkTypeChanged;
        private static (NetworkAccess, bool)? LastNetwork;

        public static ConnectionProfile NetworkState => Connectivity.Current.ConnectionProfiles.FirstOrDefault();

        public static bool HasUnmeteredConnection => Connectivity.Current.ConnectionProfiles.Any(p => p is ConnectionProfile.WiFi or ConnectionProfile.Ethernet);

        /// <summary>
        /// Raised on every connectivity change; ShouldInterruptDownloads when going on or off line or between metered
        /// and unmetered.
        /// </summary>
        public static event EventHandler<NetworkChangedEventArgs> NetworkTypeChanged
        {
            add
            {
                if (LastNetwork == null)
                {
                    LastNetwork = (Connectivity.Current.NetworkAccess, HasUnmeteredConnection);
                    Connectivity.Current.ConnectivityChanged += OnConnectivityChanged;
                }
                _NetworkTypeChanged += value;
            }
            remove => _NetworkTypeChanged -= value;
        }

        private static void OnConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            var network = (e.NetworkAccess, HasUnmeteredConnection);
            var changed = network != LastNetwork;
            LastNetwork = network;
            _NetworkTypeChanged?.Invoke(null, new NetworkChangedEventArgs(changed));
        }

        #endregion

        #region Other apps

        public static void OpenUri(Uri uri) => Launcher.Default.OpenAsync(uri);

        public static void OpenAppSettings() => DependencyService.Get<ISettingsService>()?.OpenAppSettings();

        /// <summary>
        /// Runs an action that takes the user to another app (settings, store) and waits until the app is back; if it
        /// has not left within timeoutMs, it returns then.
        /// </summary>
        public static async Task RunExternalTask(Action action, int timeoutMs = 1000)
        {
            var resumed = new TaskCompletionSource();
            void OnResume(object sender, AppResumeEventArgs e) => resumed.TrySetResult();
            App.Resuming += OnResume;
            try
            {
                await RunOnMainThread(action);
                await Task.WhenAny(resumed.Task, Task.Delay(timeoutMs));
                if (App.InBackground)
                    await resumed.Task;
            }
            finally
            {
                App.Resuming -= OnResume;
            }
        }

        #endregion

        #region MAUI's old Device

        public static double GetNamedSize(NamedSize size, Element targetElement) => Microsoft.Maui.Controls.Device.GetNamedSize(size, targetElement);

        public static T OnPlatform<T>(T iOS, T android, T other) =>
            DeviceInfo.Current.Platform == DevicePlatform.iOS ? iOS : DeviceInfo.Current.Platform == DevicePlatform.Android ? android : other;

        #endregion
    }
}
