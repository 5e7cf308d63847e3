/*
 * Posts local notifications on an Android notification channel and schedules alarm-based ones
 * through AlarmManager. Scheduling an AlarmNotification registers a broadcast PendingIntent aimed
 * at LocalNotificationReceiver. The alarm's Id serves as the request code and is also stored as
 * the "id" extra. When that alarm fires, Show(AlarmNotification) posts it, then either cancels it
 * or schedules its next occurrence. Each public method that posts, schedules or cancels first
 * makes sure CreateNotificationChannel has run, because that call also fills the manager field
 * that Show relies on.
 */
using AndroidX.Core.App;
using Android.OS;
using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Media;

using GalreBex;
using GalreBex.Utilities.Notifications.Local;

using Microsoft.Maui.ApplicationModel;
using Android.Net;
using Plugin.InAppBilling;

namespace PriviNix.ServiceImplementations.Notifications.Local
{
    public class LocalNotificationServiceImplementation : ILocalNotificationService
    {
        /// <summary>
        /// Set only by the first instance whose Initialize runs, and never cleared afterwards.
        /// </summary>
        public static LocalNotificationServiceImplementation Instance { get; private set; }

        public const string channelId = "local";
        public const string channelName = "Local";
        public const string channelDescription = "The default channel for local notifications.";
        public const string IdKey = "id";

        /// <summary>
        /// Tracks whether this instance has run CreateNotificationChannel; until it has, manager is
        /// still null.
        /// </summary>
        bool channelInitialized = false;
        NotificationManager manager;

        public event EventHandler NotificationReceived;

        /// <summary>
        /// Fetched from the application context on every access rather than cached.
        /// </summary>
        public AlarmManager AlarmManager 
        { 
            get
            {
                return Android.App.Application.Context.GetSystemService(Context.AlarmService) as AlarmManager;
            }
        }

        public LocalNotificationServiceImplementation()
        {
            Initialize();
        }

        public void Initialize()
        {
            // Only the first instance becomes Instance and creates the channel at construction.
            // Later instances create the channel on their first SendNotification, Cancel or Show.
            if (Instance != null)
                return;

            CreateNotificationChannel();

            Instance = this;
        }

        public void SendNotification(string title, string message)
        {
            if (!channelInitialized)
                CreateNotificationChannel();

            // Uses id 0 for every such message, so each one replaces the previous id-0
            // notification still on screen.
            Show(0, title, message);
        }

        public void SendNotification(AlarmNotification alarm)
        {
            if (!channelInitialized)
                CreateNotificationChannel();

            DateTimeOffset intervalDate = alarm.NextOccurrence;
            // An occurrence already in the past is not scheduled, and any alarm previously
            // registered under this Id is left as it is.
            if (intervalDate.UtcDateTime < DateTime.UtcNow)
                return;

            // CancelCurrent drops any pending intent already registered for this Id, so the alarm
            // carries the fresh intent and its extras.
            var pendingIntent = CreateIntent(alarm, PendingIntentFlags.CancelCurrent | PendingIntentFlags.Immutable);
            long triggerTime = GetNotifyTime(intervalDate.UtcDateTime);

            // re-add alarm 
            AlarmManager.Cancel(pendingIntent);
            // SetAndAllowWhileIdle lets the alarm fire during Doze on API 23 and later; older
            // versions fall back to SetExact, and below API 21 to Set.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
                AlarmManager.SetAndAllowWhileIdle(AlarmType.RtcWakeup, triggerTime, pendingIntent);
            else if (Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop)
                AlarmManager.SetExact(AlarmType.RtcWakeup, triggerTime, pendingIntent);
            else
                AlarmManager.Set(AlarmType.RtcWakeup, triggerTime, pendingIntent);
        }

        public void Cancel(int id)
        {
            if (!channelInitialized)
                CreateNotificationChannel();

            Intent intent = new Intent(Android.App.Application.Context, typeof(LocalNotificationReceiver));
            // Uses the same receiver class and request code as CreateIntent, so it matches the
            // scheduled alarm for that id; extras play no part in PendingIntent matching.
            PendingIntent pendingIntent = PendingIntent.GetBroadcast(global::Android.App.Application.Context, id, intent, PendingIntentFlags.CancelCurrent | PendingIntentFlags.Immutable);
            AlarmManager.Cancel(pendingIntent);
        }

        public void ReceiveNotification(string title, string message)
        {
            var args = new LocalNotificationEventArgs()
            {
                Title = title,
                Message = message,
            };
            // Raised with a null sender; handlers get the title and message through
            // LocalNotificationEventArgs.
            NotificationReceived?.Invoke(null, args);
        }

        public void Show(AlarmNotification alarm)
        {
            if (alarm == null)
                return;

            // The notification is posted first. A completed alarm then has its pending alarm
            // removed, while a recurring one is rescheduled from NextOccurrence, which
            // SendNotification skips if that time has already passed.
            Show(alarm.Id, alarm.Title, alarm.Body);

            if (alarm.IsCompleted)
                Cancel(alarm.Id);
            else if (alarm.IsRecurring)
                SendNotification(alarm);
        }

        public void Show(int id, string title, string message)
        {
            if (!channelInitialized)
                CreateNotificationChannel();

            Intent intent = new Intent(Android.App.Application.Context, typeof(MainActivity));
            // Tapping the notification opens MainActivity; the id doubles as the request code, so
            // notifications with different ids keep separate pending intents.
            PendingIntent pendingIntent = PendingIntent.GetActivity(global::Android.App.Application.Context, id, intent, PendingIntentFlags.UpdateCurrent | PendingIntentFlags.Immutable);

            // Build the notification
            var builder = new NotificationCompat.Builder(Android.App.Application.Context, channelId)
                .SetContentIntent(pendingIntent)
                .SetContentTitle(title)
                .SetContentText(message)
                .SetDefaults((int)(NotificationDefaults.Sound | NotificationDefaults.Vibrate));

            // Notify with an id that is already showing replaces that notification rather than
            // adding a second one.
            var notification = builder.Build();

            // Send the notification
            manager.Notify(id, notification);
        }

        PendingIntent CreateIntent(AlarmNotification alarm, PendingIntentFlags flags)
        {
            var intent = new Intent(global::Android.App.Application.Context, typeof(LocalNotificationReceiver));
            intent.PutExtra(IdKey, alarm.Id);

            return PendingIntent.GetBroadcast(global::Android.App.Application.Context, alarm.Id, intent, flags);
        }

        void CreateNotificationChannel()
        {
            // The manager is looked up here, so this method must run before Show can post
            // anything.
            manager = (NotificationManager)global::Android.App.Application.Context.GetSystemService(global::Android.App.Application.NotificationService);

            // Channels exist only on API 26 and later; on older versions this method only sets the
            // manager.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
            {
                var channelNameJava = new Java.Lang.String(channelName);
                var channel = new NotificationChannel(channelId, channelNameJava, NotificationImportance.Max)
                {
                    Description = channelDescription,
                };
                manager.CreateNotificationChannel(channel);
            }

            channelInitialized = true;
        }

        long GetNotifyTime(DateTime notifyTime)
        {
            // The value passed in comes from UtcDateTime, so its Kind is Utc and this conversion
            // leaves it unchanged.
            DateTime utcTime = TimeZoneInfo.ConvertTimeToUtc(notifyTime);
            double epochDiff = (DateTime.UnixEpoch - DateTime.MinValue).TotalSeconds;
            // Subtracts the seconds from year 1 to the Unix epoch, then converts ticks to
            // milliseconds, giving the Unix-time milliseconds that RTC alarms expect; for example,
            // 1970-01-01 00:00:01 UTC yields 1000.
            long utcAlarmTimeInMilliseconds = utcTime.AddSeconds(-epochDiff).Ticks / TimeSpan.TicksPerMillisecond;
            return utcAlarmTimeInMilliseconds;
        }
    }
}
