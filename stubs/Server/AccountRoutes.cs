// Stand-in for the document server (not available): users, tenants, groups, tenant and user
// settings, the timeline (paged by last id), the health check, and public links and upload links
// (with the tenant's link policy and the public download/upload routes the link urls point at).
namespace TorneTor.Server;

public static class AccountRoutes
{
    private static readonly string[] LinkItemTypes = { "document", "folder", "collection" };

    public static void Map(WebApplication app, Store s)
    {
        app.MapGet("/health", () => Results.Ok(new { Status = "ok" }));

        app.Api("GET", "/users/me", s, c => Results.Ok(s.View(c.Me())));

        app.Api("GET", "/users/{id}", s, c =>
        {
            if (!s.Users.TryGetValue(c.R("id"), out var user) || user.TenantId != c.Me().TenantId) throw ApiError.NotFound("user", c.R("id"));
            return Results.Ok(s.View(user, c.QList("fields").Contains("groups")));
        });

        app.Api("GET", "/tenants", s, c =>
        {
            var users = s.Login(c.Me().Email);
            return Results.Ok(new
            {
                DefaultTenantId = users.FirstOrDefault()?.TenantId,
                Tenants = users.Select(u => (User: u, Tenant: s.Tenants[u.TenantId])).Select(x => new
                {
                    x.Tenant.Id, x.Tenant.Name, Status = x.Tenant.Expired ? "expired" : "active", x.Tenant.Expired, User = s.View(x.User)
                }).ToList()
            });
        });

        app.Api("GET", "/groups/{id}", s, c =>
        {
            if (!s.Groups.TryGetValue(c.R("id"), out var group) || group.TenantId != c.Me().TenantId) throw ApiError.NotFound("group", c.R("id"));
            return Results.Ok(s.View(group));
        });

        app.Api("GET", "/tenant-settings", s, c =>
            Results.Ok(s.Tenants[c.Me().TenantId].Settings.Select(p => new { Name = p.Key, Enabled = p.Value }).ToList()));

        app.Api("GET", "/user-settings", s, c =>
        {
            var me = c.Me();
            var names = s.Tenants[me.TenantId].Settings.Keys.Union(me.Settings.Keys).ToList();
            return Results.Ok(names.Select(n => new { Name = n, Enabled = s.Setting(me, n) }).ToList());
        });

        app.Api("GET", "/timeline", s, c =>
        {
            var me = c.Me();
            var types = c.QList("types");
            string? lastId = c.Q("last-id");
            return Results.Ok(new
            {
                Entries = s.Timeline
                    .Where(e => e.UserId == me.Id && (lastId == null || string.CompareOrdinal(e.Id, lastId) > 0) && (types.Count == 0 || types.Contains(e.Type)))
                    .Take(Math.Clamp(c.QInt("rows", 100), 1, 1000)).Select(e => Store.View(e)).ToList()
            });
        });

        app.Api("GET", "/links", s, c =>
        {
            var me = c.Me();
            string? itemId = c.Q("item-id");
            return Results.Ok(s.Links.Values.Where(l => l.Owner == me.Id && (itemId == null || l.ItemId == itemId)).Select(l => s.View(l, c.BaseUrl())).ToList());
        });

        foreach (bool upload in new[] { false, true })
        {
            string route = upload ? "/upload-links" : "/links";
            app.Api("GET", route + "/{itemType}/{itemId}", s, c =>
            {
                var item = LinkItem(s, c.Me(), c.R("itemType"), c.R("itemId"), upload, _ => Level.Viewer);
                var link = s.Links.Values.FirstOrDefault(l => l.ItemId == item.Id && l.Upload == upload) ?? throw ApiError.NotFound("link of", item.Id);
                return Results.Ok(s.View(link, c.BaseUrl()));
            });
            app.Api<LinkBody>("POST", route + "/{itemType}/{itemId}", s, (c, body) =>
            {
                var me = c.Me();
                Store.NotGuest(me);
                var item = LinkItem(s, me, c.R("itemType"), c.R("itemId"), upload, i => i is Document ? Level.Owner : Level.Manager);
                if (s.Links.Values.Any(l => l.ItemId == item.Id && l.Upload == upload)) throw ApiError.Exists("link");
                CheckPolicy(s.Tenants[me.TenantId], body);
                var link = new Link { ItemType = item.Kind, ItemId = item.Id, Owner = me.Id, Upload = upload };
                Apply(link, body);
                s.Links[link.Id] = link;
                s.Emit(item.Kind + "-link-created", me.Id, s.Audience(item), new() { [Store.DetailKey(item)] = item.Id, ["link"] = link.Id });
                return Results.Json(s.View(link, c.BaseUrl()), ServerHost.Json, statusCode: 201);
            });
            app.Api<LinkBody>("PUT", route + "/{id}", s, (c, body) =>
            {
                var me = c.Me();
                var (link, item) = OwnLink(s, me, c.R("id"), upload);
                CheckPolicy(s.Tenants[me.TenantId], body);
                Apply(link, body);
                s.Emit(item.Kind + "-link-edited", me.Id, s.Audience(item), new() { [Store.DetailKey(item)] = item.Id, ["link"] = link.Id });
                return Results.Ok(s.View(link, c.BaseUrl()));
            });
            app.Api("DELETE", route + "/{id}", s, c =>
            {
                var me = c.Me();
                var (link, item) = OwnLink(s, me, c.R("id"), upload);
                s.Links.Remove(link.Id);
                s.Emit(item.Kind + "-link-deleted", me.Id, s.Audience(item), new() { [Store.DetailKey(item)] = item.Id, ["link"] = link.Id });
                return Results.NoContent();
            });
        }

        app.Api("GET", "/public/links/{id}", s, c =>
        {
            var (link, item, owner) = PublicLink(s, c, c.R("id"), false);
            if (item is Document d)
            {
                if (link.DownloadLimit != null && link.Downloads >= link.DownloadLimit) throw new ApiError(410, 410, "link-exhausted", "The download limit is reached.");
                link.Downloads++;
                return Results.File(d.Current.Data, "application/octet-stream", d.Name);
            }
            link.Views++;
            var docs = s.Documents.Values.Where(x => (item is Folder ? x.Folders.Contains(item.Id) : x.Collections.Contains(item.Id)) && s.RightOn(owner, x) > 0);
            return Results.Ok(docs.Select(x => new { x.Id, x.Name, Size = x.Current.Data.LongLength }).ToList());
        });

        app.Upload("/public/upload-links/{id}", s, (c, data, fileName, form) =>
        {
            var (_, item, owner) = PublicLink(s, c, c.R("id"), true);
            var (d, _) = s.CreateDocument(owner, form.F("name") ?? fileName ?? "", data, null, item is Collection ? item.Id : null, item is Folder ? item.Id : null);
            return Results.Json(new { d.Id }, ServerHost.Json, statusCode: 201);
        });
    }

    private static Item LinkItem(Store s, User me, string itemType, string itemId, bool upload, Func<Item, int> need)
    {
        if (!LinkItemTypes.Contains(itemType) || upload && itemType == "document") throw ApiError.Bad($"Links of this kind are not made for '{itemType}'.");
        Item item = itemType switch
        {
            "document" => s.Get(s.Documents, me, itemId),
            "folder" => s.Get(s.Folders, me, itemId),
            _ => s.Get(s.Collections, me, itemId)
        };
        if (s.RightOn(me, item) < need(item)) throw ApiError.Forbidden($"User {me.Id} needs the right '{Level.Name(need(item))}' to manage links of '{itemId}'.");
        return item;
    }

    private static Item? ItemOf(Store s, Link link) =>
        (Item?)s.Documents.GetValueOrDefault(link.ItemId) ?? (Item?)s.Folders.GetValueOrDefault(link.ItemId) ?? s.Collections.GetValueOrDefault(link.ItemId);

    private static (Link, Item) OwnLink(Store s, User me, string id, bool upload)
    {
        if (!s.Links.TryGetValue(id, out var link) || link.Upload != upload || ItemOf(s, link) is not { } item || s.RightOn(me, item) == Level.None)
            throw ApiError.NotFound("link", id);
        Store.NotGuest(me);
        if (link.Owner != me.Id && s.RightOn(me, item) < Level.Manager) throw ApiError.Forbidden($"Link '{id}' belongs to another user.");
        return (link, item);
    }

    private static (Link, Item, User) PublicLink(Store s, HttpContext c, string id, bool upload)
    {
        if (!s.Links.TryGetValue(id, out var link) || link.Upload != upload || ItemOf(s, link) is not { } item || link.ExpiryDate < DateTime.UtcNow)
            throw ApiError.NotFound("link", id);
        if (link.Password != null && c.Q("password") != link.Password) throw ApiError.Forbidden("Wrong password.");
        return (link, item, s.Users[link.Owner]);
    }

    private static void Apply(Link link, LinkBody body)
    {
        link.Password = string.IsNullOrEmpty(body.Password) ? null : body.Password;
        link.ExpiryDate = body.ExpiryDate?.ToUniversalTime();
        link.DownloadLimit = body.DownloadLimit;
    }

    private static void CheckPolicy(Tenant t, LinkBody body)
    {
        if (body.ExpiryDate != null && body.ExpiryDate < DateTime.UtcNow) throw ApiError.Bad("The expiry date is in the past.");
        if (body.DownloadLimit < 0) throw ApiError.Bad("The download limit cannot be negative.");
        string? password = string.IsNullOrEmpty(body.Password) ? null : body.Password;
        bool violated = t.MandatoryLinkFields.Contains("password") && password == null
            || t.MandatoryLinkFields.Contains("expiry-date") && body.ExpiryDate == null
            || password != null && (password.Length < t.LinkPasswordMinLength || t.LinkPasswordCharacters.Any(kind => !password.Any(ch => kind switch
            {
                "uppercase" => char.IsUpper(ch), "lowercase" => char.IsLower(ch), "digit" => char.IsDigit(ch), _ => !char.IsLetterOrDigit(ch)
            })));
        if (violated)
            throw new ApiError(400, 108, "link-settings-violation", "The link does not meet the tenant's link settings.")
            {
                Extra = new()
                {
                    ["mandatory-fields"] = t.MandatoryLinkFields.ToArray(),
                    ["password"] = new Dictionary<string, object> { ["min-length"] = t.LinkPasswordMinLength, ["required-characters"] = t.LinkPasswordCharacters.ToArray() }
                }
            };
    }
}

public record LinkBody(string? Password, DateTime? ExpiryDate, int? DownloadLimit);
