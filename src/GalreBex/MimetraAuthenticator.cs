namespace GalreBex.Utilities.Authentication
{
    /// <summary>
    /// A sign-in provider. Each call answers the provider's view of the credentials; rejected credentials throw a
    /// CommunicationErrorException with ErrorCode Unauthorized.
    /// </summary>
    public interface IAuthenticator : IDisposable
    {
        Task<Credentials> SignIn(Credentials input, bool interactive);
        Task<Credentials> Register(Credentials input);
        Task<Credentials> Renew(Credentials current);
        Task SignOut(Credentials current);
    }

    /// <summary>
    /// The app's own accounts on the account server: the credentials XML is posted and the server's credentials come
    /// back (a 401 for a wrong password or an unknown token).
    /// </summary>
    public class MimetraAuthenticator : IAuthenticator
    {
        public Task<Credentials> SignIn(Credentials input, bool interactive) => Send(AppSettings.AUTHENTICATION_ENDPOINT, input);

        public Task<Credentials> Register(Credentials input) => Send(AppSettings.REGISTER_ENDPOINT, input);

        /// <summary>
        /// Renewal signs in again with the stored token.
        /// </summary>
        public Task<Credentials> Renew(Credentials current) => Send(AppSettings.AUTHENTICATION_ENDPOINT, current);

        public Task SignOut(Credentials current) => Post(AppSettings.SIGN_OUT_ENDPOINT, current);

        public void Dispose() { }

        private static async Task<Credentials> Send(string endpoint, Credentials credentials) =>
            XMLUtil.DeserializeObject<Credentials>(await Post(endpoint, credentials));

        private static Task<string> Post(string endpoint, Credentials credentials) => new HttpRequest
        {
            UriString = Path.Combine(AppSettings.ENTITLEMENT_BASE_URL, endpoint),
            PostData = XMLUtil.SerializeObject(credentials)
        }.SendAsync();
    }
}
