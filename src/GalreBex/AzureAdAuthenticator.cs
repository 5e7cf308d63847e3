/*
 * Gets Azure AD tokens through MSAL and stores them in the app's Credentials. GetProviderToken
 * tries a silent token for the first cached account and falls back to the browser;
 * AcquireAuthorizationCodeAsync performs that browser round trip for MSAL. SignIn and Renew then
 * copy the last MSAL result into the credentials' service token. The MSAL client is static, so all
 * instances share one client until the configured authority changes, and all its HTTP traffic uses
 * HttpRequest.Client.
 */
using System.Net.Http;
using System.Threading;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Extensibility;
using Microsoft.Maui.Authentication;

namespace GalreBex.Utilities.Authentication
{
    /// <summary>
    /// Azure AD through MSAL: silently with the cached account unless asked to be interactive, else in the browser. The
    /// access token is also the app's service token. MSAL's HTTP goes through the app's client.
    /// </summary>
    public class AzureAdAuthenticator : ProviderAuthenticator, ICustomWebUi, IMsalHttpClientFactory
    {
        /// <summary>
        /// Shared by all instances. Client rebuilds it when the authority setting no longer equals
        /// MsalAuthority.
        /// </summary>
        private static IPublicClientApplication Msal;
        private static string MsalAuthority;
        private static readonly string[] Scopes = [AppSettings.AzureAdScope];
        /// <summary>
        /// The last MSAL result of this instance, which WithServiceToken reads. It is null when the
        /// last silent attempt found nothing.
        /// </summary>
        private AuthenticationResult Result;

        private IPublicClientApplication Client
        {
            get
            {
                // A changed authority rebuilds the client. The instance that triggers the build
                // becomes its HTTP client factory, which only ever supplies HttpRequest.Client.
                if (Msal == null || MsalAuthority != AppSettings.AzureAdAuthority)
                {
                    MsalAuthority = AppSettings.AzureAdAuthority;
                    Msal = PublicClientApplicationBuilder.Create(AppSettings.AzureAdClientID).WithAuthority(MsalAuthority).WithInstanceDiscovery(false)
                        .WithRedirectUri(AppSettings.UriScheme + "://auth").WithHttpClientFactory(this).Build();
                }
                return Msal;
            }
        }

        protected override async Task<string> GetProviderToken(Credentials input, bool interactive)
        {
            // When interactive is true the silent attempt is skipped. Otherwise a null silent
            // result (no account, or UI required) falls through to the browser.
            Result = (interactive ? null : await AcquireSilently()) ?? await Client.AcquireTokenInteractive(Scopes).WithCustomWebUi(this).ExecuteAsync();
            return Result.AccessToken;
        }

        public override async Task<Credentials> SignIn(Credentials input, bool interactive)
        {
            return WithServiceToken(await base.SignIn(input, interactive), null);
        }

        public override async Task<Credentials> Renew(Credentials current)
        {
            var credentials = await base.Renew(current);
            // Renewal only asks MSAL silently. When that yields null, WithServiceToken keeps
            // current's service token.
            Result = await AcquireSilently();
            return WithServiceToken(credentials, current);
        }

        public override async Task SignOut(Credentials current)
        {
            // Every cached account is removed, so the next silent attempt finds none and goes
            // interactive.
            foreach (var account in await Client.GetAccountsAsync())
                await Client.RemoveAsync(account);
            await base.SignOut(current);
        }

        public async Task<Uri> AcquireAuthorizationCodeAsync(Uri authorizationUri, Uri redirectUri, CancellationToken cancellationToken)
        {
            var result = await WebAuthenticator.AuthenticateAsync(authorizationUri, redirectUri, cancellationToken);
            return new Uri($"{redirectUri}?{string.Join("&", result.Properties.Select(p => $"{p.Key}={Uri.EscapeDataString(p.Value)}"))}");
        }

        public HttpClient GetHttpClient()
        {
            return HttpRequest.Client;
        }

        private async Task<AuthenticationResult> AcquireSilently()
        {
            var account = (await Client.GetAccountsAsync()).FirstOrDefault();
            try
            {
                return account == null ? null : await Client.AcquireTokenSilent(Scopes, account).ExecuteAsync();
            }
            catch (MsalUiRequiredException)
            {
                return null;
            }
        }

        /// <summary>
        /// Without a fresh MSAL result the service token of the current credentials is kept.
        /// </summary>
        private Credentials WithServiceToken(Credentials credentials, Credentials current)
        {
            if (Result != null)
            {
                credentials.ServiceAuthToken = Result.AccessToken;
                credentials.ServiceAuthTokenExpiryDate = DateUtil.ToSqlDateString(Result.ExpiresOn.UtcDateTime);
            }
            else if (current != null)
            {
                credentials.ServiceAuthToken = current.ServiceAuthToken;
                credentials.ServiceAuthTokenExpiryDate = current.ServiceAuthTokenExpiryDate;
            }
            return credentials;
        }
    }
}
