// Stand-in for the app's own server: the content server (CC: model, resources, pages) and the account
// server (ES: authenticate, register, signOut, updateDevice, accountSync, SaveAppEvents), on 127.0.0.1.
using System.Globalization;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;

namespace Stubs.Server;

public sealed record AppEvent(string App, string DeviceUuid, string AppId, string EventType, string Json);

public static class StubServer
{
    public const string DateFormat = "yyyy-MM-dd HH:mm:ss";
    static readonly ConditionalWeakTable<WebApplication, Backend> Backends = new();

    public static string Now => DateTime.UtcNow.ToString(DateFormat, CultureInfo.InvariantCulture);

    /// <summary>Starts on http://127.0.0.1:port (0 = any free port, see Port()); stop with StopAsync.
    /// Without stateDir, accounts and tokens live in a fresh temp folder.</summary>
    public static WebApplication Start(int port, string dataDir = null, string stateDir = null)
    {
        var backend = new Backend(Path.GetFullPath(dataDir ?? FindDataDir()),
            stateDir ?? Directory.CreateTempSubdirectory("stubs-server-").FullName);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        // The app's URLs may hold "//path"; routing needs "/path".
        app.Use((ctx, next) =>
        {
            var path = ctx.Request.Path.Value ?? "";
            if (path.StartsWith("//"))
            {
                ctx.Request.Path = "/" + path.TrimStart('/');
            }
            return next(ctx);
        });
        app.UseRouting();
        backend.Map(app);
        app.MapProviders();
        app.StartAsync().GetAwaiter().GetResult();
        Backends.AddOrUpdate(app, backend);
        return app;
    }

    public static int Port(this WebApplication server) => new Uri(server.Urls.First()).Port;

    public static IReadOnlyList<AppEvent> Events(this WebApplication server)
    {
        var events = Of(server).Events;
        lock (events)
        {
            return events.ToList();
        }
    }

    /// <summary>A copy of the user record (username, password, firstname, uuid, entitlement*, customData), or null.</summary>
    public static XElement User(this WebApplication server, string username, string app = "client") =>
        Of(server).AccountsFor(app).UserCopy(username);

    /// <summary>A copy of the stored account data of a user (by username or uuid): one element per list, or null.</summary>
    public static XElement Account(this WebApplication server, string usernameOrUuid, string app = "client") =>
        Of(server).AccountsFor(app).AccountCopy(usernameOrUuid);

    static Backend Of(WebApplication server) =>
        Backends.TryGetValue(server, out var backend) ? backend : throw new ArgumentException("Not started by StubServer.Start", nameof(server));

    static string FindDataDir()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            foreach (var candidate in new[] { Path.Combine(dir.FullName, "data"), Path.Combine(dir.FullName, "stubs", "Server", "data") })
            {
                if (Directory.Exists(Path.Combine(candidate, "client")))
                {
                    return candidate;
                }
            }
        }
        throw new DirectoryNotFoundException("stubs/Server/data not found above " + AppContext.BaseDirectory);
    }
}

sealed class Backend(string dataDir, string stateDir)
{
    static readonly DateTimeOffset ZipTime = new(2020, 1, 1, 0, 0, 0, TimeSpan.Zero);
    readonly Dictionary<string, byte[]> Zips = new();
    readonly Dictionary<string, Accounts> AccountsByApp = new();
    internal readonly List<AppEvent> Events = new();

    internal void Map(WebApplication app)
    {
        app.Map("/ws/Ping", () => Results.Ok());
        app.Map("/Ping", () => Results.Ok());
        app.Map("/v2/app/request/getApplicationUpdates", (HttpContext ctx) => Model(AppOf(ctx)));
        app.Map("/v2/app/request/getResource/{uuid}", (HttpContext ctx, string uuid) =>
            Zip(AppOf(ctx), uuid) is { } zip ? Results.Bytes(zip, "application/zip") : Results.NotFound());
        app.MapGet("/pages/{name}", (HttpContext ctx, string name) =>
        {
            var file = Path.Combine(dataDir, AppOf(ctx), "pages", Path.GetFileName(name));
            return File.Exists(file) ? Results.Text(File.ReadAllText(file), "text/html", Encoding.UTF8) : Results.NotFound();
        });
        MapAccount(app, "/ws/v2/authenticate", (a, x) => a.Authenticate(x));
        MapAccount(app, "/ws/v2/register", (a, x) => a.Register(x));
        MapAccount(app, "/ws/v2/signOut", (a, x) => a.SignOut(x));
        MapAccount(app, "/ws/v2/accountSync", (a, x) => a.Sync(x));
        app.Map("/ws/v2/updateDevice", () => Results.Ok());
        app.Map("/ws/SaveAppEvents", (Delegate)SaveEvents);
    }

    internal Accounts AccountsFor(string app)
    {
        lock (AccountsByApp)
        {
            if (!AccountsByApp.TryGetValue(app, out var accounts))
            {
                AccountsByApp[app] = accounts = new Accounts(Path.Combine(dataDir, app, "users.xml"), Path.Combine(stateDir, app + ".xml"));
            }
            return accounts;
        }
    }

    /// <summary>Host "client-cc.mimetra.example" → "client"; hosts without a data folder → "client".</summary>
    string AppOf(HttpContext ctx)
    {
        var label = ctx.Request.Host.Host.Split('.')[0].ToLowerInvariant();
        if (label.EndsWith("-cc"))
        {
            label = label[..^3];
        }
        return label.Length > 0 && Directory.Exists(Path.Combine(dataDir, label)) ? label : "client";
    }

    IResult Model(string app)
    {
        var root = XElement.Load(Path.Combine(dataDir, app, "model.xml"));
        root.Element("LastUpdateAttemptDateTime")?.Remove();
        root.AddFirst(new XElement("LastUpdateAttemptDateTime", StubServer.Now));
        foreach (var resource in root.Descendants("resource"))
        {
            if (Zip(app, (string)resource.Element("resourceUUID")) is { } zip)
            {
                resource.Element("bites")?.Remove();
                resource.Add(new XElement("bites", zip.Length));
            }
        }
        return Results.Text(root.ToString(), "application/xml", Encoding.UTF8);
    }

    /// <summary>The resource folder zipped with its files at the root, in a fixed order with fixed times.</summary>
    byte[] Zip(string app, string uuid)
    {
        var dir = Path.Combine(dataDir, app, "resources", uuid ?? "");
        if (string.IsNullOrEmpty(uuid) || uuid.Contains("..") || uuid.IndexOfAny(['/', '\\']) >= 0 || !Directory.Exists(dir))
        {
            return null;
        }
        lock (Zips)
        {
            if (Zips.TryGetValue(dir, out var cached))
            {
                return cached;
            }
            using var stream = new MemoryStream();
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                foreach (var file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
                {
                    var entry = zip.CreateEntry(Path.GetRelativePath(dir, file).Replace('\\', '/'), CompressionLevel.Optimal);
                    entry.LastWriteTime = ZipTime;
                    using var output = entry.Open();
                    using var input = File.OpenRead(file);
                    input.CopyTo(output);
                }
            }
            return Zips[dir] = stream.ToArray();
        }
    }

    void MapAccount(WebApplication app, string path, Func<Accounts, XElement, (int Status, XElement Body)> handler) =>
        app.Map(path, (Delegate)((HttpContext ctx) => Account(ctx, handler)));

    async Task<IResult> Account(HttpContext ctx, Func<Accounts, XElement, (int Status, XElement Body)> handler)
    {
        var request = await ReadXml(ctx.Request);
        if (request == null)
        {
            return Results.BadRequest();
        }
        var (status, body) = handler(AccountsFor(AppOf(ctx)), request);
        return body == null ? Results.StatusCode(status) : Results.Text(body.ToString(), "application/xml", Encoding.UTF8, status);
    }

    /// <summary>The body is UTF-8 text whose declaration may claim utf-16, so the declaration is dropped.</summary>
    static async Task<XElement> ReadXml(HttpRequest request)
    {
        var text = (await new StreamReader(request.Body, Encoding.UTF8).ReadToEndAsync()).Trim();
        if (text.StartsWith("<?xml"))
        {
            text = text[(text.IndexOf("?>") + 2)..];
        }
        try
        {
            return XElement.Parse(text);
        }
        catch (XmlException)
        {
            return null;
        }
    }

    async Task<IResult> SaveEvents(HttpContext ctx)
    {
        var body = await new StreamReader(ctx.Request.Body, Encoding.UTF8).ReadToEndAsync();
        try
        {
            using var json = JsonDocument.Parse(body);
            var items = json.RootElement.GetProperty("appEvents").GetProperty("events").EnumerateArray().Select(e => new AppEvent(AppOf(ctx),
                ctx.Request.Query["deviceUUID"], ctx.Request.Query["appId"],
                e.TryGetProperty("eventType", out var type) ? type.GetString() : null, e.GetRawText())).ToList();
            lock (Events)
            {
                Events.AddRange(items);
            }
            return Results.Ok();
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return Results.BadRequest();
        }
    }
}
