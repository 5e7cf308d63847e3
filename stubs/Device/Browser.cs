// Stand-in for the phone's browser that MAUI's WebAuthenticator opens for a sign-in: it loads the provider's login page
// over the phone's network, shows it on the screen as one prompt per field of its form (a Dialog: type the text, then OK;
// Close closes the browser), sends the form and hands back the redirect to the app's callback URL, which brings the user
// back to the app. A login page that does not send the user back ends as the user closing the browser (cancelled).
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.Maui.Authentication;
using Xamarin.Android.Net;

namespace Stubs.Device
{
    public sealed class WebBrowser : IWebAuthenticator
    {
        public Task<WebAuthenticatorResult> AuthenticateAsync(WebAuthenticatorOptions options) => AuthenticateAsync(options, CancellationToken.None);

        public async Task<WebAuthenticatorResult> AuthenticateAsync(WebAuthenticatorOptions options, CancellationToken cancellationToken)
        {
            Phone.Open(options.Url.ToString());
            try { return await SignIn(options, cancellationToken); }
            finally { Phone.Return(); } // the callback URL brings the user back to the app
        }

        static async Task<WebAuthenticatorResult> SignIn(WebAuthenticatorOptions options, CancellationToken cancellationToken)
        {
            using var client = new HttpClient(new AndroidClientHandler { AllowAutoRedirect = false });
            var page = await client.GetStringAsync(options.Url, cancellationToken);
            var form = Regex.Match(page, "<form[^>]*>(.*?)</form>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            var action = Attribute(form.Value, "action");
            var title = $"{options.Url.Host}: {WebUtility.HtmlDecode(Regex.Match(page, "<(h1|title)[^>]*>([^<]*)<", RegexOptions.IgnoreCase).Groups[2].Value)}";
            var fields = new Dictionary<string, string>();
            foreach (var input in Regex.Matches(form.Groups[1].Value, "<input[^>]*>", RegexOptions.IgnoreCase).Select(i => i.Value).Where(i => Attribute(i, "name") != null))
            {
                fields[Attribute(input, "name")] = Attribute(input, "type") == "hidden" ? Attribute(input, "value")
                    : await Ask(title, Attribute(input, "placeholder") ?? Attribute(input, "name"));
            }
            using var answer = await client.PostAsync(action == null ? options.Url : new Uri(options.Url, action), new FormUrlEncodedContent(fields), cancellationToken);
            var location = answer.Headers.Location;
            if (location == null || !location.IsAbsoluteUri || location.GetLeftPart(UriPartial.Path) != options.CallbackUrl.GetLeftPart(UriPartial.Path))
            {
                throw new TaskCanceledException();
            }
            return new WebAuthenticatorResult(location, options.ResponseDecoder);
        }

        /// <summary>The user types into the field and goes on, or closes the browser.</summary>
        static async Task<string> Ask(string title, string field)
        {
            Dialogs.Typed = null;
            if (await Dialogs.Show(title, field, "OK", "Close") != "OK")
            {
                throw new TaskCanceledException();
            }
            return Dialogs.Typed;
        }

        static string Attribute(string tag, string name)
        {
            var match = Regex.Match(tag, $"\\s{name}=\"([^\"]*)\"", RegexOptions.IgnoreCase);
            return match.Success ? WebUtility.HtmlDecode(match.Groups[1].Value) : null;
        }
    }
}
