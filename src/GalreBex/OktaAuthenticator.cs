/*
 * Signs in with Okta in the browser and returns the access token from the token endpoint. A PKCE
 * verifier made per call proves the token request comes from the same client.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Maui.Authentication;
using Newtonsoft.Json.Linq;

namespace GalreBex.Utilities.Authentication
{
    /// <summary>
    /// Okta: OpenID Connect authorization code flow with PKCE in the browser; the code is exchanged at the token endpoint.
    /// </summary>
    public class OktaAuthenticator : ProviderAuthenticator
    {
        protected override async Task<string> GetProviderToken(Credentials input, bool interactive)
        {
            var server = $"{AppSettings.OktaOrgUrl}/oauth2/{AppSettings.OktaAuthServerId}/v1/";
            var callback = AppSettings.OktaScheme + ":/callback";
            // 32 random bytes as hex give a 64-character verifier, within PKCE's 43 to 128. The
            // challenge is its SHA-256 hash as base64url, hence S256.
            var verifier = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            var challenge = Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
            // Shared by both requests, because the token endpoint needs the same client_id and
            // redirect_uri as the authorize step.
            var common = $"client_id={AppSettings.OktaClientID}&redirect_uri={Uri.EscapeDataString(callback)}";
            var result = await WebAuthenticator.AuthenticateAsync(new Uri($"{server}authorize?{common}&response_type=code&scope=openid%20profile"
                + $"&state={Guid.NewGuid():N}&code_challenge={challenge}&code_challenge_method=S256"), new Uri(callback));
            var answer = await new HttpRequest
            {
                UriString = server + "token",
                ContentType = "application/x-www-form-urlencoded",
                PostData = $"grant_type=authorization_code&{common}&code={Uri.EscapeDataString(result.Properties["code"])}&code_verifier={verifier}"
            }.SendAsync();
            // A reply without access_token yields null rather than throwing.
            return (string)JObject.Parse(answer)["access_token"];
        }
    }
}
