// Stand-in for the document server (not available): the in-memory data (tenants, users, groups,
// collections, folders, documents with versions, links, timeline, reports, update index), the rights
// and visibility rules, and the JSON views the API returns.
namespace TorneTor.Server;

/// <summary>Right levels, ordered; on the wire as "none", "viewer", "editor", "manager", "owner".</summary>
public static class Level
{
    public const int None = 0, Viewer = 1, Editor = 2, Manager = 3, Owner = 4;
    private static readonly string[] Names = { "none", "viewer", "editor", "manager", "owner" };

    public static string Name(int level) => Names[level];

    public static int Parse(string? name)
    {
        int i = Array.IndexOf(Names, name?.ToLowerInvariant());
        return i >= 0 ? i : throw ApiError.Bad("Unknown right '" + name + "'.");
    }
}

/// <summary>An API failure; written as JSON {code, error, message, ...Extra}, or as PlainBody when set.</summary>
public sealed class ApiError(int status, int code, string error, string message) : Exception(message)
{
    public int Status => status;
    public int Code => code;
    public string Error => error;
    public string? PlainBody { get; init; }
    public Dictionary<string, object?>? Extra { get; init; }

    public static ApiError Plain(int status, string body) => new(status, status, "account", body) { PlainBody = body };
    public static ApiError NotFound(string what, string? id) => new(404, 107, "not-found", $"{what} '{id}' not found.");
    public static ApiError Forbidden(string message) => new(403, 100, "forbidden", message);
    public static ApiError Bad(string message) => new(400, 103, "bad-request", message);
    public static ApiError Exists(string what) => new(409, 105, what + "-already-exists", $"A {what} with this name already exists.");
    public static ApiError Guest(string userId) => new(403, 200, "guest", $"Caller {userId} with role guest is not allowed to execute the desired action.");
}

public sealed class Tenant
{
    public string Id = Store.NewId(), Name = "";
    public bool Expired;
    public Dictionary<string, bool> Settings = new() { ["document-deletion"] = true, ["unarchiving"] = true };
    public List<string> MandatoryLinkFields = new();
    public int LinkPasswordMinLength = 8;
    public List<string> LinkPasswordCharacters = new();
}

public sealed class User
{
    public string Id = Store.NewId(), Email = "", TenantId = "", Status = "active", Role = "user", FirstName = "", LastName = "";
    public Dictionary<string, bool> Settings = new();
}

public sealed class Group
{
    public string Id = Store.NewId(), TenantId = "", Name = "", Color = "#3366cc";
    public HashSet<string> Members = new();
}

public sealed class Share
{
    public string Type = "user", Id = "";
    public int Right;
}

public abstract class Item
{
    public string Id = Store.NewId(), TenantId = "", Owner = "";
    public virtual string Name { get; set; } = "";
    public List<Share> Rights = new();
    public abstract string Kind { get; }
}

public sealed class Collection : Item
{
    public DateTime? ArchivedDate;
    public bool Audited, Public, Intelligent;
    public HashSet<string> OptedIn = new();
    public override string Kind => "collection";
}

public sealed class Folder : Item
{
    public string? CollectionId, ParentId;
    public override string Kind => "folder";
}

public sealed class DocVersion
{
    public int Number;
    public string Name = "", Uploader = "";
    public DateTime VersionDate, UploadDate;
    public byte[] Data = Array.Empty<byte>();
}

public sealed class Document : Item
{
    public HashSet<string> Collections = new(), Folders = new();
    public List<DocVersion> Versions = new();
    public bool Trashed, Protected;
    public string? LockedBy;
    public DateTime DocumentDate;
    public DocVersion Current => Versions[^1];
    public override string Name { get => Current.Name; set { } }
    public override string Kind => "document";
}

public sealed class Link
{
    public string Id = Store.NewId(), ItemType = "", ItemId = "", Owner = "";
    public bool Upload;
    public string? Password;
    public DateTime? ExpiryDate;
    public int? DownloadLimit;
    public int Downloads, Views;
    public DateTime Created = DateTime.UtcNow;
}

public sealed class Entry
{
    public string Id = "", UserId = "", Type = "", Creator = "";
    public DateTime CreationDate;
    public Dictionary<string, object?> Details = new();
}

public sealed class Report
{
    public string Id = Store.NewId(), FileName = "", ContentType = "";
    public byte[] Data = Array.Empty<byte>();
    public DateTime Received = DateTime.UtcNow;
}

public sealed class UpdateSlot
{
    public string Version = "0.0.0.0", MinSupportedVersion = "0.0.0.0";
    public Dictionary<string, string> ReleaseNotes = new() { ["en"] = "" };
    public byte[] Bundle = Array.Empty<byte>();
}

public sealed class ServerOptions
{
    /// <summary>Lifetime of an access token; short by default so a refresh can be tested.</summary>
    public TimeSpan TokenLifetime { get; set; } = TimeSpan.FromMinutes(5);
    public string ClientId { get; set; } = "YOUR_CLIENT_ID";
    public string ClientSecret { get; set; } = "YOUR_CLIENT_SECRET";
    public string DefaultTenantName { get; set; } = "TorneTor";
}

/// <summary>All server state. Every handler works under <see cref="Gate"/>.</summary>
public sealed class Store(ServerOptions options)
{
    public readonly object Gate = new();
    public ServerOptions Options => options;
    public readonly Dictionary<string, Tenant> Tenants = new();
    public readonly Dictionary<string, User> Users = new();
    public readonly Dictionary<string, Group> Groups = new();
    public readonly Dictionary<string, Collection> Collections = new();
    public readonly Dictionary<string, Folder> Folders = new();
    public readonly Dictionary<string, Document> Documents = new();
    public readonly Dictionary<string, Link> Links = new();
    public readonly List<Entry> Timeline = new();
    public readonly List<Report> Reports = new();
    public readonly Dictionary<string, UpdateSlot> Updates = new() { ["stable"] = new(), ["staging"] = new() };
    public readonly Dictionary<string, (string UserId, DateTime Expires)> AccessTokens = new();
    public readonly Dictionary<string, string> RefreshTokens = new();
    public readonly Dictionary<string, (string UserId, string RedirectUri, DateTime Expires)> Codes = new();
    public int ThrottleCount, RetryAfterSeconds = 1;
    private long _sequence;

    public static string NewId() => Guid.NewGuid().ToString();
    public static string AllUsersGroupId(string tenantId) => "ALL_USERS_" + tenantId;

    // ---- tenants and users -------------------------------------------------------------------

    public Tenant AddTenant(string name)
    {
        var tenant = new Tenant { Name = name };
        Tenants[tenant.Id] = tenant;
        Groups[AllUsersGroupId(tenant.Id)] = new Group { Id = AllUsersGroupId(tenant.Id), TenantId = tenant.Id, Name = "All users" };
        return tenant;
    }

    public User AddUser(string email, string? tenantId = null, string role = "user", string? firstName = null, string? lastName = null)
    {
        string tid = tenantId ?? Tenants.Values.FirstOrDefault(t => t.Name == options.DefaultTenantName)?.Id ?? AddTenant(options.DefaultTenantName).Id;
        if (!Tenants.ContainsKey(tid)) throw ApiError.NotFound("tenant", tid);
        string local = email.Split('@')[0];
        var user = new User { Email = email, TenantId = tid, Role = role, FirstName = firstName ?? local, LastName = lastName ?? "" };
        Users[user.Id] = user;
        Groups[AllUsersGroupId(tid)].Members.Add(user.Id);
        return user;
    }

    /// <summary>The users of one sign-in (same e-mail), oldest first; the first one's tenant is the default.</summary>
    public List<User> Login(string email) =>
        Users.Values.Where(u => u.Email.Equals(email, StringComparison.OrdinalIgnoreCase) && u.Status != "deleted").ToList();

    public bool Setting(User user, string name) =>
        user.Settings.TryGetValue(name, out bool own) ? own : Tenants[user.TenantId].Settings.GetValueOrDefault(name, true);

    public (string Access, string Refresh) IssueTokens(string userId)
    {
        string access = Convert.ToHexString(Guid.NewGuid().ToByteArray()) + Convert.ToHexString(Guid.NewGuid().ToByteArray());
        string refresh = Convert.ToHexString(Guid.NewGuid().ToByteArray()) + Convert.ToHexString(Guid.NewGuid().ToByteArray());
        AccessTokens[access] = (userId, DateTime.UtcNow + options.TokenLifetime);
        RefreshTokens[refresh] = userId;
        return (access, refresh);
    }

    public void RevokeTokens(string userId)
    {
        foreach (var key in AccessTokens.Where(p => p.Value.UserId == userId).Select(p => p.Key).ToList()) AccessTokens.Remove(key);
        foreach (var key in RefreshTokens.Where(p => p.Value == userId).Select(p => p.Key).ToList()) RefreshTokens.Remove(key);
    }

    // ---- rights and visibility ---------------------------------------------------------------

    private int ShareRight(User user, List<Share> shares)
    {
        int right = Level.None;
        foreach (var share in shares)
        {
            bool matches = share.Type == "user" ? share.Id == user.Id
                : Groups.TryGetValue(share.Id, out var group) && group.Members.Contains(user.Id);
            if (matches) right = Math.Max(right, share.Right);
        }
        return right;
    }

    public bool IsMember(User user, Collection c) => c.TenantId == user.TenantId && (c.Owner == user.Id || ShareRight(user, c.Rights) > 0);

    public int RightOn(User user, Item item)
    {
        if (item.TenantId != user.TenantId) return Level.None;
        switch (item)
        {
            case Collection c:
                return c.Owner == user.Id ? Level.Owner : Math.Max(ShareRight(user, c.Rights), c.Public ? Level.Viewer : Level.None);
            case Folder f:
                int right = f.CollectionId != null && Collections.TryGetValue(f.CollectionId, out var col) ? RightOn(user, col)
                    : f.Owner == user.Id ? Level.Owner : Level.None;
                for (Folder? x = f; x != null; x = x.ParentId != null ? Folders.GetValueOrDefault(x.ParentId) : null)
                    right = Math.Max(right, ShareRight(user, x.Rights));
                return right;
            case Document d:
                if (d.Trashed) return Level.None;
                if (d.Owner == user.Id) return Level.Owner;
                int best = ShareRight(user, d.Rights);
                foreach (var id in d.Collections) if (Collections.TryGetValue(id, out var dc)) best = Math.Max(best, RightOn(user, dc));
                foreach (var id in d.Folders) if (Folders.TryGetValue(id, out var df)) best = Math.Max(best, RightOn(user, df));
                return best;
        }
        return Level.None;
    }

    /// <summary>Looks an item up for a user: 404 when missing or not visible, 403 below the needed right.</summary>
    public T Get<T>(Dictionary<string, T> map, User user, string? id, int need = Level.Viewer) where T : Item
    {
        if (id == null || !map.TryGetValue(id, out var item) || RightOn(user, item) == Level.None)
            throw ApiError.NotFound(typeof(T).Name.ToLowerInvariant(), id);
        if (RightOn(user, item) < need)
            throw ApiError.Forbidden($"User {user.Id} needs the right '{Level.Name(need)}' on {item.Kind} '{id}'.");
        return item;
    }

    public static void NotGuest(User user)
    {
        if (user.Role == "guest") throw ApiError.Guest(user.Id);
    }

    public static void Writable(User user, Document d)
    {
        if (d.Protected) throw new ApiError(403, 323, "protected", "The document is protected (datev) and cannot be changed.");
        if (d.LockedBy != null && d.LockedBy != user.Id) throw new ApiError(409, 106, "locked", $"Document '{d.Id}' is locked by {d.LockedBy}.");
    }

    public static void ValidName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Length > 255 || name.IndexOfAny("\\/:*?\"<>|".ToCharArray()) >= 0 || name.EndsWith('.') || name.EndsWith(' '))
            throw new ApiError(400, 101, "invalid-name", $"'{name}' is not a valid name.");
    }

    public IEnumerable<Folder> Subtree(Folder root)
    {
        yield return root;
        foreach (var child in Folders.Values.Where(f => f.ParentId == root.Id).ToList())
            foreach (var f in Subtree(child)) yield return f;
    }

    public List<string> PathOf(Folder f)
    {
        var path = new List<string>();
        for (var p = f.ParentId; p != null && Folders.TryGetValue(p, out var parent); p = parent.ParentId) path.Insert(0, p);
        return path;
    }

    // ---- timeline ----------------------------------------------------------------------------

    public HashSet<string> Audience(Item item) =>
        Users.Values.Where(u => u.TenantId == item.TenantId && RightOn(u, item) > Level.None).Select(u => u.Id).ToHashSet();

    /// <summary>Appends one entry per recipient, each with its own ascending id.</summary>
    public void Emit(string type, string creator, IEnumerable<string> recipients, Dictionary<string, object?> details)
    {
        foreach (var userId in recipients.Distinct())
            Timeline.Add(new Entry { Id = (++_sequence).ToString("D12"), UserId = userId, Type = type, Creator = creator, CreationDate = DateTime.UtcNow, Details = details });
    }

    /// <summary>Runs a change and tells everyone who saw the item before or sees it after (plus extra).</summary>
    public void Change(Item item, string type, string creator, Dictionary<string, object?> details, Action change, IEnumerable<string>? extra = null)
    {
        var audience = Audience(item);
        change();
        audience.UnionWith(Audience(item));
        if (extra != null) audience.UnionWith(extra);
        Emit(type, creator, audience, details);
    }

    public static string DetailKey(Item item) => item is Document ? "document-id" : item.Kind;

    // ---- documents ---------------------------------------------------------------------------

    public DocVersion AddVersion(Document d, User uploader, string name, byte[] data, DateTime? versionDate)
    {
        var version = new DocVersion
        {
            Number = d.Versions.Count == 0 ? 1 : d.Current.Number + 1, Name = name, Uploader = uploader.Id,
            Data = data, UploadDate = DateTime.UtcNow, VersionDate = versionDate?.ToUniversalTime() ?? DateTime.UtcNow
        };
        d.Versions.Add(version);
        return version;
    }

    /// <summary>Creates a document in a collection root or a folder; a folder the user may not write to is reported as failed.</summary>
    public (Document Document, List<string> FailedFolders) CreateDocument(User user, string name, byte[] data, DateTime? versionDate, string? collectionId, string? folderId)
    {
        ValidName(name);
        if ((collectionId == null) == (folderId == null)) throw ApiError.Bad("Exactly one of 'collection' and 'folder' is required.");
        Collection? collection = collectionId != null ? Get(Collections, user, collectionId, Level.Editor) : null;
        Folder? folder = null;
        var failed = new List<string>();
        if (folderId != null)
        {
            if (Folders.TryGetValue(folderId, out var f) && RightOn(user, f) >= Level.Editor) folder = f;
            else failed.Add(folderId);
        }
        var d = new Document { TenantId = user.TenantId, Owner = user.Id };
        AddVersion(d, user, name, data, versionDate);
        d.DocumentDate = d.Current.VersionDate;
        Documents[d.Id] = d;
        if (collection != null)
        {
            Change(d, "document-added-to-collection", user.Id, new() { ["document-id"] = d.Id, ["collection"] = collection.Id },
                () => d.Collections.Add(collection.Id));
        }
        if (folder != null)
        {
            Change(d, "document-added-to-folder", user.Id, new() { ["document-id"] = d.Id, ["folder"] = folder.Id, ["collection"] = folder.CollectionId },
                () => { d.Folders.Add(folder.Id); if (folder.CollectionId != null) d.Collections.Add(folder.CollectionId); });
        }
        return (d, failed);
    }

    // ---- views (everything materialised: they are serialised after the lock is left) ----------

    public static object[] ShareViews(List<Share> shares) =>
        shares.Select(s => (object)new { s.Id, Right = Level.Name(s.Right), s.Type }).ToArray();

    private string? LinkOf(Item item) => Links.Values.FirstOrDefault(l => l.ItemId == item.Id && !l.Upload)?.Id;

    public object View(User user, Document d)
    {
        var v = d.Current;
        return new
        {
            d.Id, v.Name, Version = v.Number, v.VersionDate, v.UploadDate, d.DocumentDate,
            ArchivedDate = d.Collections.Select(id => Collections.GetValueOrDefault(id)?.ArchivedDate).Where(a => a != null).Min(),
            Size = (long)v.Data.Length, d.Owner, v.Uploader, Rights = ShareViews(d.Rights), Right = Level.Name(RightOn(user, d)),
            Locks = d.LockedBy == null ? Array.Empty<string>() : new[] { "create-new-version" }, d.LockedBy, Link = LinkOf(d),
            Collections = new { Visible = d.Collections.Where(id => Collections.TryGetValue(id, out var c) && RightOn(user, c) > 0).ToList() },
            Folders = d.Folders.Where(id => Folders.TryGetValue(id, out var f) && RightOn(user, f) > 0).ToList()
        };
    }

    public object View(User user, Folder f) => new
    {
        f.Id, f.Name, Collection = f.CollectionId, Parent = f.ParentId ?? "none", Path = PathOf(f), f.Owner,
        HasSubfolders = Folders.Values.Any(x => x.ParentId == f.Id), Shared = f.Rights.Count > 0, Link = LinkOf(f),
        Right = Level.Name(RightOn(user, f)), Rights = ShareViews(f.Rights),
        Users = new { Visible = f.Rights.Where(s => s.Type == "user").Select(s => s.Id).ToList() },
        Groups = new { Visible = f.Rights.Where(s => s.Type == "group").Select(s => s.Id).ToList() }
    };

    public object View(User user, Collection c) => new
    {
        c.Id, c.Name, c.Owner, Shared = c.Rights.Count > 0, HasFolders = Folders.Values.Any(f => f.CollectionId == c.Id),
        Archived = c.ArchivedDate != null, c.ArchivedDate, c.Audited, IsIntelligent = c.Intelligent,
        NeedToOptIn = c.Audited && c.Owner != user.Id && !c.OptedIn.Contains(user.Id), Link = LinkOf(c),
        Right = Level.Name(RightOn(user, c)), Rights = ShareViews(c.Rights)
    };

    public Dictionary<string, object?> View(User u, bool withGroups = false)
    {
        var view = new Dictionary<string, object?>
        {
            ["id"] = u.Id, ["email"] = u.Email, ["tenant-id"] = u.TenantId, ["status"] = u.Status, ["role"] = u.Role,
            ["first-name"] = u.FirstName, ["last-name"] = u.LastName, ["nameplate"] = (u.FirstName + " " + u.LastName).Trim()
        };
        if (withGroups)
            view["groups"] = Groups.Values.Where(g => g.Members.Contains(u.Id)).Select(View).ToList();
        return view;
    }

    public object View(Group g) => new { g.Id, g.Name, g.Color };

    public object View(Link l, string baseUrl) => new
    {
        l.Id, Url = $"{baseUrl}/public/{(l.Upload ? "upload-links" : "links")}/{l.Id}", Type = l.Upload ? "upload" : "download",
        l.ItemType, l.ItemId, l.Owner, HasPassword = l.Password != null, l.ExpiryDate, l.DownloadLimit, l.Downloads, l.Views,
        CreationDate = l.Created
    };

    public static object View(Entry e) => new { e.Id, e.UserId, e.Type, e.Creator, e.CreationDate, e.Details };
}
