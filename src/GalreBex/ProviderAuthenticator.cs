namespace GalreBex.Utilities.Authentication
{
    /// <summary>
    /// Sign-in through another identity provider: the account server turns the provider's access token into the app's
    /// credentials (ws/v2/authenticate with AuthenticationType set and the token in AuthToken). Renew and sign-out use the
    /// app's own token there.
    /// </summary>
    public abstract class ProviderAuthenticator : IAuthenticator
    {
        protected abstract Task<string> GetProviderToken(Credentials input, bool interactive);

        public virtual async Task<Credentials> SignIn(Credentials input, bool interactive)
        {
            return await Exchange(input, await GetProviderToken(input, interactive));
        }

        public virtual Task<Credentials> Register(Credentials input)
        {
            return SignIn(input, true);
        }

        public virtual Task<Credentials> Renew(Credentials current)
        {
            return Send(AppSettings.ENTITLEMENT_BASE_URL, AppSettings.AUTHENTICATION_ENDPOINT, current);
        }

        public virtual Task SignOut(Credentials current)
        {
            return new HttpRequest { UriString = Path.Combine(AppSettings.ENTITLEMENT_BASE_URL, AppSettings.SIGN_OUT_ENDPOINT), PostData = XMLUtil.SerializeObject(current) }.SendAsync();
        }

        public void Dispose()
        {
        }

        protected static Task<Credentials> Exchange(Credentials input, string providerToken)
        {
            return Send(AppSettings.ENTITLEMENT_BASE_URL, AppSettings.AUTHENTICATION_ENDPOINT, new Credentials { AuthenticationType = input.AuthenticationType, AuthToken = providerToken });
        }

        protected static async Task<Credentials> Send(string baseUrl, string endpoint, Credentials credentials)
        {
            var answer = await new HttpRequest { UriString = Path.Combine(baseUrl, endpoint), PostData = XMLUtil.SerializeObject(credentials) }.SendAsync();
            return XMLUtil.DeserializeObject<Credentials>(answer);
        }
    }
}
