/*
 * Bridges a process-wide .NET CookieContainer and the Android WebView CookieManager.
 * LoadCookiesForUri copies the WebView's cookies for a URI into the container. PersistCookies
 * writes the container's cookies back, either for one URI or for all of them. Every instance
 * shares the one static container, which the first constructor creates.
 */
using System.Net;
using Android.Webkit;
using GalreBex.Utilities.Communication;
using System;
using System.Threading.Tasks;

namespace PriviNix.Utilities
{
    public class CookieStore : ICookieStore
    {
        static CookieContainer Container;

        public CookieStore()
        {
            if (Container == null) Container = new CookieContainer();
        }

        public CookieContainer GetCookieContainer()
        {
            return Container;
        }

        public Task LoadCookiesForUri(Uri uri)
        {
            Console.WriteLine($"LoadCookiesForUri: {uri}");
            // GetCookie returns name=value pairs joined by semicolons, without domain, path or
            // expiry. Each cookie is therefore added with the URI host as its domain and an empty
            // path argument.
            var cookies = CookieManager.Instance.GetCookie(uri.ToString());

            if (cookies != null)
            {
                var cookieString = cookies.Split(";");

                for (int i = 0; i < cookieString.Length; i ++)
                {
                    try
                    {
                        // Splits on the first '=' only, so a value containing '=' stays whole, and
                        // a pair without '=' gets an empty value. Example: " token=a=b" gives the
                        // name token and the value a=b. Cookies the container rejects are logged
                        // and skipped.
                        var components = cookieString[i].Split("=", 2);
                        var id = components[0].Trim();
                        var content = "";

                        if (components.Length > 1) content = components[1].Trim();

                        Container.Add(new Cookie(id, content, "", uri.Host));
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                    }
                }

                Console.WriteLine($"LoadCookiesForUri After Set: {uri}");
            }

            return Task.CompletedTask;
        }

        private Uri GetUriDomain(Uri uri) => new UriBuilder(uri.Scheme, uri.Host).Uri;

        public Task PersistCookies(Uri uri = null)
        {
            var cookieManager = CookieManager.Instance;

            // Without a uri every cookie is persisted, each under its own domain.
            foreach (Cookie cookie in uri == null ? Container.GetAllCookies() : Container.GetCookies(uri))
            {
                var header = cookie.ToHeaderString();
                // When there is no uri, the URL is built as https, then the cookie domain with any
                // leading dots removed, then the cookie path. The cookie is written as its header
                // string.
                cookieManager.SetCookie(uri?.ToString() ?? $"https://{cookie.Domain.TrimStart('.')}{cookie.Path}", header);
            }

            return Task.CompletedTask;
        }
    }
}
