/*
 * Produces a self-contained sign-in page whose script talks to the app only through
 * Mimetra.request. It sends the typed username and password, then asks for an interface refresh on
 * success or for an error message on failure.
 */
using System.Net;
using GalreBex;

namespace LordeBex.ViewModels.CSHTML
{
    /// <summary>
    /// The built-in sign-in page: a username and password form sent as account.attemptSignIn.
    /// </summary>
    public class LoginView
    {
        /// <summary>
        /// Builds the whole page on each call, reading AppSettings.AppName at that moment.
        /// </summary>
        public string GenerateString()
        {
            // This is a $$ raw string: only {{...}} interpolates, so the single braces of the CSS
            // and script stay literal, and the app name is HTML-encoded. onsubmit returns false,
            // so the form never navigates. A falsy attemptSignIn result shows the
            // wrong-credentials text. A rejection's value is passed as code to getErrorMessage,
            // and if that also fails the raw value is shown.
            return $$"""
                <!DOCTYPE html>
                <html>
                <head>
                <meta charset="utf-8">
                <meta name="viewport" content="width=device-width, initial-scale=1">
                <title>Sign in</title>
                <style>
                body { font-family: sans-serif; margin: 0; padding: 24px; }
                input, button { display: block; width: 100%; box-sizing: border-box; margin: 8px 0; padding: 12px; font-size: 16px; }
                </style>
                </head>
                <body>
                <h1>{{WebUtility.HtmlEncode(AppSettings.AppName)}}</h1>
                <form id="signIn" onsubmit="signIn(); return false;">
                <input id="username" type="text" placeholder="Username" autocomplete="username">
                <input id="password" type="password" placeholder="Password" autocomplete="current-password">
                <button type="submit">Sign in</button>
                </form>
                <p id="message"></p>
                <script>
                function show(text) {
                    document.getElementById('message').textContent = text;
                }
                function signIn() {
                    show('Signing in...');
                    Mimetra.request('account.attemptSignIn', {
                        username: document.getElementById('username').value,
                        password: document.getElementById('password').value
                    }).then(function (signedIn) {
                        if (!signedIn) {
                            show('The username or password is not correct.');
                            return;
                        }
                        show('Signed in.');
                        return Mimetra.request('interface.refresh');
                    }).catch(function (error) {
                        Mimetra.request('getErrorMessage', { code: error }).then(show, function () { show(error); });
                    });
                }
                </script>
                </body>
                </html>
                """;
        }
    }
}
