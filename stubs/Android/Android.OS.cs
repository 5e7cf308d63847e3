// Stands in for Mono.Android's Android.OS, Android.Net, Android.Media, Android.Util, Android.Runtime and
// Xamarin.Android.Net: build version, messages, StatFs on the real file system, URIs, a media player with a clock,
// and the HTTP handler that sends the app's server hosts to the local stub server.
using System.Diagnostics;
using System.Net;
using Android.Content;

namespace Android.OS
{
    public sealed class Build
    {
        public static class VERSION
        {
            // Android 14.
            public static BuildVersionCodes SdkInt => (BuildVersionCodes)34;
        }
    }

    public enum BuildVersionCodes
    {
        Lollipop = 21,
        M = 23,
        O = 26,
    }

    public class Bundle : Java.Lang.Object
    {
    }

    public interface IBinder
    {
    }

    public interface IParcelable
    {
    }

    public sealed class Message : Java.Lang.Object
    {
        internal Action<Message> Target;

        public Java.Lang.Object Obj { get; set; }

        /// <summary>
        /// Calls Target at once on the caller's thread and does nothing when Target is null,
        /// whereas Android queues the message to its Handler's looper and runs it later.
        /// </summary>
        public void SendToTarget() => Target?.Invoke(this);
    }

    public class StatFs : Java.Lang.Object
    {
        readonly DriveInfo drive;

        public StatFs(string path)
        {
            // A path to an existing file is refused here, while Android's StatFs accepts any path
            // the file system can report on.
            if (!Directory.Exists(path))
            {
                throw new ArgumentException("Invalid path: " + path);
            }
            drive = new DriveInfo(path);
        }

        public long AvailableBytes => drive.AvailableFreeSpace;

        public long TotalBytes => drive.TotalSize;
    }

    // Posts work to the app's main thread (MAUI's dispatcher once the app has one), as Android's main looper does.
    internal static class Looper
    {
        public static void Post(Action action)
        {
            Microsoft.Maui.Dispatching.IDispatcher dispatcher = null;
            try
            {
                dispatcher = Microsoft.Maui.Controls.Application.Current?.Dispatcher;
            }
            catch (InvalidOperationException)
            {
            }
            if (dispatcher == null || !dispatcher.Dispatch(action))
            {
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        action();
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine(e);
                    }
                });
            }
        }
    }
}

namespace Android.Net
{
    using Android.OS;

    public class Uri : Java.Lang.Object, IParcelable
    {
        readonly string text;

        Uri(string text)
        {
            this.text = text;
        }

        public static Uri Parse(string uriString) => new Uri(uriString);

        public static Uri FromParts(string scheme, string ssp, string fragment) => new Uri(scheme + ":" + ssp + (fragment == null ? "" : "#" + fragment));

        public string LastPathSegment
        {
            get
            {
                var s = text.Split('?', '#')[0];
                var scheme = s.IndexOf("://", StringComparison.Ordinal);
                if (scheme >= 0)
                {
                    var slash = s.IndexOf('/', scheme + 3);
                    s = slash < 0 ? "" : s.Substring(slash);
                }
                else if (!s.StartsWith("/") && s.Contains(':'))
                {
                    return null;
                }
                var last = s.Split('/', StringSplitOptions.RemoveEmptyEntries).LastOrDefault();
                return last == null ? null : System.Uri.UnescapeDataString(last);
            }
        }

        public Builder BuildUpon() => new Builder(text);

        public override string ToString() => text;

        public sealed class Builder : Java.Lang.Object
        {
            string text;

            internal Builder(string text)
            {
                this.text = text;
            }

            public Builder AppendQueryParameter(string key, string value)
            {
                // A URI that already has a fragment gets the parameter appended after the '#',
                // whereas Android's builder keeps the query ahead of the fragment.
                text += (text.Contains('?') ? "&" : "?") + System.Uri.EscapeDataString(key) + "=" + System.Uri.EscapeDataString(value ?? "");
                return this;
            }

            public Uri Build() => new Uri(text);
        }
    }
}

namespace Android.Media
{
    // The position runs with the wall clock while playing. Duration comes from a WAV header, else 60 s.
    public class MediaPlayer : Java.Lang.Object
    {
        readonly Stopwatch clock = new Stopwatch();
        readonly object gate = new object();
        int offset;
        bool looping;
        Timer end;

        MediaPlayer(int duration)
        {
            Duration = duration;
        }

        public event EventHandler Completion;

        public int Duration { get; }
        public float LeftVolume { get; private set; } = 1;
        public float RightVolume { get; private set; } = 1;

        public bool IsPlaying
        {
            get
            {
                lock (gate)
                {
                    return clock.IsRunning;
                }
            }
        }

        public int CurrentPosition
        {
            get
            {
                lock (gate)
                {
                    return Position();
                }
            }
        }

        public bool Looping
        {
            get => looping;
            set
            {
                lock (gate)
                {
                    Restart(Position());
                    looping = value;
                    Arm();
                }
            }
        }

        public static MediaPlayer Create(Context context, Android.Net.Uri uri)
        {
            var path = uri.ToString();
            if (path.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            {
                path = new System.Uri(path).LocalPath;
            }
            return File.Exists(path) ? new MediaPlayer(WavDuration(path) ?? 60000) : null;
        }

        public void Start()
        {
            lock (gate)
            {
                if (clock.IsRunning)
                {
                    return;
                }
                offset = offset >= Duration ? 0 : offset;
                clock.Restart();
                Arm();
            }
        }

        public void Pause()
        {
            lock (gate)
            {
                offset = Position();
                clock.Reset();
                Arm();
            }
        }

        public void SeekTo(int msec)
        {
            lock (gate)
            {
                Restart(Math.Clamp(msec, 0, Duration));
                Arm();
            }
        }

        /// <summary>
        /// Only stops the clock and the end timer, so the player can be started again, whereas
        /// Android's MediaPlayer throws IllegalStateException on calls made after release.
        /// </summary>
        public void Release() => Dispose(true);

        public void SetVolume(float leftVolume, float rightVolume)
        {
            (LeftVolume, RightVolume) = (leftVolume, rightVolume);
        }

        int Position()
        {
            var p = offset + clock.ElapsedMilliseconds;
            return (int)(looping && Duration > 0 ? p % Duration : Math.Min(p, Duration));
        }

        void Restart(int position)
        {
            offset = position;
            if (clock.IsRunning)
            {
                clock.Restart();
            }
        }

        void Arm()
        {
            end?.Dispose();
            end = clock.IsRunning && !looping ? new Timer(_ => Complete(), null, Math.Max(0, Duration - offset), Timeout.Infinite) : null;
        }

        void Complete()
        {
            lock (gate)
            {
                if (!clock.IsRunning || looping)
                {
                    return;
                }
                if (Position() < Duration)
                {
                    Restart(Position());
                    Arm();
                    return;
                }
                offset = Duration;
                clock.Reset();
                Arm();
            }
            // Raised on a thread-pool thread from the Timer callback, outside the lock, whereas
            // Android delivers completion through the looper of the player's thread.
            Completion?.Invoke(this, EventArgs.Empty);
        }

        protected override void Dispose(bool disposing)
        {
            lock (gate)
            {
                clock.Reset();
                Arm();
            }
        }

        static int? WavDuration(string path)
        {
            using var reader = new BinaryReader(File.OpenRead(path));
            string Tag() => System.Text.Encoding.ASCII.GetString(reader.ReadBytes(4));
            if (reader.BaseStream.Length < 12 || Tag() != "RIFF" || reader.ReadInt32() < 4 || Tag() != "WAVE")
            {
                return null;
            }
            var byteRate = 0;
            while (reader.BaseStream.Length - reader.BaseStream.Position >= 8)
            {
                var id = Tag();
                var size = reader.ReadInt32();
                var next = reader.BaseStream.Position + size + (size & 1);
                if (id == "fmt ")
                {
                    reader.ReadInt32();
                    reader.ReadInt32();
                    byteRate = reader.ReadInt32();
                }
                else if (id == "data" && byteRate > 0)
                {
                    return (int)(size * 1000L / byteRate);
                }
                reader.BaseStream.Position = next;
            }
            return null;
        }
    }

    public class AudioManager : Java.Lang.Object
    {
    }

    // Imported (unused, `using static`) by RemoteNotificationServiceImplementation.cs.
    public class CamcorderProfile : Java.Lang.Object
    {
    }
}

namespace Android.Util
{
    public enum Base64Flags
    {
        Default = 0,
    }

    public static class Base64
    {
        // Android's DEFAULT: lines of 76 characters, each ended by '\n'.
        public static string EncodeToString(byte[] input, Base64Flags flags)
        {
            return string.Concat(Convert.ToBase64String(input).Chunk(76).Select(line => new string(line) + "\n"));
        }
    }
}

namespace Android.Runtime
{
    public enum JniHandleOwnership
    {
        DoNotTransfer = 0,
        TransferLocalRef = 1,
        TransferGlobalRef = 2,
    }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }

    public static class ResourceIdManager
    {
        // Resource ids are fixed at build time here; nothing to update.
        public static void UpdateIdValues()
        {
        }
    }
}

// Imported (unused) by CustomWebViewClient.cs.
namespace Android.Hardware.Camera2
{
    public class CameraManager : Java.Lang.Object
    {
    }
}

namespace Xamarin.Android.Net
{
    // Requests to the app's hosts (ending in ".mimetra.example") and to the sign-in providers' hosts (Facebook, an Okta org,
    // Azure AD) go to the server named by STUB_SERVER_URL (e.g. http://127.0.0.1:5080), with the original Host header, https
    // becoming http, and cookies kept under the original URL, as the phone's DNS would send them. Every other host goes out unchanged.
    public class AndroidClientHandler : HttpClientHandler
    {
        static readonly string[] ServerDomains = { ".mimetra.example", "www.facebook.com", ".okta.com", "login.microsoftonline.com" };

        HttpMessageInvoker stubServer;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            return Send(request, cancellationToken, 0);
        }

        async Task<HttpResponseMessage> Send(HttpRequestMessage request, CancellationToken cancellationToken, int redirects)
        {
            var server = Environment.GetEnvironmentVariable("STUB_SERVER_URL");
            var uri = request.RequestUri;
            if (string.IsNullOrEmpty(server) || !ServerDomains.Any(d => uri.Host.EndsWith(d, StringComparison.OrdinalIgnoreCase)))
            {
                return await base.SendAsync(request, cancellationToken);
            }

            stubServer ??= new HttpMessageInvoker(new SocketsHttpHandler { UseCookies = false, UseProxy = false, AllowAutoRedirect = false, AutomaticDecompression = AutomaticDecompression });
            if (UseCookies)
            {
                var cookies = CookieContainer.GetCookieHeader(uri);
                if (cookies.Length > 0)
                {
                    request.Headers.Add("Cookie", cookies);
                }
            }
            request.Headers.Host = uri.IsDefaultPort ? uri.Host : uri.Authority;
            request.RequestUri = new System.Uri(server.TrimEnd('/') + uri.PathAndQuery);
            HttpResponseMessage response;
            try
            {
                response = await stubServer.SendAsync(request, cancellationToken);
            }
            finally
            {
                request.RequestUri = uri;
            }

            if (UseCookies && response.Headers.TryGetValues("Set-Cookie", out var setCookies))
            {
                foreach (var setCookie in setCookies)
                {
                    try
                    {
                        CookieContainer.SetCookies(uri, setCookie);
                    }
                    catch (CookieException)
                    {
                    }
                }
            }

            var status = (int)response.StatusCode;
            if (AllowAutoRedirect && response.Headers.Location != null && status is 301 or 302 or 303 or 307 or 308 && redirects < MaxAutomaticRedirections)
            {
                var method = status == 303 || (status < 303 && request.Method == HttpMethod.Post) ? HttpMethod.Get : request.Method;
                var next = new HttpRequestMessage(method, new System.Uri(uri, response.Headers.Location)) { Content = method == request.Method ? request.Content : null };
                foreach (var header in request.Headers.Where(h => h.Key != "Host" && h.Key != "Cookie"))
                {
                    next.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
                response.Dispose();
                return await Send(next, cancellationToken, redirects + 1);
            }
            return response;
        }
    }
}
