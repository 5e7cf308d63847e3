// Stand-in for the identity providers' own sign-in services: Facebook's login dialog, the Okta and Azure AD
// authorization servers, and the AuthMicro login service. Their users are the account server's users (users.xml of the
// "client" app) plus those registered at AuthMicro. The account server resolves a provider's token with UserOf().
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;

namespace Stubs.Server;

public static class Providers
{
    sealed record Grant(string Provider, string Username, string Firstname, string ClientId = null, string Challenge = null);

    /// <summary>
    /// Issued access and refresh tokens are never removed, so they never expire, although the
    /// replies claim expires_in 3600; tokens from the real providers expire. Only codes are
    /// removed, when they are redeemed.
    /// </summary>
    static readonly ConcurrentDictionary<string, Grant> Tokens = new(), Codes = new(), Refresh = new();

    /// <summary>The user an access token of this provider (an AuthenticationProvider name) was issued for, or null.</summary>
    public static (string Username, string Firstname)? UserOf(string provider, string token) =>
        token != null && Tokens.TryGetValue(token, out var grant) && grant.Provider == provider ? (grant.Username, grant.Firstname) : null;

    public static void MapProviders(this WebApplication app)
    {
        var registered = new ConcurrentDictionary<string, XElement>(StringComparer.OrdinalIgnoreCase);
        XElement Find(string username) => username == null ? null : registered.GetValueOrDefault(username.Trim()) ?? app.User(username);
        XElement Check(string username, string password) =>
            Find(username) is { } user && !string.IsNullOrEmpty(password) && (string)user.Element("password") == password ? user : null;

        // Facebook's login dialog (implicit grant), Okta's and Azure AD's authorize endpoints (code grant with PKCE)
        foreach (var (path, provider) in new[] { ("/{version}/dialog/oauth", "Facebook"), ("/oauth2/{server}/v1/authorize", "Okta"),
            ("/{tenant}/oauth2/v2.0/authorize", "AzureAD") })
        {
            app.MapGet(path, () => Results.Content(Form(provider, null), "text/html"));
            app.MapPost(path, async (HttpContext ctx) =>
            {
                var form = await ctx.Request.ReadFormAsync();
                var q = ctx.Request.Query;
                if (Check(form["username"], form["password"]) is not { } user)
                {
                    return Results.Content(Form(provider, "Wrong username or password."), "text/html", null, 401);
                }
                // Unlike Facebook, Okta and Azure AD, this stub registers no clients: any
                // client_id and redirect_uri are accepted, and the browser is sent to whatever
                // redirect_uri the query names.
                var grant = new Grant(provider, (string)user.Element("username"), (string)user.Element("firstname"), q["client_id"], q["code_challenge"]);
                var state = "state=" + Uri.EscapeDataString(q["state"].ToString());
                return q["response_type"] == "token"
                    ? Results.Redirect($"{q["redirect_uri"]}#access_token={Issue(Tokens, grant)}&token_type=bearer&expires_in=3600&{state}")
                    : Results.Redirect($"{q["redirect_uri"]}?code={Issue(Codes, grant)}&{state}");
            });
        }

        // Okta's and Azure AD's token endpoints: authorization code (+ PKCE verifier) or refresh token → access, id and refresh token
        foreach (var (path, provider) in new[] { ("/oauth2/{server}/v1/token", "Okta"), ("/{tenant}/oauth2/v2.0/token", "AzureAD") })
        {
            app.MapPost(path, async (HttpContext ctx) =>
            {
                var form = await ctx.Request.ReadFormAsync();
                Grant grant = null;
                // Unlike the real token endpoints, this stub never checks the posted client_id or
                // redirect_uri against the grant. A code carrying a challenge must come with a
                // verifier whose SHA-256 in base64url equals that challenge. A code without one is
                // accepted with any verifier.
                var valid = form["grant_type"] == "refresh_token" ? Refresh.TryGetValue(form["refresh_token"].ToString(), out grant)
                    : form["grant_type"] == "authorization_code" && Codes.TryRemove(form["code"].ToString(), out grant)
                        && (grant.Challenge == null || grant.Challenge == Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"].ToString()))));
                if (!valid || grant.Provider != provider)
                {
                    return Results.Json(new { error = "invalid_grant" }, statusCode: 400);
                }
                var id = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(grant.Username.ToLowerInvariant()))).ToString();
                var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                var claims = new { iss = $"{ctx.Request.Scheme}://{ctx.Request.Host}", sub = id, oid = id, tid = "stub", aud = grant.ClientId, iat = now, exp = now + 3600,
                    name = grant.Firstname, preferred_username = grant.Username, email = grant.Username };
                return Results.Json(new Dictionary<string, object>
                {
                    ["access_token"] = Issue(Tokens, grant), ["refresh_token"] = Issue(Refresh, grant), ["token_type"] = "Bearer", ["expires_in"] = 3600,
                    ["scope"] = form["scope"].ToString(),
                    ["id_token"] = $"{Base64Url.EncodeToString("{\"alg\":\"none\",\"typ\":\"JWT\"}"u8)}.{Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(claims))}.",
                    ["client_info"] = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new { uid = id, utid = "stub" })),
                });
            });
        }

        // AuthMicro: credentials XML (Username, Password[, Firstname]) → credentials XML carrying an AuthMicro token
        app.MapPost("/auth/login", async (HttpContext ctx) =>
        {
            var creds = await ReadXml(ctx.Request);
            return Check((string)creds?.Element("Username"), (string)creds?.Element("Password")) is { } user ? AuthMicro(user) : Results.StatusCode(401);
        });
        app.MapPost("/auth/register", async (HttpContext ctx) =>
        {
            var creds = await ReadXml(ctx.Request);
            var username = ((string)creds?.Element("Username"))?.Trim();
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty((string)creds.Element("Password")))
            {
                return Results.StatusCode(400);
            }
            var user = new XElement("user", new XElement("username", username), creds.Element("Password") is { } p ? new XElement("password", p.Value) : null,
                new XElement("firstname", (string)creds.Element("Firstname") ?? ""));
            return Find(username) == null && registered.TryAdd(username, user) ? AuthMicro(user) : Results.StatusCode(409);
        });
    }

    static IResult AuthMicro(XElement user) => Results.Text(new XElement("credentials", new XElement("AuthenticationType", "AuthMicro"),
        new XElement("Username", (string)user.Element("username")), new XElement("AuthToken",
        Issue(Tokens, new Grant("AuthMicro", (string)user.Element("username"), (string)user.Element("firstname"))))).ToString(), "application/xml", Encoding.UTF8);

    static string Issue(ConcurrentDictionary<string, Grant> store, Grant grant)
    {
        var value = Guid.NewGuid().ToString("N");
        store[value] = grant;
        return value;
    }

    static string Form(string provider, string error) =>
        $"<html><body><h1>Sign in with {provider}</h1><p>{WebUtility.HtmlEncode(error)}</p><form method=\"post\">"
        + "<input name=\"username\" placeholder=\"Username\"><input name=\"password\" type=\"password\" placeholder=\"Password\">"
        + "<button type=\"submit\">Sign in</button></form></body></html>";

    /// <summary>The body is UTF-8 text whose declaration may claim utf-16, so the declaration is dropped.</summary>
    static async Task<XElement> ReadXml(HttpRequest request)
    {
        var text = (await new StreamReader(request.Body, Encoding.UTF8).ReadToEndAsync()).Trim();
        try
        {
            return XElement.Parse(text.StartsWith("<?xml") ? text[(text.IndexOf("?>") + 2)..] : text);
        }
        catch (System.Xml.XmlException)
        {
            return null;
        }
    }
}
