// Stands in for Mono.Android's Android.App: activity, application, alert dialogs (recorded for the device stand-in to
// answer), AlarmManager (real timers that send their PendingIntent), NotificationManager (records what is posted), services.
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;

namespace Android.App
{
    public class Activity : ContextThemeWrapper
    {
        public Activity()
        {
            Window = new Window(this);
        }

        public Window Window { get; }

        public ScreenOrientation RequestedOrientation { get; set; } = ScreenOrientation.Unspecified;

        public View FindViewById(int id) => Window.DecorView.FindViewById(id);

        // What the OS calls when it creates the activity (the device stand-in plays the OS).
        public void PerformCreate(Bundle savedInstanceState) => OnCreate(savedInstanceState);

        // What the OS calls when another screen covers the activity (paused, then stopped) and when the user comes back to it.
        public void PerformStop()
        {
            OnPause();
            OnStop();
        }

        /// <summary>
        /// Android calls onStart between onRestart and onResume. This stub has no OnStart, so that
        /// step never happens here.
        /// </summary>
        public void PerformRestart()
        {
            OnRestart();
            OnResume();
        }

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnPause()
        {
        }

        protected virtual void OnStop()
        {
        }

        protected virtual void OnRestart()
        {
        }

        protected virtual void OnResume()
        {
        }

        protected virtual void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
        }
    }

    public class Application : Context
    {
        static Context current;

        public Application()
        {
            current = this;
        }

        protected Application(IntPtr javaReference, JniHandleOwnership transfer)
        {
            current = this;
        }

        /// <summary>
        /// When no Application has been made yet, this creates one, which then becomes current. On
        /// Android the application context already exists before app code runs.
        /// </summary>
        public static Context Context => current ?? new Application();

        public virtual void OnCreate()
        {
        }
    }

    public enum Result
    {
        Canceled = 0,
        Ok = -1,
        FirstUser = 1,
    }

    public class AlertDialog : Java.Lang.Object
    {
        // Every dialog shown, in order; DialogShown fires for each.
        public static List<AlertDialog> Shown { get; } = new List<AlertDialog>();
        public static event EventHandler<AlertDialog> DialogShown;

        public string Title { get; private set; }
        public string Message { get; private set; }
        public bool Cancelable { get; private set; } = true;
        public View View { get; private set; }
        public List<DialogButton> Buttons { get; } = new List<DialogButton>();
        public bool IsShowing { get; private set; }

        public void Show()
        {
            IsShowing = true;
            lock (Shown)
            {
                Shown.Add(this);
            }
            DialogShown?.Invoke(this, this);
        }

        // The user taps the button with this text.
        public void Click(string text)
        {
            var button = Buttons.First(b => b.Text == text);
            IsShowing = false;
            button.Handler?.Invoke(this, new DialogClickEventArgs(button.Which));
        }

        public record DialogButton(int Which, string Text, EventHandler<DialogClickEventArgs> Handler);

        public class Builder : Java.Lang.Object
        {
            readonly AlertDialog dialog = new AlertDialog();

            /// <summary>
            /// The context is ignored in this stub, whereas Android's builder uses it to pick the
            /// dialog's theme.
            /// </summary>
            public Builder(Context context)
            {
            }

            public Builder SetTitle(string title)
            {
                dialog.Title = title;
                return this;
            }

            public Builder SetMessage(string message)
            {
                dialog.Message = message;
                return this;
            }

            public Builder SetCancelable(bool cancelable)
            {
                dialog.Cancelable = cancelable;
                return this;
            }

            public Builder SetView(View view)
            {
                dialog.View = view;
                return this;
            }

            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) => SetButton(-1, text, handler);

            public Builder SetNeutralButton(string text, EventHandler<DialogClickEventArgs> handler) => SetButton(-3, text, handler);

            Builder SetButton(int which, string text, EventHandler<DialogClickEventArgs> handler)
            {
                dialog.Buttons.RemoveAll(b => b.Which == which);
                dialog.Buttons.Add(new DialogButton(which, text, handler));
                return this;
            }

            public AlertDialog Create() => dialog;
        }
    }

    public enum AlarmType
    {
        RtcWakeup = 0,
    }

    // Each alarm is a timer that sends its PendingIntent at the wall-clock time given (ms since the epoch).
    // An alarm set again for a matching PendingIntent replaces the earlier one; Cancel removes it.
    public class AlarmManager : Java.Lang.Object
    {
        internal static readonly AlarmManager Instance = new AlarmManager();

        readonly List<Alarm> alarms = new List<Alarm>();

        public static IReadOnlyList<Alarm> Pending
        {
            get
            {
                lock (Instance.alarms)
                {
                    return Instance.alarms.ToArray();
                }
            }
        }

        /// <summary>
        /// The alarm type is ignored, and Set and SetAndAllowWhileIdle fire at the exact time
        /// given. On Android both are inexact, and the system may delay them.
        /// </summary>
        public void Set(AlarmType type, long triggerAtMillis, PendingIntent operation) => Schedule(triggerAtMillis, operation);

        public void SetExact(AlarmType type, long triggerAtMillis, PendingIntent operation) => Schedule(triggerAtMillis, operation);

        public void SetAndAllowWhileIdle(AlarmType type, long triggerAtMillis, PendingIntent operation) => Schedule(triggerAtMillis, operation);

        public void Cancel(PendingIntent operation)
        {
            lock (alarms)
            {
                foreach (var alarm in alarms.Where(a => a.Operation.Matches(operation)).ToList())
                {
                    alarm.Timer.Dispose();
                    alarms.Remove(alarm);
                }
            }
        }

        void Schedule(long triggerAtMillis, PendingIntent operation)
        {
            var alarm = new Alarm(triggerAtMillis, operation);
            alarm.Timer = new Timer(_ => Fire(alarm));
            lock (alarms)
            {
                Cancel(operation);
                alarms.Add(alarm);
                Arm(alarm);
            }
        }

        static void Arm(Alarm alarm)
        {
            var delay = alarm.TriggerAtMillis - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            alarm.Timer.Change(Math.Clamp(delay, 0, 4294967294L), Timeout.Infinite);
        }

        void Fire(Alarm alarm)
        {
            lock (alarms)
            {
                if (!alarms.Contains(alarm))
                {
                    return;
                }
                if (alarm.TriggerAtMillis > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
                {
                    Arm(alarm);
                    return;
                }
                alarms.Remove(alarm);
                alarm.Timer.Dispose();
            }
            alarm.Operation.Send();
        }

        public class Alarm
        {
            internal Alarm(long triggerAtMillis, PendingIntent operation)
            {
                TriggerAtMillis = triggerAtMillis;
                Operation = operation;
            }

            public long TriggerAtMillis { get; }
            public PendingIntent Operation { get; }
            internal Timer Timer;
        }
    }

    [Flags]
    public enum PendingIntentFlags
    {
        Immutable = 0x4000000,
        UpdateCurrent = 0x8000000,
        CancelCurrent = 0x10000000,
        Mutable = 0x2000000,
    }

    public sealed class PendingIntent : Java.Lang.Object
    {
        readonly bool broadcast;

        PendingIntent(bool broadcast, int requestCode, Intent intent)
        {
            this.broadcast = broadcast;
            RequestCode = requestCode;
            Intent = intent;
        }

        public int RequestCode { get; }
        public Intent Intent { get; }

        /// <summary>
        /// The context is ignored and each call returns a new object. Flags other than the
        /// mutability ones have no effect here, whereas on Android UpdateCurrent replaces the
        /// extras of a matching PendingIntent and CancelCurrent cancels it first.
        /// </summary>
        public static PendingIntent GetBroadcast(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new PendingIntent(true, requestCode, Checked(intent, flags));

        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new PendingIntent(false, requestCode, Checked(intent, flags));

        // As Android 12 (S, API 31) and later: a PendingIntent must say whether it is mutable.
        static Intent Checked(Intent intent, PendingIntentFlags flags)
        {
            if ((int)Android.OS.Build.VERSION.SdkInt >= 31 && (flags & (PendingIntentFlags.Immutable | PendingIntentFlags.Mutable)) == 0)
            {
                throw new Java.Lang.IllegalArgumentException("Targeting S+ (version 31 and above) requires that one of FLAG_IMMUTABLE or FLAG_MUTABLE be specified when creating a PendingIntent.");
            }
            return intent;
        }

        // Like Android: same kind and request code, and an intent with the same action, data and component (extras ignored).
        internal bool Matches(PendingIntent other)
        {
            // The intent's MIME type and categories are not compared here, though Android's intent
            // matching compares both.
            return broadcast == other.broadcast && RequestCode == other.RequestCode && Intent.Action == other.Intent.Action
                && Intent.Data?.ToString() == other.Intent.Data?.ToString() && Intent.Component?.Type == other.Intent.Component?.Type;
        }

        // A broadcast creates the receiver named by the intent and calls its OnReceive on the main thread; an activity intent is started.
        public void Send()
        {
            var context = Application.Context;
            if (!broadcast)
            {
                context.StartActivity(Intent);
            }
            else if (Intent.Component != null)
            {
                Looper.Post(() => ((BroadcastReceiver)Activator.CreateInstance(Intent.Component.Type)).OnReceive(context, Intent));
            }
        }
    }

    [Flags]
    public enum NotificationDefaults
    {
        Sound = 1,
        Vibrate = 2,
    }

    public enum NotificationImportance
    {
        Max = 5,
    }

    public class Notification : Java.Lang.Object
    {
        public int Id { get; internal set; }
        public string ChannelId { get; internal set; }
        public string Title { get; internal set; }
        public string Text { get; internal set; }
        public PendingIntent ContentIntent { get; internal set; }
        public int Defaults { get; internal set; }
    }

    public class NotificationChannel : Java.Lang.Object
    {
        public NotificationChannel(string id, Java.Lang.ICharSequence name, NotificationImportance importance)
        {
            Id = id;
            Name = name?.ToString();
            Importance = importance;
        }

        public string Id { get; }
        public string Name { get; }
        public NotificationImportance Importance { get; }
        public string Description { get; set; }
    }

    public class NotificationManager : Java.Lang.Object
    {
        internal static readonly NotificationManager Instance = new NotificationManager();

        // Whether the user allows the app's notifications (the device stand-in or a test may switch it).
        public static bool Enabled { get; set; } = true;

        // Every notification posted, in order (a reused id replaces the earlier one in the tray, not in this list).
        public static List<Notification> Notifications { get; } = new List<Notification>();
        public static List<NotificationChannel> Channels { get; } = new List<NotificationChannel>();
        public static event EventHandler<Notification> Posted;

        public void Notify(int id, Notification notification)
        {
            if (!Enabled)
            {
                return;
            }
            notification.Id = id;
            lock (Notifications)
            {
                Notifications.Add(notification);
            }
            Posted?.Invoke(this, notification);
        }

        public void CreateNotificationChannel(NotificationChannel channel)
        {
            lock (Channels)
            {
                Channels.RemoveAll(c => c.Id == channel.Id);
                Channels.Add(channel);
            }
        }
    }

    public enum StartCommandResult
    {
        Sticky = 1,
    }

    [Flags]
    public enum StartCommandFlags
    {
        Redelivery = 1,
        Retry = 2,
    }

    public abstract class Service : Context
    {
        static readonly Dictionary<System.Type, Service> running = new Dictionary<System.Type, Service>();

        internal static Service Get(System.Type type)
        {
            lock (running)
            {
                if (!running.TryGetValue(type, out var service))
                {
                    running[type] = service = (Service)Activator.CreateInstance(type);
                }
                return service;
            }
        }

        public abstract IBinder OnBind(Intent intent);

        public virtual StartCommandResult OnStartCommand(Intent intent, [GeneratedEnum] StartCommandFlags flags, int startId) => StartCommandResult.Sticky;

        /// <summary>
        /// This only forgets the running instance; Android also calls the service's onDestroy.
        /// </summary>
        public void StopSelf()
        {
            lock (running)
            {
                running.Remove(GetType());
            }
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
    }
}
