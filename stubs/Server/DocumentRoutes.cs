// Stand-in for the document server (not available): the document routes. Metadata, content
// download (Range: bytes=N- answered with 206), preview, locks, rename, trash, new versions, upload,
// listing of a folder or collection root, search, and move. Every change appends timeline entries.
namespace TorneTor.Server;

public static class DocumentRoutes
{
    private static readonly string[] ImageTypes = { ".png", ".jpg", ".jpeg", ".gif", ".bmp" };

    public static void Map(WebApplication app, Store s)
    {
        app.Api("GET", "/documents/{id}", s, c => Results.Ok(s.View(c.Me(), s.Get(s.Documents, c.Me(), c.R("id")))));

        app.Api("GET", "/documents/{id}/content", s, c =>
            Results.File(Version(s.Get(s.Documents, c.Me(), c.R("id")), c.Q("version")).Data, "application/octet-stream", enableRangeProcessing: true));

        app.Api("GET", "/documents/{id}/preview", s, c =>
        {
            var v = Version(s.Get(s.Documents, c.Me(), c.R("id")), c.Q("version"));
            string extension = Path.GetExtension(v.Name).ToLowerInvariant();
            if (!ImageTypes.Contains(extension))
                throw new ApiError(406, 406, "preview-not-supported", $"No preview for '{extension}' files.");
            // No renderer here: an image is its own preview, at every size.
            return Results.File(v.Data, "image/" + (extension == ".jpg" ? "jpeg" : extension[1..]));
        });

        app.Api("POST", "/documents/{id}/lock", s, c =>
        {
            var (me, d) = (c.Me(), s.Get(s.Documents, c.Me(), c.R("id"), Level.Editor));
            Store.Writable(me, d);
            if (d.LockedBy == null)
                s.Change(d, "document-lock-added", me.Id, new() { ["document-id"] = d.Id, ["lock"] = "create-new-version" }, () => d.LockedBy = me.Id);
            return Results.NoContent();
        });

        app.Api("DELETE", "/documents/{id}/lock", s, c =>
        {
            var (me, d) = (c.Me(), s.Get(s.Documents, c.Me(), c.R("id"), Level.Editor));
            if (d.LockedBy != null && d.LockedBy != me.Id) Store.Writable(me, d);
            if (d.LockedBy != null)
                s.Change(d, "document-lock-removed", me.Id, new() { ["document-id"] = d.Id, ["lock"] = "create-new-version" }, () => d.LockedBy = null);
            return Results.NoContent();
        });

        app.Api("DELETE", "/documents/{id}", s, c =>
        {
            var (me, d) = (c.Me(), s.Get(s.Documents, c.Me(), c.R("id"), Level.Editor));
            if (!s.Setting(me, "document-deletion")) throw ApiError.Forbidden("Document deletion is disabled for this user.");
            if (d.Protected || (d.LockedBy != null && d.LockedBy != me.Id))
                return Results.Ok(new { FailedDocuments = new[] { d.Id } });
            s.Change(d, "document-deleted", me.Id, new() { ["document-id"] = d.Id, ["trash"] = true }, () => d.Trashed = true);
            return Results.Ok(new { FailedDocuments = Array.Empty<string>() });
        });

        app.Api<NameBody>("PUT", "/documents/{id}/name", s, (c, body) =>
        {
            var (me, d) = (c.Me(), s.Get(s.Documents, c.Me(), c.R("id"), Level.Editor));
            Store.Writable(me, d);
            Store.ValidName(body.Name);
            if (body.Name == d.Name) throw new ApiError(400, 102, "name-unchanged", "The document already has this name.");
            var details = new Dictionary<string, object?> { ["document-id"] = d.Id, ["name"] = body.Name, ["previous-filename"] = d.Name, ["version"] = d.Current.Number + 1 };
            s.Change(d, "document-renamed", me.Id, details, () => s.AddVersion(d, me, body.Name, d.Current.Data, d.Current.VersionDate));
            return Results.Ok(new { Version = d.Current.Number });
        });

        app.Upload("/documents/{id}/versions", s, (c, data, fileName, form) =>
        {
            var (me, d) = (c.Me(), s.Get(s.Documents, c.Me(), c.R("id"), Level.Editor));
            Store.Writable(me, d);
            string name = form.F("name") ?? d.Name;
            Store.ValidName(name);
            var v = s.AddVersion(d, me, name, data, Date(form.F("version-date")));
            s.Emit("document-new-version-uploaded", me.Id, s.Audience(d), new() { ["document-id"] = d.Id, ["version"] = v.Number, ["name"] = name });
            return Results.Ok(new { Version = v.Number });
        });

        app.Upload("/documents", s, (c, data, fileName, form) =>
        {
            var (d, failed) = s.CreateDocument(c.Me(), form.F("name") ?? fileName ?? "", data, Date(form.F("version-date")), form.F("collection"), form.F("folder"));
            return Results.Json(new { d.Id, HasFailedFolders = failed.Count > 0, UploadActions = new { AddToFolder = new { Failed = failed } } },
                ServerHost.Json, statusCode: 201);
        });

        app.Api("GET", "/documents", s, c =>
        {
            var me = c.Me();
            string? folderId = c.Q("folder");
            IEnumerable<Document> docs;
            // Folder "none" (as a folder's parent at the top) names the collection's root.
            if (folderId != null && folderId != "none")
            {
                s.Get(s.Folders, me, folderId);
                docs = Visible(s, me).Where(d => d.Folders.Contains(folderId));
            }
            else
            {
                var col = s.Get(s.Collections, me, c.Q("collection"));
                // A collection's root: documents of the collection in none of its folders.
                docs = Visible(s, me).Where(d => d.Collections.Contains(col.Id)
                    && !d.Folders.Any(f => s.Folders.TryGetValue(f, out var x) && x.CollectionId == col.Id));
            }
            return Page(s, me, docs, c.QDate("last-version-date"), null, c.QInt("offset", 0), c.QInt("rows", 100));
        });

        app.Api<SearchBody>("POST", "/documents/search", s, (c, body) =>
        {
            var docs = Visible(s, c.Me());
            if (!string.IsNullOrEmpty(body.Query?.Text))
                docs = docs.Where(d => d.Name.Contains(body.Query.Text, StringComparison.OrdinalIgnoreCase));
            var filter = body.Filter;
            if (filter?.Folders?.Ids is { Count: > 0 } folderIds)
            {
                var folders = folderIds.Where(s.Folders.ContainsKey).Select(f => s.Folders[f])
                    .SelectMany(f => filter.Folders.Deep ? s.Subtree(f) : new[] { f }).Select(f => f.Id).ToHashSet();
                docs = docs.Where(d => d.Folders.Overlaps(folders));
            }
            if (filter?.Collections is { Count: > 0 } collections)
                docs = docs.Where(d => d.Collections.Overlaps(collections));
            if (filter?.Groups is { Count: > 0 } groups)
                docs = docs.Where(d => d.Rights.Any(r => r.Type == "group" && groups.Contains(r.Id)));
            return Page(s, c.Me(), docs, filter?.LastVersionDate, body.Sort, body.Offset, body.Rows > 0 ? body.Rows : 100);
        });

        app.Api<MoveBody>("POST", "/documents/move", s, (c, body) =>
        {
            Move(s, c.Me(), body);
            return Results.NoContent();
        });
    }

    private static DocVersion Version(Document d, string? number) =>
        number == null ? d.Current : d.Versions.FirstOrDefault(v => v.Number.ToString() == number) ?? throw ApiError.NotFound("version", number);

    private static DateTime? Date(string? value) => value == null ? null : DateTime.Parse(value, null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal);

    private static IEnumerable<Document> Visible(Store s, User me) =>
        s.Documents.Values.Where(d => d.TenantId == me.TenantId && s.RightOn(me, d) > Level.None);

    /// <summary>Sorted by version date ascending unless asked otherwise; last-version-date keeps dates at or after it.</summary>
    private static IResult Page(Store s, User me, IEnumerable<Document> docs, DateTime? lastVersionDate, SortBody? sort, int offset, int rows)
    {
        if (lastVersionDate != null) docs = docs.Where(d => d.Current.VersionDate >= lastVersionDate.Value.ToUniversalTime());
        bool descending = sort?.Order == "desc";
        var ordered = sort?.Field == "filename"
            ? (descending ? docs.OrderByDescending(d => d.Name, StringComparer.OrdinalIgnoreCase) : docs.OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase))
            : (descending ? docs.OrderByDescending(d => d.Current.VersionDate) : docs.OrderBy(d => d.Current.VersionDate));
        var all = ordered.ThenBy(d => d.Id, StringComparer.Ordinal).ToList();
        return Results.Ok(new { Documents = all.Skip(offset).Take(rows).Select(d => s.View(me, d)).ToList(), Hits = all.Count });
    }

    private static void Move(Store s, User me, MoveBody body)
    {
        Folder? sourceFolder = body.SourceFolder != null ? s.Get(s.Folders, me, body.SourceFolder, Level.Editor) : null;
        Folder? targetFolder = body.TargetFolder != null ? s.Get(s.Folders, me, body.TargetFolder, Level.Editor) : null;
        string? from = body.SourceCollection ?? sourceFolder?.CollectionId, to = body.TargetCollection ?? targetFolder?.CollectionId;
        if (from != null) s.Get(s.Collections, me, from, Level.Editor);
        if (to != null) s.Get(s.Collections, me, to, Level.Editor);
        if (from == null && sourceFolder == null || to == null && targetFolder == null) throw ApiError.Bad("A source and a target are required.");
        if (targetFolder != null && body.TargetCollection != null && targetFolder.CollectionId != body.TargetCollection)
            throw ApiError.Bad("The target folder is not in the target collection.");
        var docs = (body.Documents ?? new()).Select(id => s.Get(s.Documents, me, id, Level.Editor)).ToList();
        foreach (var d in docs)
        {
            Store.Writable(me, d);
            if (sourceFolder != null && !d.Folders.Contains(sourceFolder.Id) || from != null && !d.Collections.Contains(from))
                throw ApiError.Bad($"Document '{d.Id}' is not in the given source.");
        }
        foreach (var d in docs)
        {
            if (from == to)
            {
                s.Change(d, "document-moved-to-folder", me.Id, new()
                {
                    ["document-id"] = d.Id, ["collection"] = to, ["source-folder"] = sourceFolder?.Id ?? "none", ["target-folder"] = targetFolder?.Id ?? "none"
                }, () =>
                {
                    if (sourceFolder != null) d.Folders.Remove(sourceFolder.Id);
                    if (targetFolder != null) d.Folders.Add(targetFolder.Id);
                });
                continue;
            }
            if (from != null)
                s.Change(d, "document-removed-from-collection", me.Id, new() { ["document-id"] = d.Id, ["collection"] = from }, () =>
                {
                    d.Collections.Remove(from);
                    d.Folders.RemoveWhere(f => s.Folders.TryGetValue(f, out var x) && x.CollectionId == from);
                });
            else
                d.Folders.Remove(sourceFolder!.Id);
            if (targetFolder != null)
                s.Change(d, "document-added-to-folder", me.Id, new() { ["document-id"] = d.Id, ["folder"] = targetFolder.Id, ["collection"] = to }, () =>
                {
                    d.Folders.Add(targetFolder.Id);
                    if (to != null) d.Collections.Add(to);
                });
            else
                s.Change(d, "document-added-to-collection", me.Id, new() { ["document-id"] = d.Id, ["collection"] = to }, () => d.Collections.Add(to!));
        }
    }
}

public record NameBody(string Name);
public record SearchQuery(string? Text);
public record SortBody(string? Field, string? Order);
public record SearchFolders(List<string>? Ids, bool Deep);
public record SearchFilter(SearchFolders? Folders, List<string>? Collections, List<string>? Groups, DateTime? LastVersionDate);
public record SearchBody(SearchQuery? Query, int Offset, int Rows, SortBody? Sort, SearchFilter? Filter, List<string>? Fields);
public record MoveBody(List<string>? Documents, string? SourceCollection, string? SourceFolder, string? TargetCollection, string? TargetFolder);
