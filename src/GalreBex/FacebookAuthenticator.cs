using Microsoft.Maui.Authentication;

namespace GalreBex.Utilities.Authentication
{
    /// <summary>
    /// Facebook Login: the login dialog in the browser (implicit grant) hands back the user's access token.
    /// </summary>
    public class FacebookAuthenticator : ProviderAuthenticator
    {
        protected override async Task<string> GetProviderToken(Credentials input, bool interactive)
        {
            var callback = $"fb{AppSettings.FacebookAppID}://authorize";
            var result = await WebAuthenticator.AuthenticateAsync(new Uri($"{AppSettings.FacebookLoginUrl}/dialog/oauth?client_id={AppSettings.FacebookAppID}"
                + $"&response_type=token&redirect_uri={Uri.EscapeDataString(callback)}"), new Uri(callback));
            return result.AccessToken;
        }
    }
}
