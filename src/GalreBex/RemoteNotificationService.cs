/*
 * Wraps a platform IRemoteNotificationService, fetched lazily from DependencyService, for push
 * notification state, subscription and messages. It also handles OneSignal callbacks: an opened
 * notification is tracked in analytics and its action and lastSyncDate values are passed to
 * LaunchManager.
 */
using System;
using Microsoft.Maui.Controls;
using OneSignalSDK.DotNet.Core;
using System.Threading.Tasks;

namespace GalreBex
{
    /// <summary>
    /// The platform service is resolved on first use (or by Initialize).
    /// </summary>
    public static class RemoteNotificationService
    {
        /// <summary>
        /// ??= repeats the lookup on each access until DependencyService returns a service, then
        /// keeps it.
        /// </summary>
        static IRemoteNotificationService PlatformService => field ??= DependencyService.Get<IRemoteNotificationService>();

        public static bool NotificationsEnabled
        {
            get
            {
                return PlatformService.NotificationsEnabled;
            }
        }

        #region Initialisation

        public static void Initialize()
        {
            // Reading the property forces the lookup now instead of on first real use.
            _ = PlatformService;
        }

        #endregion

        #region Services

        public static async Task<bool> SetSubscription(bool enabled)
        {
            return await PlatformService.SetSubscription(enabled);
        }

        /// <summary>
        /// Any exception, including one from a null result or notification, is logged and swallowed
        /// so the callback does not throw.
        /// </summary>
        public static void ShouldOpenFromNotification(NotificationOpenedResult result)
        {
            try
            {
                var additionalData = result.notification.additionalData;

                AnalyticsService.TrackEvent(EventCategory.OpenedPushNotification, result.notification);

                // A key missing from additionalData reads as null.
                var PushAction = additionalData?.TryGetValue("action", out var action) == true ? action?.ToString() : null;
                var lastSyncDate = additionalData?.TryGetValue("lastSyncDate", out var date) == true ? date?.ToString() : null;

                // Either value may be null here, when its key is absent or additionalData is null.
                LaunchManager.RegisterNotification(PushAction, lastSyncDate);

            }
            catch (Exception e)
            {
                Logger.Error(e, e.Message);
            }
        }

        public static Notification NotificationReceived(Notification notification) {
            
            // Returns the notification unchanged.
            return notification;
        }

        public static void SetPlayerID(string userID, string pushToken)
        {
            // Stores the user ID in device metadata as the OneSignal ID.
            Device.MetaData.OneSignalUID = userID;
        }

        public static void SendMessage(string message)
        {
            PlatformService.SendMessage(message);
        }

        #endregion
    }
}
