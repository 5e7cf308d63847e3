/*
 * Forwards local notification calls to a platform ILocalNotificationService from
 * DependencyService. Sending takes either a title and body or an AlarmNotification; cancelling
 * takes a numeric id.
 */
using Microsoft.Maui.Controls;
using GalreBex.Utilities.Notifications.Local;

namespace GalreBex
{
    /// <summary>
    /// Thin facade; the platform service is resolved on first use.
    /// </summary>
    public static class LocalNotificationService
    {
        /// <summary>
        /// The property is backed by the field keyword. Because ??= only assigns when the stored
        /// value is null, the lookup repeats on each access until DependencyService returns a
        /// service.
        /// </summary>
        static ILocalNotificationService PlatformService => field ??= DependencyService.Get<ILocalNotificationService>();
                
        #region Initialisation

        public static void Initialize()
        {
            PlatformService.Initialize();
        }

        #endregion

        #region Services

        public static void Send(string title, string body)
        {
            PlatformService.SendNotification(title, body);
        }

        public static void Send(AlarmNotification alarm)
        {
            PlatformService.SendNotification(alarm);
        }
        public static void Cancel(int id)
        {
            PlatformService.Cancel(id);
        }

        #endregion
    }
}
