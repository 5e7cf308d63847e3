namespace GalreBex
{
    /// <summary>
    /// The app's start (App.Initialize, again on App.Reset): opens the database and the services nobody else starts,
    /// records the version, then brings up the account, the content and the home page in the background.
    /// </summary>
    public static class LaunchManager
    {
        public static void Initialize()
        {
            if (!Database.Ready)
                Database.InitializeNewDatabase(AppSettings.DatabaseFilePath);

            RemoteNotificationService.Initialize();
            AppStoreService.Init();

            // The reset decision reads the version of the last run, so it is taken before this run's is stored.
            _ = VersionUtil.NeedsDataReset;
            Parameters.SaveParameter(Parameter.LastKnownVersion, AppSettings.MimetraVersion);

            Task.Run(Launch);
        }

        private static async Task Launch()
        {
            try
            {
                await Authentication.Initialize();
                App.model = await AppModel.UpdateModel();
                await NavHelper.NavigateHome();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "LaunchManager.Launch(): The app failed to start.");
            }
        }

        /// <summary>
        /// A push that opened the app: content newer than ours is fetched once the app runs (a cold start fetches it anyway).
        /// </summary>
        public static void RegisterNotification(string action, string lastSyncDate)
        {
            Logger.Information($"LaunchManager.RegisterNotification({action}, {lastSyncDate})");
            if (App.model != null && !string.IsNullOrEmpty(lastSyncDate)
                && string.CompareOrdinal(lastSyncDate, Device.MetaData.DateTimeUpdated ?? "") > 0)
                Task.Run(() => NavHelper.RefreshNavStack());
        }
    }
}
