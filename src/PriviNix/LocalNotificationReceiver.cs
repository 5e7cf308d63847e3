using Android.Content;
using GalreBex;
using PriviNix.ServiceImplementations.Notifications.Local;

namespace PriviNix
{
    /// <summary>
    /// Receives the alarm broadcasts scheduled by LocalNotificationServiceImplementation and shows the alarm whose id the intent carries.
    /// </summary>
    public class LocalNotificationReceiver : BroadcastReceiver
    {
        public override void OnReceive(Context context, Intent intent)
        {
            StaticHelpers.EnsureDatabaseExists(context);
            var alarms = Authentication.CurrentAccount?.Alarms ?? new AlarmNotificationManager();
            var alarm = alarms.GetObjectByID(intent.GetIntExtra(LocalNotificationServiceImplementation.IdKey, -1), true);
            (LocalNotificationServiceImplementation.Instance ?? new LocalNotificationServiceImplementation()).Show(alarm);
        }
    }
}
