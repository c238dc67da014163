// Stand-in for the document server (not available): the collection and folder routes. Listing with
// filters, metadata, create (collections), rename, delete and erase (erase reports what had to
// remain), and adding/removing documents. Every change appends timeline entries.
namespace TorneTor.Server;

public static class LocationRoutes
{
    public static void Map(WebApplication app, Store s)
    {
        app.Api("GET", "/collections", s, c =>
        {
            var me = c.Me();
            bool includePublic = c.QBool("include-public");
            var ids = c.QList("ids");
            string? group = c.Q("group"), name = c.Q("name");
            return Results.Ok(s.Collections.Values
                .Where(x => s.IsMember(me, x) || includePublic && x.Public && x.TenantId == me.TenantId)
                .Where(x => ids.Count == 0 || ids.Contains(x.Id))
                .Where(x => group == null || x.Rights.Any(r => r.Type == "group" && r.Id == group))
                .Where(x => name == null || x.Name.Contains(name, StringComparison.OrdinalIgnoreCase))
                .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).Select(x => s.View(me, x)).ToList());
        });

        app.Api("GET", "/collections/{id}", s, c => Results.Ok(s.View(c.Me(), s.Get(s.Collections, c.Me(), c.R("id")))));

        app.Api<NameBody>("POST", "/collections", s, (c, body) =>
        {
            var me = c.Me();
            Store.NotGuest(me);
            Store.ValidName(body.Name);
            UniqueCollectionName(s, me.TenantId, body.Name);
            var col = new Collection { TenantId = me.TenantId, Owner = me.Id, Name = body.Name };
            s.Collections[col.Id] = col;
            s.Emit("collection-created", me.Id, s.Audience(col), new() { ["collection"] = col.Id, ["name"] = col.Name });
            return Results.Json(s.View(me, col), ServerHost.Json, statusCode: 201);
        });

        app.Api<NameBody>("PUT", "/collections/{id}/name", s, (c, body) =>
        {
            var me = c.Me();
            Store.NotGuest(me);
            var col = s.Get(s.Collections, me, c.R("id"), Level.Manager);
            Store.ValidName(body.Name);
            if (col.Name == body.Name) throw new ApiError(400, 102, "name-unchanged", "The collection already has this name.");
            UniqueCollectionName(s, me.TenantId, body.Name);
            s.Change(col, "collection-renamed", me.Id, new() { ["collection"] = col.Id, ["name"] = body.Name, ["previous-name"] = col.Name }, () => col.Name = body.Name);
            return Results.Ok(s.View(me, col));
        });

        app.Api("DELETE", "/collections/{id}", s, c =>
        {
            var me = c.Me();
            Store.NotGuest(me);
            bool erase = c.QBool("erase");
            var col = s.Get(s.Collections, me, c.R("id"), erase ? Level.Owner : Level.Manager);
            var folders = s.Folders.Values.Where(f => f.CollectionId == col.Id).ToList();
            var docs = s.Documents.Values.Where(d => d.Collections.Contains(col.Id)).ToList();
            var remained = erase ? Erase(s, me, docs, c.QBool("ignore-children")) : new List<Document>();
            var keep = folders.Where(f => remained.Any(d => d.Folders.Overlaps(s.Subtree(f).Select(x => x.Id)))).ToList();
            if (remained.Count == 0)
            {
                var audience = docs.SelectMany(d => s.Audience(d)).ToList();
                s.Change(col, "collection-deleted", me.Id, new() { ["collection"] = col.Id }, () =>
                {
                    foreach (var d in docs)
                    {
                        d.Collections.Remove(col.Id);
                        d.Folders.ExceptWith(folders.Select(f => f.Id));
                    }
                    foreach (var f in folders) Forget(s, f);
                    Forget(s, col);
                }, audience);
            }
            else
                RemoveFolders(s, me, folders.Except(keep).ToList());
            return erase ? Results.Ok(Remains(remained, keep)) : Results.NoContent();
        });

        app.Api("POST", "/collections/{id}/documents/{documentId}", s, c =>
        {
            var me = c.Me();
            var col = s.Get(s.Collections, me, c.R("id"), Level.Editor);
            var d = s.Get(s.Documents, me, c.R("documentId"));
            if (d.Protected || d.LockedBy != null && d.LockedBy != me.Id) return Results.Ok(new { HasFailedDocuments = true });
            if (!d.Collections.Contains(col.Id))
                s.Change(d, "document-added-to-collection", me.Id, new() { ["document-id"] = d.Id, ["collection"] = col.Id }, () => d.Collections.Add(col.Id));
            return Results.Ok(new { HasFailedDocuments = false });
        });

        app.Api("DELETE", "/collections/{id}/documents/{documentId}", s, c =>
        {
            var me = c.Me();
            var col = s.Get(s.Collections, me, c.R("id"), Level.Editor);
            var d = s.Get(s.Documents, me, c.R("documentId"));
            if (!d.Collections.Contains(col.Id)) throw ApiError.NotFound("document in collection", d.Id);
            if (d.Protected || d.LockedBy != null && d.LockedBy != me.Id) return Results.Ok(new { HasFailedDocuments = true });
            s.Change(d, "document-removed-from-collection", me.Id, new() { ["document-id"] = d.Id, ["collection"] = col.Id }, () =>
            {
                d.Collections.Remove(col.Id);
                d.Folders.RemoveWhere(f => s.Folders.TryGetValue(f, out var x) && x.CollectionId == col.Id);
            });
            return Results.Ok(new { HasFailedDocuments = false });
        });

        app.Api("GET", "/folders", s, c =>
        {
            var me = c.Me();
            var ids = c.QList("ids");
            string? collection = c.Q("collection"), parent = c.Q("parent"), group = c.Q("group"), document = c.Q("document"), query = c.Q("query");
            if (parent != null && parent != "none")
            {
                if (!s.Folders.TryGetValue(parent, out var p)) throw new ApiError(404, 104, "folder-parent-not-found", $"Parent folder '{parent}' not found.");
                if (s.RightOn(me, p) == Level.None) throw ApiError.Forbidden($"Folder '{parent}' is not accessible.");
            }
            var list = s.Folders.Values.Where(f => s.RightOn(me, f) > Level.None);
            if (ids.Count > 0) list = list.Where(f => ids.Contains(f.Id));
            if (collection != null) list = list.Where(f => f.CollectionId == collection);
            if (parent != null) list = list.Where(f => (f.ParentId ?? "none") == parent);
            if (c.QBool("shared")) list = list.Where(f => f.Rights.Count > 0);
            if (c.QBool("topmost-shared"))
                list = list.Where(f => f.Rights.Count > 0 && !s.PathOf(f).Select(a => s.Folders[a]).Any(a => a.Rights.Count > 0 && s.RightOn(me, a) > Level.None));
            if (group != null) list = list.Where(f => f.Rights.Any(r => r.Type == "group" && r.Id == group));
            if (document != null) list = list.Where(f => s.Documents.TryGetValue(document, out var d) && d.Folders.Contains(f.Id));
            if (query != null) list = list.Where(f => f.Name.Contains(query, StringComparison.OrdinalIgnoreCase));
            return Results.Ok(list.OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase).Take(c.QInt("limit", int.MaxValue)).Select(f => s.View(me, f)).ToList());
        });

        app.Api("GET", "/folders/{id}", s, c => Results.Ok(s.View(c.Me(), s.Get(s.Folders, c.Me(), c.R("id")))));

        app.Api<NameBody>("PUT", "/folders/{id}/name", s, (c, body) =>
        {
            var me = c.Me();
            var f = s.Get(s.Folders, me, c.R("id"), Level.Editor);
            Store.ValidName(body.Name);
            if (f.Name == body.Name) throw new ApiError(400, 102, "name-unchanged", "The folder already has this name.");
            if (s.Folders.Values.Any(x => x != f && x.ParentId == f.ParentId && x.CollectionId == f.CollectionId && x.Name.Equals(body.Name, StringComparison.OrdinalIgnoreCase)))
                throw ApiError.Exists("folder");
            s.Change(f, "folder-renamed", me.Id, new()
            {
                ["folder"] = f.Id, ["collection"] = f.CollectionId, ["parent"] = f.ParentId ?? "none", ["name"] = body.Name, ["previous-folder-name"] = f.Name
            }, () => f.Name = body.Name);
            return Results.Ok(s.View(me, f));
        });

        app.Api("DELETE", "/folders/{id}", s, c =>
        {
            var me = c.Me();
            bool erase = c.QBool("erase");
            var f = s.Get(s.Folders, me, c.R("id"), erase ? Level.Manager : Level.Editor);
            var subtree = s.Subtree(f).ToList();
            var docs = s.Documents.Values.Where(d => d.Folders.Overlaps(subtree.Select(x => x.Id))).ToList();
            var remained = erase ? Erase(s, me, docs, c.QBool("ignore-children")) : new List<Document>();
            var keep = subtree.Where(x => remained.Any(d => d.Folders.Overlaps(s.Subtree(x).Select(y => y.Id)))).ToList();
            RemoveFolders(s, me, subtree.Except(keep).ToList());
            return erase ? Results.Ok(Remains(remained, keep)) : Results.NoContent();
        });

        app.Api("POST", "/folders/{id}/documents/{documentId}", s, c =>
        {
            var me = c.Me();
            var f = s.Get(s.Folders, me, c.R("id"), Level.Editor);
            var d = s.Get(s.Documents, me, c.R("documentId"));
            if (!d.Folders.Contains(f.Id))
                s.Change(d, "document-added-to-folder", me.Id, new() { ["document-id"] = d.Id, ["folder"] = f.Id, ["collection"] = f.CollectionId }, () =>
                {
                    d.Folders.Add(f.Id);
                    if (f.CollectionId != null) d.Collections.Add(f.CollectionId);
                });
            return Results.NoContent();
        });

        // create-new-version-of-parent-folder is accepted; the stand-in keeps no folder versions.
        app.Api("DELETE", "/folders/{id}/documents/{documentId}", s, c =>
        {
            var me = c.Me();
            var f = s.Get(s.Folders, me, c.R("id"), Level.Editor);
            var d = s.Get(s.Documents, me, c.R("documentId"));
            if (!d.Folders.Contains(f.Id)) throw ApiError.NotFound("document in folder", d.Id);
            Store.Writable(me, d);
            s.Change(d, "document-removed-from-folder", me.Id, new() { ["document-id"] = d.Id, ["folder"] = f.Id, ["collection"] = f.CollectionId },
                () => d.Folders.Remove(f.Id));
            return Results.NoContent();
        });
    }

    private static void UniqueCollectionName(Store s, string tenantId, string name)
    {
        if (s.Collections.Values.Any(x => x.TenantId == tenantId && x.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            throw ApiError.Exists("collection");
    }

    private static object Remains(List<Document> documents, List<Folder> folders) => new
    {
        DocumentsRemainedInCollection = documents.Select(d => d.Id).ToList(),
        FoldersRemainedCollection = folders.Select(f => f.Id).ToList()
    };

    /// <summary>Erases what the user may erase and returns the documents that had to remain.</summary>
    private static List<Document> Erase(Store s, User me, List<Document> docs, bool ignoreChildren)
    {
        var remained = docs.Where(d => d.Protected || d.LockedBy != null && d.LockedBy != me.Id || s.RightOn(me, d) < Level.Manager).ToList();
        if (remained.Count > 0 && !ignoreChildren)
            throw new ApiError(409, 109, "children-remain", $"{remained.Count} document(s) cannot be erased.");
        foreach (var d in docs.Except(remained))
            s.Change(d, "document-deleted", me.Id, new() { ["document-id"] = d.Id, ["trash"] = false }, () => Forget(s, d));
        return remained;
    }

    /// <summary>Removes folders (documents stay in their collections); one folder-deleted per topmost removed folder.</summary>
    private static void RemoveFolders(Store s, User me, List<Folder> removed)
    {
        var ids = removed.Select(f => f.Id).ToHashSet();
        var docs = s.Documents.Values.Where(d => d.Folders.Overlaps(ids)).ToList();
        var extra = docs.SelectMany(d => s.Audience(d)).ToList();
        foreach (var top in removed.Where(f => f.ParentId == null || !ids.Contains(f.ParentId)).ToList())
            s.Emit("folder-deleted", me.Id, s.Audience(top).Concat(extra), new() { ["folder"] = top.Id, ["collection"] = top.CollectionId, ["parent"] = top.ParentId ?? "none" });
        foreach (var d in docs) d.Folders.ExceptWith(ids);
        foreach (var f in removed) Forget(s, f);
    }

    public static void Forget(Store s, Item item)
    {
        if (item is Collection) s.Collections.Remove(item.Id);
        else if (item is Folder) s.Folders.Remove(item.Id);
        else if (item is Document d) { s.Documents.Remove(d.Id); d.Trashed = true; }
        foreach (var link in s.Links.Values.Where(l => l.ItemId == item.Id).ToList()) s.Links.Remove(link.Id);
    }
}
