/*
 * Connects push notifications through OneSignal and reports the Android notification permission
 * state. The constructor initializes OneSignal, hands the current player ID and push token to
 * RemoteNotificationService, and routes the notification-opened and will-show events to its
 * handlers. Any exception during that setup is logged and not rethrown. SetSubscription opens the
 * system notification settings for the app and completes when the app resumes, reporting whether
 * notifications are now enabled.
 */
using System;
using System.Threading.Tasks;
using Android.Content;
using AndroidX.Core.App;
using Microsoft.Maui.ApplicationModel;
using OneSignalSDK.DotNet;
using GalreBex;
using static Android.Media.CamcorderProfile;

namespace PriviNix
{
    public class RemoteNotificationServiceImplementation : IRemoteNotificationService
    {

        private readonly NotificationManagerCompat NotificationManager;

        /// <summary>
        /// Asks the system on every access instead of caching the value.
        /// </summary>
        public bool NotificationsEnabled
        {
            get
            {
                return NotificationManager.AreNotificationsEnabled();
            }
        }
        public string OneSignalAppID = "YOUR_ONESIGNAL_APP_ID";

        public RemoteNotificationServiceImplementation()
        {
            try
            {
                NotificationManager = NotificationManagerCompat.From(Platform.CurrentActivity);

                OneSignal.Default.Initialize(OneSignalAppID);

                var playerId = OneSignal.Default.PushSubscriptionState.userId;
                var pushToken = OneSignal.Default.PushSubscriptionState.pushToken;
                RemoteNotificationService.SetPlayerID(playerId, pushToken);
                // Handlers are attached once per instance, so constructing a second instance
                // attaches them again.
                OneSignal.Default.NotificationOpened += RemoteNotificationService.ShouldOpenFromNotification;
                OneSignal.Default.NotificationWillShow += RemoteNotificationService.NotificationReceived;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// Completes on the next App.Resuming with the notification state at that moment. The
        /// handler removes itself so it fires only once, and the task stays pending until the app
        /// resumes.
        /// </summary>
        public Task<bool> SetSubscription(bool enabled)
        {
            var tcs = new TaskCompletionSource<bool>();

            void handler(object sender, EventArgs args)
            {
                tcs.SetResult(NotificationsEnabled);
                App.Resuming -= handler;
            }

            App.Resuming += handler;
            var intent = new Intent();
            // Both the older app_package and app_uid extras and the
            // android.provider.extra.APP_PACKAGE extra are set. Each Android version's settings
            // screen reads the form it expects.
            intent.SetAction("android.settings.APP_NOTIFICATION_SETTINGS");
            intent.PutExtra("app_package", Platform.CurrentActivity.PackageName);
            intent.PutExtra("app_uid", Platform.CurrentActivity.ApplicationInfo.Uid);
            intent.PutExtra("android.provider.extra.APP_PACKAGE", Platform.CurrentActivity.PackageName);
            Platform.CurrentActivity.StartActivity(intent);
            return tcs.Task;
        }

        public void SendMessage(string message)
        {
        }
    }
}
