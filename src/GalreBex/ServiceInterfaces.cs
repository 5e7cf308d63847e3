// The platform services the core resolves through DependencyService (implemented in PriviNix), and the analytics engines.
using System.Net;

namespace GalreBex.Utilities.Communication
{
    public interface ICookieStore
    {
        CookieContainer GetCookieContainer();
        Task LoadCookiesForUri(Uri uri);
        Task PersistCookies(Uri uri = null);
    }

    public static class CookieExtensions
    {
        /// <summary>
        /// The cookie as a Set-Cookie header value, as a web view's cookie store takes it.
        /// </summary>
        public static string ToHeaderString(this Cookie cookie)
        {
            return $"{cookie.Name}={cookie.Value}; Domain={cookie.Domain}; Path={cookie.Path}"
                + (cookie.Expires == DateTime.MinValue ? "" : $"; Expires={cookie.Expires.ToUniversalTime():R}")
                + (cookie.Secure ? "; Secure" : "") + (cookie.HttpOnly ? "; HttpOnly" : "");
        }
    }
}

namespace GalreBex
{
    public interface IUuidService
    {
        string DeviceID { get; }
    }

    public interface IStorageService
    {
        long GetFreeSpace();
        long GetTotalSpace();
    }

    public interface IBackgroundTaskService
    {
        void Run(Action action);
        void Run(Func<Task> action);
    }

    public interface IAnalyticsEngine
    {
        Task TrackEvent(EventCategory type, object obj);
        Task TrackCustomEvent(string eventName, Dictionary<string, object> parameters);
    }

    public interface IFirebaseAnalyticsService : IAnalyticsEngine
    {
    }
}
