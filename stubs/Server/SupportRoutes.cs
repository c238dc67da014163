// Stand-in for the document server (not available): the update index (PascalCase, as the client's
// System.Text.Json reads it) and bundle, the error-report upload, and the /_test routes that set up
// what the real server would get from other users and administrators (users, tenants, groups,
// folders, shares, ownership, collection flags, trash restore, versions, throttling, update version,
// received reports). Changes made here append timeline entries like the API's own.
using System.Security.Cryptography;
using System.Text.Json;

namespace TorneTor.Server;

public static class SupportRoutes
{
    private static readonly JsonSerializerOptions Pascal = new();

    public static void Map(WebApplication app, Store s)
    {
        foreach (var (channel, prefix) in new[] { ("stable", "/update/"), ("staging", "/update/staging/") })
        {
            app.Api("GET", prefix + "index.json", s, c =>
            {
                var slot = s.Updates[channel];
                var link = new { Url = c.BaseUrl() + prefix + "client_update.msixbundle", Sha512 = Convert.ToHexString(SHA512.HashData(slot.Bundle)).ToLowerInvariant() };
                var localized = slot.ReleaseNotes.ToDictionary(p => p.Key, p => (object)new { ReleaseNotes = p.Value, X64 = link, Arm64 = link });
                return Results.Json(new { slot.Version, slot.MinSupportedVersion, LocalizedUpdates = localized }, Pascal);
            });
            app.Api("GET", prefix + "client_update.msixbundle", s, c => Results.File(s.Updates[channel].Bundle, "application/msixbundle", "client_update.msixbundle"));
        }

        app.MapPost("/reports", async (HttpContext c) =>
        {
            if (!c.Request.HasFormContentType) throw ApiError.Bad("A multipart/form-data body is required.");
            var form = await c.Request.ReadFormAsync();
            if (form.Files.Count == 0) throw ApiError.Bad("No file part in the report.");
            var ids = new List<string>();
            foreach (var file in form.Files)
            {
                using var buffer = new MemoryStream();
                await file.CopyToAsync(buffer);
                var report = new Report { FileName = file.FileName, ContentType = file.ContentType ?? "", Data = buffer.ToArray() };
                lock (s.Gate) s.Reports.Add(report);
                ids.Add(report.Id);
            }
            return Results.Ok(new { Ids = ids });
        });

        MapTest(app.MapGroup("/_test"), s);
    }

    private static void MapTest(RouteGroupBuilder t, Store s)
    {
        t.Api("GET", "/reports", s, c => Results.Ok(s.Reports.Select(r => new { r.Id, r.FileName, r.ContentType, Size = r.Data.LongLength, r.Received }).ToList()));
        t.Api("GET", "/reports/{id}", s, c =>
        {
            var report = s.Reports.FirstOrDefault(r => r.Id == c.R("id")) ?? throw ApiError.NotFound("report", c.R("id"));
            return Results.File(report.Data, string.IsNullOrEmpty(report.ContentType) ? "application/octet-stream" : report.ContentType);
        });

        t.MapPut("/update", async (HttpContext c) =>
        {
            using var buffer = new MemoryStream();
            await c.Request.Body.CopyToAsync(buffer);
            lock (s.Gate)
            {
                var slot = s.Updates.GetValueOrDefault(c.Q("channel") ?? "stable") ?? throw ApiError.Bad("channel is stable or staging.");
                slot.Version = c.Q("version") ?? slot.Version;
                slot.MinSupportedVersion = c.Q("min-supported-version") ?? slot.MinSupportedVersion;
                var cultures = c.QList("cultures");
                slot.ReleaseNotes = (cultures.Count > 0 ? cultures : new List<string> { "en" }).ToDictionary(x => x, _ => c.Q("release-notes") ?? "");
                if (buffer.Length > 0) slot.Bundle = buffer.ToArray();
                return Results.NoContent();
            }
        });

        t.Api<ThrottleBody>("PUT", "/throttle", s, (c, body) =>
        {
            (s.ThrottleCount, s.RetryAfterSeconds) = (body.Count, body.RetryAfter);
            return Results.NoContent();
        });

        t.Api<TokenBody>("POST", "/tokens", s, (c, body) =>
            s.Users.ContainsKey(body.UserId) ? AuthRoutes.TokenResult(s, body.UserId) : throw ApiError.NotFound("user", body.UserId));

        t.Api<NameBody>("POST", "/tenants", s, (c, body) =>
        {
            var tenant = s.AddTenant(body.Name);
            return Results.Ok(new { tenant.Id, tenant.Name });
        });
        t.Api<TenantBody>("PUT", "/tenants/{id}", s, (c, body) =>
        {
            var tenant = TestTenant(s, c);
            tenant.Name = body.Name ?? tenant.Name;
            tenant.Expired = body.Expired ?? tenant.Expired;
            return Results.NoContent();
        });
        t.Api<SettingBody>("PUT", "/tenants/{id}/settings/{name}", s, (c, body) =>
        {
            TestTenant(s, c).Settings[c.R("name")] = body.Enabled;
            return Results.NoContent();
        });
        t.Api<LinkPolicyBody>("PUT", "/tenants/{id}/link-policy", s, (c, body) =>
        {
            var tenant = TestTenant(s, c);
            tenant.MandatoryLinkFields = body.MandatoryFields ?? new();
            tenant.LinkPasswordMinLength = body.Password?.MinLength ?? tenant.LinkPasswordMinLength;
            tenant.LinkPasswordCharacters = body.Password?.RequiredCharacters ?? new();
            return Results.NoContent();
        });

        t.Api<UserBody>("POST", "/users", s, (c, body) => Results.Ok(s.View(s.AddUser(body.Email, body.TenantId, body.Role ?? "user", body.FirstName, body.LastName))));
        t.Api<UserChangeBody>("PUT", "/users/{id}", s, (c, body) =>
        {
            var user = s.Users.GetValueOrDefault(c.R("id")) ?? throw ApiError.NotFound("user", c.R("id"));
            user.Status = body.Status ?? user.Status;
            user.Role = body.Role ?? user.Role;
            if (user.Status == "deleted") s.RevokeTokens(user.Id);
            return Results.Ok(s.View(user));
        });
        t.Api<SettingBody>("PUT", "/users/{id}/settings/{name}", s, (c, body) =>
        {
            (s.Users.GetValueOrDefault(c.R("id")) ?? throw ApiError.NotFound("user", c.R("id"))).Settings[c.R("name")] = body.Enabled;
            return Results.NoContent();
        });

        t.Api<GroupBody>("POST", "/groups", s, (c, body) =>
        {
            var me = Actor(s, c);
            var group = new Group { TenantId = me.TenantId, Name = body.Name, Color = body.Color ?? "#3366cc" };
            s.Groups[group.Id] = group;
            s.Emit("group-created", me.Id, new[] { me.Id }, new() { ["group"] = group.Id, ["name"] = group.Name });
            return Results.Ok(s.View(group));
        });
        t.Api<NameBody>("PUT", "/groups/{id}", s, (c, body) =>
        {
            var group = TestGroup(s, c);
            group.Name = body.Name;
            s.Emit("group-renamed", Actor(s, c).Id, group.Members, new() { ["group"] = group.Id, ["name"] = group.Name });
            return Results.NoContent();
        });
        t.Api("DELETE", "/groups/{id}", s, c =>
        {
            var group = TestGroup(s, c);
            s.Emit("group-deleted", Actor(s, c).Id, group.Members, new() { ["group"] = group.Id });
            s.Groups.Remove(group.Id);
            return Results.NoContent();
        });
        t.Api("PUT", "/groups/{id}/members/{userId}", s, c =>
        {
            var (group, userId) = (TestGroup(s, c), c.R("userId"));
            if (!s.Users.ContainsKey(userId)) throw ApiError.NotFound("user", userId);
            if (group.Members.Add(userId))
                s.Emit("user-added-to-group", Actor(s, c).Id, group.Members, new() { ["user"] = userId, ["group"] = group.Id });
            return Results.NoContent();
        });
        t.Api("DELETE", "/groups/{id}/members/{userId}", s, c =>
        {
            var (group, userId) = (TestGroup(s, c), c.R("userId"));
            var audience = group.Members.ToList();
            if (group.Members.Remove(userId))
                s.Emit("user-removed-from-group", Actor(s, c).Id, audience, new() { ["user"] = userId, ["group"] = group.Id });
            return Results.NoContent();
        });

        t.Api<FolderBody>("POST", "/folders", s, (c, body) =>
        {
            var me = Actor(s, c);
            Folder? parent = body.Parent is { } p && p != "none" ? s.Get(s.Folders, me, p, Level.Editor) : null;
            string? collection = parent?.CollectionId ?? body.Collection;
            if (parent == null && collection != null) s.Get(s.Collections, me, collection, Level.Editor);
            Store.ValidName(body.Name);
            if (s.Folders.Values.Any(f => f.ParentId == parent?.Id && f.CollectionId == collection && f.Name.Equals(body.Name, StringComparison.OrdinalIgnoreCase)))
                throw ApiError.Exists("folder");
            var folder = new Folder { TenantId = me.TenantId, Owner = me.Id, Name = body.Name, CollectionId = collection, ParentId = parent?.Id };
            s.Folders[folder.Id] = folder;
            s.Emit("folder-created", me.Id, s.Audience(folder), new() { ["folder"] = folder.Id, ["collection"] = collection, ["parent"] = parent?.Id ?? "none", ["name"] = folder.Name });
            return Results.Ok(s.View(me, folder));
        });
        t.Api<ParentBody>("PUT", "/folders/{id}/parent", s, (c, body) =>
        {
            var me = Actor(s, c);
            var folder = s.Get(s.Folders, me, c.R("id"), Level.Editor);
            Folder? parent = body.Parent is { } p && p != "none" ? s.Get(s.Folders, me, p, Level.Editor) : null;
            if (parent != null && (parent.CollectionId != folder.CollectionId || s.Subtree(folder).Contains(parent)))
                throw ApiError.Bad("The new parent must be in the same collection and not inside the folder.");
            s.Change(folder, "folder-moved", me.Id, new() { ["folder"] = folder.Id, ["parent"] = parent?.Id ?? "none", ["collection"] = folder.CollectionId },
                () => folder.ParentId = parent?.Id);
            return Results.Ok(s.View(me, folder));
        });

        t.Api<ShareBody>("PUT", "/rights/{itemType}/{itemId}", s, (c, body) =>
        {
            var me = Actor(s, c);
            var item = TestItem(s, c.R("itemType"), c.R("itemId"));
            int right = Level.Parse(body.Right);
            IEnumerable<string> sharees = body.Type switch
            {
                "user" when s.Users.ContainsKey(body.Id) => new[] { body.Id },
                "group" when s.Groups.ContainsKey(body.Id) => s.Groups[body.Id].Members.ToList(),
                _ => throw ApiError.Bad("type is user or group, and id must exist.")
            };
            var existing = item.Rights.FirstOrDefault(r => r.Type == body.Type && r.Id == body.Id);
            if (existing == null && right == Level.None) return Results.NoContent();
            string change = right == Level.None ? "-unshared" : existing == null ? "-shared" : "-right-updated";
            var details = new Dictionary<string, object?>
            {
                [Store.DetailKey(item)] = item.Id, ["sharee-type"] = body.Type, ["sharee-id"] = body.Id, ["right"] = Level.Name(right), [body.Type] = body.Id
            };
            if (item is Folder f) details["collection"] = f.CollectionId;
            s.Change(item, item.Kind + change, me.Id, details, () =>
            {
                if (right == Level.None) item.Rights.Remove(existing!);
                else if (existing == null) item.Rights.Add(new Share { Type = body.Type, Id = body.Id, Right = right });
                else existing.Right = right;
            }, sharees);
            return Results.NoContent();
        });
        t.Api<OwnerBody>("PUT", "/owner/{itemType}/{itemId}", s, (c, body) =>
        {
            var item = TestItem(s, c.R("itemType"), c.R("itemId"));
            if (!s.Users.ContainsKey(body.Owner)) throw ApiError.NotFound("user", body.Owner);
            s.Change(item, item.Kind + "-ownership-changed", Actor(s, c).Id,
                new() { [Store.DetailKey(item)] = item.Id, ["new-owner"] = body.Owner, ["previous-owner"] = item.Owner }, () => item.Owner = body.Owner);
            return Results.NoContent();
        });

        t.Api<CollectionFlagsBody>("PUT", "/collections/{id}", s, (c, body) =>
        {
            var me = Actor(s, c);
            var col = (Collection)TestItem(s, "collection", c.R("id"));
            var details = new Dictionary<string, object?> { ["collection"] = col.Id };
            if (body.Archived == true && col.ArchivedDate == null) s.Change(col, "collection-archived", me.Id, details, () => col.ArchivedDate = DateTime.UtcNow);
            if (body.Archived == false) col.ArchivedDate = null;
            if (body.Audited == true && !col.Audited) s.Change(col, "collection-auditing-enabled", me.Id, details, () => col.Audited = true);
            if (body.Audited == false) col.Audited = false;
            if (body.Public is { } isPublic && isPublic != col.Public)
                s.Change(col, isPublic ? "collection-made-public" : "collection-made-non-public", me.Id, details, () => col.Public = isPublic);
            col.Intelligent = body.Intelligent ?? col.Intelligent;
            return Results.Ok(s.View(me, col));
        });
        t.Api("POST", "/collections/{id}/opt-in/{userId}", s, c =>
        {
            var (col, userId) = ((Collection)TestItem(s, "collection", c.R("id")), c.R("userId"));
            if (col.OptedIn.Add(userId))
                s.Emit("collection-opted-in", userId, s.Audience(col), new() { ["collection"] = col.Id, ["user"] = userId });
            return Results.NoContent();
        });

        t.Api("POST", "/documents/{id}/restore", s, c =>
        {
            var d = (Document)TestItem(s, "document", c.R("id"));
            if (d.Trashed) s.Change(d, "document-restored-from-trash", Actor(s, c).Id, new() { ["document-id"] = d.Id }, () => d.Trashed = false);
            return Results.NoContent();
        });
        t.Api("POST", "/documents/{id}/revert", s, c =>
        {
            var me = Actor(s, c);
            var d = (Document)TestItem(s, "document", c.R("id"));
            var old = d.Versions.FirstOrDefault(v => v.Number.ToString() == c.Q("version")) ?? throw ApiError.NotFound("version", c.Q("version"));
            var v = s.AddVersion(d, me, old.Name, old.Data, old.VersionDate);
            s.Emit("document-reverted", me.Id, s.Audience(d), new() { ["document-id"] = d.Id, ["version"] = v.Number });
            return Results.Ok(new { Version = v.Number });
        });
        t.Api("DELETE", "/documents/{id}/versions/{number}", s, c =>
        {
            var d = (Document)TestItem(s, "document", c.R("id"));
            var version = d.Versions.FirstOrDefault(v => v.Number.ToString() == c.R("number")) ?? throw ApiError.NotFound("version", c.R("number"));
            if (d.Versions.Count == 1) throw ApiError.Bad("The only version cannot be deleted.");
            d.Versions.Remove(version);
            s.Emit("document-version-deleted", Actor(s, c).Id, s.Audience(d), new() { ["document-id"] = d.Id, ["version"] = version.Number });
            return Results.NoContent();
        });
        t.Api<DocumentFlagsBody>("PUT", "/documents/{id}", s, (c, body) =>
        {
            ((Document)TestItem(s, "document", c.R("id"))).Protected = body.Protected ?? false;
            return Results.NoContent();
        });
    }

    private static User Actor(Store s, HttpContext c) =>
        s.Users.GetValueOrDefault(c.Q("actor") ?? "") ?? throw ApiError.Bad("The query parameter actor (a user id) is required.");

    private static Group TestGroup(Store s, HttpContext c) => s.Groups.GetValueOrDefault(c.R("id")) ?? throw ApiError.NotFound("group", c.R("id"));

    private static Tenant TestTenant(Store s, HttpContext c) => s.Tenants.GetValueOrDefault(c.R("id")) ?? throw ApiError.NotFound("tenant", c.R("id"));

    private static Item TestItem(Store s, string itemType, string id) => itemType switch
    {
        "document" => s.Documents.GetValueOrDefault(id),
        "folder" => s.Folders.GetValueOrDefault(id),
        "collection" => s.Collections.GetValueOrDefault(id),
        _ => (Item?)null
    } ?? throw ApiError.NotFound(itemType, id);
}

public record ThrottleBody(int Count, int RetryAfter);
public record TokenBody(string UserId);
public record TenantBody(string? Name, bool? Expired);
public record SettingBody(bool Enabled);
public record PasswordPolicyBody(int MinLength, List<string>? RequiredCharacters);
public record LinkPolicyBody(List<string>? MandatoryFields, PasswordPolicyBody? Password);
public record UserBody(string Email, string? TenantId, string? Role, string? FirstName, string? LastName);
public record UserChangeBody(string? Status, string? Role);
public record GroupBody(string Name, string? Color);
public record FolderBody(string Name, string? Collection, string? Parent);
public record ParentBody(string? Parent);
public record ShareBody(string Type, string Id, string Right);
public record OwnerBody(string Owner);
public record CollectionFlagsBody(bool? Archived, bool? Audited, bool? Public, bool? Intelligent);
public record DocumentFlagsBody(bool? Protected);
