// Stand-in for the app's account server (ES): users from data/<app>/users.xml plus registered ones,
// tokens, and per-user account lists; runtime state is kept in one XML file per app outside the repo.
using System.Xml.Linq;

namespace Stubs.Server;

sealed class Accounts
{
    static readonly (string List, string Item, string Id)[] Lists =
    [
        ("entitlementList", "entitlement", "entitlementID"),
        ("favouriteList", "favourite", "favouriteID"),
        ("policyAcceptanceList", "policyAcceptance", "policyAcceptanceID"),
        ("annotationList", "annotation", "annotationID"),
        ("alarmNotificationList", "alarmNotification", "Id"),
    ];

    readonly XElement Seed;
    readonly XElement State;
    readonly string StatePath;

    public Accounts(string usersFile, string statePath)
    {
        StatePath = statePath;
        Seed = File.Exists(usersFile) ? XElement.Load(usersFile) : new XElement("users");
        State = File.Exists(statePath) ? XElement.Load(statePath) : new XElement("state", new XAttribute("nextID", 1000));
    }

    public (int, XElement) Authenticate(XElement creds)
    {
        lock (State)
        {
            var user = UserByToken(Value(creds, "AuthToken"));
            if (user == null && FindUser(Value(creds, "Username")) is { } named
                && !string.IsNullOrEmpty(Value(creds, "Password")) && Value(named, "password") == Value(creds, "Password"))
            {
                user = named;
            }
            // A provider's token names the provider's user: the first federated sign-in creates the account.
            if (user == null && Value(creds, "AuthenticationType") is { } type && type != "Mimetra"
                && Providers.UserOf(type, Value(creds, "AuthToken")) is { } federated)
            {
                user = FindUser(federated.Username);
                if (user == null)
                    State.Add(user = new XElement("user", new XElement("username", federated.Username),
                        new XElement("firstname", federated.Firstname ?? ""), new XElement("uuid", Guid.NewGuid().ToString())));
            }
            return user == null ? (401, null) : (200, Issue(user, creds));
        }
    }

    public (int, XElement) Register(XElement creds)
    {
        lock (State)
        {
            var username = Value(creds, "Username")?.Trim();
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(Value(creds, "Password")))
            {
                return (400, null);
            }
            if (FindUser(username) != null)
            {
                return (409, null);
            }
            var user = new XElement("user", new XElement("username", username), new XElement("password", Value(creds, "Password")),
                new XElement("firstname", Value(creds, "Firstname") ?? ""), new XElement("uuid", Guid.NewGuid().ToString()));
            State.Add(user);
            return (200, Issue(user, creds));
        }
    }

    public (int, XElement) SignOut(XElement creds)
    {
        lock (State)
        {
            var token = Token(Value(creds, "AuthToken"));
            if (token == null)
            {
                return (401, null);
            }
            token.Remove();
            Save();
            return (200, null);
        }
    }

    /// <summary>Stores the client's changes per list and answers every item changed since its lastSyncDateTime.</summary>
    public (int, XElement) Sync(XElement data)
    {
        lock (State)
        {
            var creds = data.Element("credentials");
            var user = UserByToken(Value(creds, "AuthToken"));
            if (user == null)
            {
                return (401, null);
            }
            var uuid = Value(user, "uuid").ToLowerInvariant();
            var account = AccountOf(user);
            var now = StubServer.Now;
            var answer = new XElement("accountData", Credentials(user, Value(creds, "AuthToken"), Value(creds, "AuthenticationType")));
            foreach (var (listName, itemName, idName) in Lists)
            {
                var request = data.Element(listName);
                var stored = account.Element(listName);
                var deletes = new List<long>();
                foreach (var item in request?.Elements(itemName) ?? [])
                {
                    var id = (long?)item.Element(idName) ?? 0;
                    if ((bool?)item.Element("deleted") == true)
                    {
                        Remove(stored, itemName, idName, id);
                        deletes.Add(id);
                        continue;
                    }
                    if (id <= 0)
                    {
                        deletes.Add(id);
                        id = NextID();
                    }
                    Remove(stored, itemName, idName, id);
                    var copy = new XElement(item);
                    Set(copy, idName, id);
                    Set(copy, "username", uuid);
                    Set(copy, "dateTimeModified", now);
                    if (copy.Element("dateTimeCreated") == null)
                    {
                        copy.Add(new XElement("dateTimeCreated", now));
                    }
                    stored.Add(copy);
                }
                foreach (var id in request?.Elements(itemName + "IDToDelete").Select(e => (long)e) ?? [])
                {
                    Remove(stored, itemName, idName, id);
                    deletes.Add(id);
                }
                var since = Value(request, "lastSyncDateTime");
                answer.Add(new XElement(listName, new XElement("username", uuid), new XElement("lastSyncDateTime", now),
                    stored.Elements(itemName).Where(i => string.IsNullOrEmpty(since) || string.CompareOrdinal(Value(i, "dateTimeModified"), since) >= 0),
                    deletes.Where(d => d != 0).Distinct().Select(d => new XElement(itemName + "IDToDelete", d))));
            }
            if (!string.IsNullOrEmpty(Value(data, "customData")))
            {
                Set(account, "customData", Value(data, "customData"));
            }
            if ((Value(account, "customData") ?? Value(user, "customData")) is { } custom)
            {
                answer.Add(new XElement("customData", custom));
            }
            Save();
            return (200, answer);
        }
    }

    public XElement UserCopy(string username)
    {
        lock (State)
        {
            return FindUser(username) is { } user ? new XElement(user) : null;
        }
    }

    public XElement AccountCopy(string usernameOrUuid)
    {
        lock (State)
        {
            var user = FindUser(usernameOrUuid) ?? Users().FirstOrDefault(u => string.Equals(Value(u, "uuid"), usernameOrUuid, StringComparison.OrdinalIgnoreCase));
            return user == null ? null : new XElement(AccountOf(user));
        }
    }

    IEnumerable<XElement> Users() => Seed.Elements("user").Concat(State.Elements("user"));

    XElement FindUser(string username) =>
        Users().FirstOrDefault(u => string.Equals(Value(u, "username"), username?.Trim(), StringComparison.OrdinalIgnoreCase));

    XElement Token(string value) =>
        string.IsNullOrEmpty(value) ? null : State.Elements("token").FirstOrDefault(t => (string)t.Attribute("value") == value);

    XElement UserByToken(string value) => Token(value) is { } token ? FindUser((string)token.Attribute("username")) : null;

    XElement Issue(XElement user, XElement creds)
    {
        var token = Guid.NewGuid().ToString("N");
        State.Add(new XElement("token", new XAttribute("value", token), new XAttribute("username", Value(user, "username"))));
        Save();
        return Credentials(user, token, Value(creds, "AuthenticationType"));
    }

    static XElement Credentials(XElement user, string token, string type) => new("credentials",
        new XElement("AuthenticationType", string.IsNullOrEmpty(type) ? "Mimetra" : type),
        new XElement("Username", Value(user, "username")),
        new XElement("Firstname", Value(user, "firstname") ?? ""),
        new XElement("Uuid", Value(user, "uuid").ToLowerInvariant()),
        new XElement("AuthToken", token));

    /// <summary>The user's stored lists; a new account gets the entitlements users.xml grants.</summary>
    XElement AccountOf(XElement user)
    {
        var uuid = Value(user, "uuid").ToLowerInvariant();
        var account = State.Elements("account").FirstOrDefault(a => (string)a.Attribute("uuid") == uuid);
        if (account == null)
        {
            var now = StubServer.Now;
            State.Add(account = new XElement("account", new XAttribute("uuid", uuid), Lists.Select(l => new XElement(l.List))));
            account.Element("entitlementList").Add(user.Elements("entitlement").Select(e => new XElement("entitlement",
                new XElement("entitlementID", NextID()), new XElement("sku", Value(e, "sku")), new XElement("source", "ServerGranted"),
                e.Element("expiryDate"), new XElement("deleted", false), new XElement("username", uuid),
                new XElement("dateTimeCreated", now), new XElement("dateTimeModified", now))));
        }
        return account;
    }

    long NextID()
    {
        var id = (long)State.Attribute("nextID");
        State.SetAttributeValue("nextID", id + 1);
        return id;
    }

    static void Remove(XElement list, string itemName, string idName, long id) =>
        list.Elements(itemName).Where(i => (long?)i.Element(idName) == id).Remove();

    /// <summary>Sets a child's value in place (keeps element order, e.g. annotation json before deleted).</summary>
    static void Set(XElement parent, string name, object value)
    {
        if (parent.Element(name) is { } child)
        {
            child.Value = value.ToString();
        }
        else
        {
            parent.Add(new XElement(name, value));
        }
    }

    static string Value(XElement parent, string name) => (string)parent?.Element(name);

    void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StatePath));
        State.Save(StatePath);
    }
}
