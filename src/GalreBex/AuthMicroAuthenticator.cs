namespace GalreBex.Utilities.Authentication.AuthenticationProviders
{
    /// <summary>
    /// The app's own sign-in service at AUTH_BASE_URL: auth/login and auth/register take the credentials XML and answer it
    /// with the service's token in AuthToken, which the account server then turns into the app's credentials.
    /// </summary>
    public class AuthMicroAuthenticator : ProviderAuthenticator
    {
        protected override async Task<string> GetProviderToken(Credentials input, bool interactive)
        {
            return (await Send(AppSettings.AUTH_BASE_URL, "auth/login", input)).AuthToken;
        }

        public override async Task<Credentials> Register(Credentials input)
        {
            return await Exchange(input, (await Send(AppSettings.AUTH_BASE_URL, "auth/register", input)).AuthToken);
        }
    }
}
