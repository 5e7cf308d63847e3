/*
 * Each test sends the page's text instructions to a fresh MimetraAPI and checks the one script
 * that comes back. The test answers the app's dialogs itself and checks sign-in for each provider.
 * It changes two pieces of global state, AppSettings.USE_AUTH_MICRO and a Dialogs.Opened handler,
 * and restores both in finally.
 */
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
            // The setting is saved first so that finally can put it back and later tests don't run
            // with it forced on.
            var authMicro = AppSettings.USE_AUTH_MICRO;
            AppSettings.USE_AUTH_MICRO = true;
            var password = "wrong";
            // The handler reads password through the closure, so changing it at 34 changes what
            // later dialogs type. Any prompt other than "Password" gets the username, and every
            // dialog is confirmed with "OK".
            Action<Dialogs.Dialog> typing = dialog => { Dialogs.Typed = dialog.Message == "Password" ? password : "test@example.com"; Dialogs.Answer("OK"); };
            Dialogs.Opened += typing;
            try
            {
                // Instructions without {0} ignore the argument, so for those providers the
                // dialog's typed password alone decides the outcome.
                Assert.DoesNotContain(", true, false);", await Send(string.Format(instruction, "wrong")));
                Assert.False(Authentication.Authenticated);

                password = "password1";
                Assert.EndsWith(", true, false);", await Send(string.Format(instruction, "password1")));
                Assert.Equal("test@example.com", Authentication.Subscriber.Username);
                Assert.EndsWith(", null, false);", await Send("account.sync"));
                Assert.EndsWith(", true, false);", await Send("account.entitlement.check?sku=sample.premium"));
                Assert.Contains("plan\\\":\\\"sample", await Send("account.getCustomData"));
            }
            finally
            {
                // Signing out runs even after a failed assertion, so no later test starts signed
                // in.
                await Send("account.signOut");
                AppSettings.USE_AUTH_MICRO = authMicro;
                Dialogs.Opened -= typing;
            }
            Assert.False(Authentication.Authenticated);
        }

        static async Task<string> Send(string instruction)
        {
            var scripts = new ConcurrentQueue<string>();
            // The queue's Enqueue is the callback that receives emitted scripts. Assert.Single
            // then fails if the request produced none or several.
            await new MimetraAPI(scripts.Enqueue).HandleRequest(instruction, "r1");
            return Assert.Single(scripts);
        }
    }
}
