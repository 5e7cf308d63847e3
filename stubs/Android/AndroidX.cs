// Stands in for AndroidX.Core (Xamarin.AndroidX.Core bindings): NotificationCompat.Builder, NotificationManagerCompat, FileProvider.
using Android.App;
using Android.Content;

namespace AndroidX.Core.App
{
    public class NotificationCompat : Java.Lang.Object
    {
        public class Builder : Java.Lang.Object
        {
            readonly string channelId;
            string title, text;
            PendingIntent contentIntent;
            int defaults;

            public Builder(Context context, string channelId)
            {
                this.channelId = channelId;
            }

            public Builder SetContentIntent(PendingIntent intent)
            {
                contentIntent = intent;
                return this;
            }

            public Builder SetContentTitle(string title)
            {
                this.title = title;
                return this;
            }

            public Builder SetContentText(string text)
            {
                this.text = text;
                return this;
            }

            public Builder SetDefaults(int defaults)
            {
                this.defaults = defaults;
                return this;
            }

            public Notification Build()
            {
                return new Notification { ChannelId = channelId, Title = title, Text = text, ContentIntent = contentIntent, Defaults = defaults };
            }
        }
    }

    public class NotificationManagerCompat : Java.Lang.Object
    {
        public static NotificationManagerCompat From(Context context) => new NotificationManagerCompat();

        public bool AreNotificationsEnabled() => NotificationManager.Enabled;
    }
}

namespace AndroidX.Core.Content
{
    public class FileProvider : Java.Lang.Object
    {
        // content://<authority>/<absolute path>, each segment escaped.
        public static Android.Net.Uri GetUriForFile(Context context, string authority, Java.IO.File file)
        {
            // Unlike AndroidX, which maps the file through the provider's configured paths and
            // throws IllegalArgumentException for a file outside them, this stub puts the file's
            // whole absolute path into the URI and ignores the context.
            return Android.Net.Uri.Parse("content://" + authority + string.Join("/", file.AbsolutePath.Split('/').Select(System.Uri.EscapeDataString)));
        }
    }
}
