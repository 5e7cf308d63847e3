// Stands in for Mono.Android's Android.Content (+ .PM, .Res), Android.Database and Android.Provider: contexts, intents,
// a content resolver holding the calendar provider's tables in memory, package info and the secure settings.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Database;
using Android.OS;

namespace Android.Content
{
    public class Context : Java.Lang.Object
    {
        public const string AlarmService = "alarm";
        public const string NotificationService = "notification";

        public static string AppPackageName { get; set; } = "com.mimetra.client";

        // Intents handed to StartActivity / StartService, in order.
        public static List<Intent> StartedActivities { get; } = new List<Intent>();
        public static List<Intent> StartedServices { get; } = new List<Intent>();
        public static event EventHandler<Intent> ActivityStarted;

        static int startId;

        public string PackageName => AppPackageName;

        public PackageManager PackageManager => new PackageManager();

        public ApplicationInfo ApplicationInfo => new ApplicationInfo();

        public ContentResolver ContentResolver => ContentResolver.Instance;

        public AssetManager Assets => new AssetManager();

        /// <summary>
        /// The folder sits under the Documents folder of the machine running the stub, not on
        /// external storage. It is created if absent, and a null type gives the base folder, as on
        /// Android.
        /// </summary>
        public Java.IO.File GetExternalFilesDir(string type)
        {
            var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.Create);
            var dir = Path.Combine(documents, "external-files", type ?? "");
            Directory.CreateDirectory(dir);
            return new Java.IO.File(dir);
        }

        /// <summary>
        /// Only the alarm and notification services are known. Any other name gives null here,
        /// including names of services that Android does provide.
        /// </summary>
        public Java.Lang.Object GetSystemService(string name)
        {
            switch (name)
            {
                case AlarmService:
                    return AlarmManager.Instance;
                case NotificationService:
                    return NotificationManager.Instance;
                default:
                    return null;
            }
        }

        /// <summary>
        /// The intent is only recorded and nothing is resolved, so an intent that no activity can
        /// handle does not throw ActivityNotFoundException as it does on Android.
        /// </summary>
        public void StartActivity(Intent intent)
        {
            lock (StartedActivities)
            {
                StartedActivities.Add(intent);
            }
            ActivityStarted?.Invoke(this, intent);
        }

        // A Service component is created (or reused while running) and its OnStartCommand posted to the main thread.
        public ComponentName StartService(Intent service)
        {
            lock (StartedServices)
            {
                StartedServices.Add(service);
            }
            var type = service.Component?.Type;
            if (type != null && typeof(Service).IsAssignableFrom(type))
            {
                var id = Interlocked.Increment(ref startId);
                Looper.Post(() => Service.Get(type).OnStartCommand(service, 0, id));
            }
            return service.Component;
        }
    }

    public class Intent : Java.Lang.Object, IParcelable
    {
        public const string ActionSend = "android.intent.action.SEND";
        public const string ExtraStream = "android.intent.extra.STREAM";

        readonly Dictionary<string, object> extras = new Dictionary<string, object>();

        public Intent()
        {
        }

        public Intent(string action)
        {
            Action = action;
        }

        public Intent(Context packageContext, System.Type type)
        {
            Component = new ComponentName(packageContext, type);
        }

        public string Action { get; private set; }
        public ComponentName Component { get; }
        public Android.Net.Uri Data { get; private set; }
        public string Type { get; private set; }
        public ActivityFlags Flags { get; private set; }

        public Intent SetAction(string action)
        {
            Action = action;
            return this;
        }

        public Intent SetData(Android.Net.Uri data)
        {
            Data = data;
            return this;
        }

        public Intent SetType(string type)
        {
            Type = type;
            return this;
        }

        public Intent AddFlags(ActivityFlags flags)
        {
            Flags |= flags;
            return this;
        }

        public Intent SetFlags(ActivityFlags flags)
        {
            Flags = flags;
            return this;
        }

        public Intent PutExtra(string name, int value) => Put(name, value);
        public Intent PutExtra(string name, string value) => Put(name, value);
        public Intent PutExtra(string name, IParcelable value) => Put(name, value);

        Intent Put(string name, object value)
        {
            extras[name] = value;
            return this;
        }

        public int GetIntExtra(string name, int defaultValue) => extras.TryGetValue(name, out var v) && v is int i ? i : defaultValue;
        public string GetStringExtra(string name) => extras.TryGetValue(name, out var v) ? v as string : null;
        public IParcelable GetParcelableExtra(string name) => extras.TryGetValue(name, out var v) ? v as IParcelable : null;

        public static Intent CreateChooser(Intent target, string title)
        {
            return new Intent("android.intent.action.CHOOSER").PutExtra("android.intent.extra.INTENT", target).PutExtra("android.intent.extra.TITLE", title);
        }
    }

    [Flags]
    public enum ActivityFlags
    {
        GrantReadUriPermission = 0x1,
        ClearTop = 0x4000000,
        NewTask = 0x10000000,
    }

    public class ComponentName : Java.Lang.Object
    {
        public ComponentName(Context context, System.Type type)
        {
            PackageName = context?.PackageName;
            Type = type;
        }

        public string PackageName { get; }
        public System.Type Type { get; }
        public string ClassName => Type.FullName;
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which)
        {
            Which = which;
        }

        public int Which { get; }
    }

    public class ContentValues : Java.Lang.Object
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();

        public void Put(string key, string value) => Values[key] = value;
        public void Put(string key, int value) => Values[key] = value;
        public void Put(string key, long value) => Values[key] = value;
    }

    // The calendar provider's tables ("calendars", "events", "reminders") in memory. A phone has a local calendar, row 1.
    // Selections: clauses joined by AND, each "column = value", "column = ?" or "column LIKE 'pattern'".
    public class ContentResolver : Java.Lang.Object
    {
        internal static readonly ContentResolver Instance = new ContentResolver();

        public static Dictionary<string, List<Dictionary<string, object>>> Tables { get; } = new Dictionary<string, List<Dictionary<string, object>>>
        {
            ["calendars"] = new List<Dictionary<string, object>>
            {
                new Dictionary<string, object>
                {
                    ["_id"] = 1L, ["name"] = "Phone", ["calendar_displayName"] = "Phone", ["account_name"] = "Phone",
                    ["account_type"] = "LOCAL", ["ownerAccount"] = "Phone", ["calendar_access_level"] = 700, ["visible"] = 1, ["deleted"] = 0,
                },
            },
            ["events"] = new List<Dictionary<string, object>>(),
            ["reminders"] = new List<Dictionary<string, object>>(),
        };

        /// <summary>
        /// This insert accepts any values and ignores the URI's query, such as
        /// caller_is_syncadapter. Android's calendar provider rejects an event that lacks required
        /// columns such as dtstart.
        /// </summary>
        public Android.Net.Uri Insert(Android.Net.Uri url, ContentValues values)
        {
            var table = Table(url, out var name);
            lock (Tables)
            {
                var row = new Dictionary<string, object>(values.Values);
                var id = table.Count == 0 ? 1 : table.Max(r => Convert.ToInt64(r["_id"])) + 1;
                row["_id"] = id;
                if (name != "reminders")
                {
                    row.TryAdd("deleted", 0);
                }
                table.Add(row);
                return Android.Net.Uri.Parse($"content://com.android.calendar/{name}/{id}");
            }
        }

        /// <summary>
        /// sortOrder is ignored, so rows come back in insertion order; Android's provider sorts by
        /// it.
        /// </summary>
        public ICursor Query(Android.Net.Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder)
        {
            var table = Table(uri, out _);
            lock (Tables)
            {
                var rows = table.Where(r => Matches(r, selection, selectionArgs)).ToList();
                return new Cursor(projection ?? table.SelectMany(r => r.Keys).Distinct().ToArray(), rows);
            }
        }

        public int Delete(Android.Net.Uri url, string where, string[] selectionArgs)
        {
            var table = Table(url, out _);
            lock (Tables)
            {
                return table.RemoveAll(r => Matches(r, where, selectionArgs));
            }
        }

        static List<Dictionary<string, object>> Table(Android.Net.Uri uri, out string name)
        {
            var text = uri.ToString();
            var m = Regex.Match(text, @"^content://com\.android\.calendar/(\w+)");
            name = m.Groups[1].Value;
            if (!m.Success || !Tables.TryGetValue(name, out var table))
            {
                throw new ArgumentException("Unknown URL " + text);
            }
            return table;
        }

        /// <summary>
        /// Only the selection forms listed above are understood, and anything else throws
        /// ArgumentException. Android accepts any SQL WHERE clause.
        /// </summary>
        static bool Matches(Dictionary<string, object> row, string selection, string[] args)
        {
            if (string.IsNullOrWhiteSpace(selection))
            {
                return true;
            }
            var next = 0;
            foreach (var clause in Regex.Split(selection.Trim(), @"\s+AND\s+", RegexOptions.IgnoreCase))
            {
                var m = Regex.Match(clause, @"^(\w+)\s*(=|LIKE)\s*(.+)$", RegexOptions.IgnoreCase);
                if (!m.Success)
                {
                    throw new ArgumentException("Unsupported selection: " + clause);
                }
                var expected = m.Groups[3].Value.Trim();
                expected = expected == "?" ? args[next++] : expected.Trim('\'');
                row.TryGetValue(m.Groups[1].Value, out var cell);
                var actual = Convert.ToString(cell, CultureInfo.InvariantCulture) ?? "";
                var ok = m.Groups[2].Value == "="
                    ? actual == expected
                    : Regex.IsMatch(actual, "^" + Regex.Escape(expected).Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.IgnoreCase);
                if (!ok)
                {
                    return false;
                }
            }
            return true;
        }

        class Cursor : Java.Lang.Object, ICursor
        {
            readonly string[] columns;
            readonly List<Dictionary<string, object>> rows;
            int position = -1;

            public Cursor(string[] columns, List<Dictionary<string, object>> rows)
            {
                this.columns = columns;
                this.rows = rows;
            }

            public bool MoveToFirst() => (position = 0) < rows.Count;
            public bool MoveToNext() => ++position < rows.Count;
            public int GetColumnIndex(string columnName) => Array.IndexOf(columns, columnName);
            public string GetString(int columnIndex) => Convert.ToString(Cell(columnIndex), CultureInfo.InvariantCulture);
            public long GetLong(int columnIndex) => Convert.ToInt64(Cell(columnIndex) ?? 0, CultureInfo.InvariantCulture);
            public int GetInt(int columnIndex) => Convert.ToInt32(Cell(columnIndex) ?? 0, CultureInfo.InvariantCulture);

            object Cell(int columnIndex)
            {
                rows[position].TryGetValue(columns[columnIndex], out var value);
                return value;
            }
        }
    }
}

namespace Android.Content.PM
{
    public class PackageManager : Java.Lang.Object
    {
        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            // Only the app's own package is known here; Android finds any installed package.
            if (packageName != Context.AppPackageName)
            {
                throw new NameNotFoundException(packageName);
            }
            // The stand-in app carries no signing certificate.
            return new PackageInfo { PackageName = packageName, Signatures = flags.HasFlag(PackageInfoFlags.Signatures) ? new Signature[0] : null };
        }

        public class NameNotFoundException : System.Exception
        {
            public NameNotFoundException(string name) : base(name)
            {
            }
        }
    }

    [Flags]
    public enum PackageInfoFlags
    {
        Signatures = 0x40,
    }

    public class PackageInfo : Java.Lang.Object
    {
        public string PackageName { get; set; }
        public Signature[] Signatures { get; set; }
    }

    public class Signature : Java.Lang.Object
    {
        readonly byte[] bytes;

        public Signature(byte[] signature)
        {
            bytes = signature;
        }

        public byte[] ToByteArray() => (byte[])bytes.Clone();
    }

    public class ApplicationInfo : Java.Lang.Object
    {
        // First application uid on Android.
        public int Uid => 10000;
    }

    public enum ScreenOrientation
    {
        Unspecified = -1,
        Landscape = 0,
        Portrait = 1,
        SensorLandscape = 6,
        SensorPortrait = 7,
        ReverseLandscape = 8,
        ReversePortrait = 9,
        UserLandscape = 11,
        UserPortrait = 12,
        FullUser = 13,
    }
}

namespace Android.Content.Res
{
    public class AssetManager : Java.Lang.Object
    {
    }
}

namespace Android.Database
{
    public interface ICursor : IDisposable
    {
        bool MoveToFirst();
        bool MoveToNext();
        int GetColumnIndex(string columnName);
        string GetString(int columnIndex);
        long GetLong(int columnIndex);
        int GetInt(int columnIndex);
    }
}

namespace Android.Provider
{
    public sealed class CalendarContract
    {
        public const string CallerIsSyncadapter = "caller_is_syncadapter";

        public sealed class Calendars
        {
            public static Android.Net.Uri ContentUri { get; } = Android.Net.Uri.Parse("content://com.android.calendar/calendars");

            public static class InterfaceConsts
            {
                public const string Id = "_id";
                public const string AccountName = "account_name";
                public const string AccountType = "account_type";
                public const string OwnerAccount = "ownerAccount";
                public const string Name = "name";
                public const string CalendarDisplayName = "calendar_displayName";
                public const string CalendarColor = "calendar_color";
                public const string AllowedReminders = "allowedReminders";
                public const string CalendarAccessLevel = "calendar_access_level";
                public const string Visible = "visible";
                public const string Deleted = "deleted";
            }
        }

        public sealed class Events
        {
            public static Android.Net.Uri ContentUri { get; } = Android.Net.Uri.Parse("content://com.android.calendar/events");

            public static class InterfaceConsts
            {
                public const string Id = "_id";
                public const string CalendarId = "calendar_id";
                public const string Title = "title";
                public const string Description = "description";
                public const string Dtstart = "dtstart";
                public const string Dtend = "dtend";
                public const string EventTimezone = "eventTimezone";
                public const string EventEndTimezone = "eventEndTimezone";
                public const string HasAlarm = "hasAlarm";
                public const string Deleted = "deleted";
            }
        }

        public sealed class Reminders
        {
            public static Android.Net.Uri ContentUri { get; } = Android.Net.Uri.Parse("content://com.android.calendar/reminders");

            public static class InterfaceConsts
            {
                public const string EventId = "event_id";
                public const string Minutes = "minutes";
                public const string Method = "method";
            }
        }
    }

    public enum RemindersMethod
    {
        Alert = 1,
    }

    public sealed class Settings
    {
        public sealed class Secure
        {
            public const string AndroidId = "android_id";

            // Stable per machine and package, as ANDROID_ID is per device and app.
            public static string GetString(ContentResolver resolver, string name)
            {
                // Any other setting name gives null in this stub; Android returns that setting's
                // value.
                if (name != AndroidId)
                {
                    return null;
                }
                var hash = SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName + "/" + Context.AppPackageName));
                return Convert.ToHexString(hash, 0, 8).ToLowerInvariant();
            }
        }
    }

    // Imported (unused, `using static`) by SignatureUtils.cs.
    public static class Telephony
    {
    }
}
