using System.Collections.Concurrent;
using GalreBex;
using Stubs.Device;
using Xunit;

namespace Tests
{
    public class ProviderTests
    {
        /// <summary>
        /// Each provider as the page asks for it: a wrong password is refused and leaves the app signed out; the right one
        /// signs in the server's user, whose server-granted entitlement and custom data a later sync carries.
        /// </summary>
        [Theory]
        [InlineData("account.attemptFacebookSignIn")]
        [InlineData("account.attemptOktaSignIn")]
        [InlineData("account.attemptAzureAdSignIn")]
        [InlineData("account.attemptServiceAzureAdSignIn")]
        [InlineData("account.attemptSignIn?username=test@example.com&password={0}")]
        public async Task TheProvidersUserIsSignedInAndSynced(string instruction)
        {
            await TestApp.StartApp();
            var settings = (AppSettings.FacebookLoginUrl, AppSettings.OktaOrgUrl, AppSettings.AzureAdAuthority, AppSettings.USE_AUTH_MICRO);
            AppSettings.FacebookLoginUrl = "https://login.mimetra.example/v19.0";
            AppSettings.OktaOrgUrl = "https://login.mimetra.example";
            AppSettings.AzureAdAuthority = "https://login.mimetra.example/common";
            AppSettings.USE_AUTH_MICRO = true;
            WebBrowser.Username = "test@example.com";
            try
            {
                WebBrowser.Password = "wrong";
                Assert.DoesNotContain(", true, false);", await Send(string.Format(instruction, "wrong")));
                Assert.False(Authentication.Authenticated);

                WebBrowser.Password = "password1";
                Assert.EndsWith(", true, false);", await Send(string.Format(instruction, "password1")));
                Assert.Equal("test@example.com", Authentication.Subscriber.Username);
                Assert.EndsWith(", null, false);", await Send("account.sync"));
                Assert.EndsWith(", true, false);", await Send("account.entitlement.check?sku=sample.premium"));
                Assert.Contains("plan\\\":\\\"sample", await Send("account.getCustomData"));
            }
            finally
            {
                await Send("account.signOut");
                (AppSettings.FacebookLoginUrl, AppSettings.OktaOrgUrl, AppSettings.AzureAdAuthority, AppSettings.USE_AUTH_MICRO) = settings;
                WebBrowser.Username = WebBrowser.Password = null;
            }
            Assert.False(Authentication.Authenticated);
        }

        static async Task<string> Send(string instruction)
        {
            var scripts = new ConcurrentQueue<string>();
            await new MimetraAPI(scripts.Enqueue).HandleRequest(instruction, "r1");
            return Assert.Single(scripts);
        }
    }
}
