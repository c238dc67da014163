namespace TorneTor.Rest.Clients.Folders;

/// <summary>
/// What a folder listing asks for, on behalf of UserId. The set filters must all hold; the
/// factories name the usual combinations.
/// </summary>
public class FolderFetchParams
{
    private const string TOP_LEVEL = "none";

    public string UserId { get; private init; }

    /// <summary>
    /// Only these folders; an empty list asks for none.
    /// </summary>
    public IEnumerable<string> Ids { get; private init; }

    public string CollectionId { get; private init; }

    /// <summary>
    /// Children of this folder; "none" for the top level.
    /// </summary>
    public string ParentId { get; private init; }

    /// <summary>
    /// Only folders shared with someone.
    /// </summary>
    public bool Shared { get; private init; }

    /// <summary>
    /// Only shared folders that have no visible shared ancestor.
    /// </summary>
    public bool TopmostShared { get; private init; }

    /// <summary>
    /// Only folders shared with this group.
    /// </summary>
    public string GroupId { get; private init; }

    /// <summary>
    /// Only folders holding this document.
    /// </summary>
    public string DocumentId { get; private init; }

    /// <summary>
    /// Only folders whose name contains this text.
    /// </summary>
    public string Query { get; private init; }

    public int? Limit { get; private init; }

    public IEnumerable<string> Fields { get; private init; }

    public static FolderFetchParams AllInCollection(string userId, string collectionId) =>
        new() { UserId = userId, CollectionId = collectionId, Fields = FolderFields.DEFAULT };

    public static FolderFetchParams AllInFolder(string userId, string folderId) =>
        new() { UserId = userId, ParentId = folderId, Fields = FolderFields.DEFAULT };

    /// <summary>
    /// The children of the folder in the collection; without a folder the collection's top level.
    /// </summary>
    public static FolderFetchParams AllInFolderAndCollectionWithSharings(string userId, string collectionId, string folderId) =>
        new() { UserId = userId, CollectionId = collectionId, ParentId = folderId ?? TOP_LEVEL, Fields = [.. FolderFields.DEFAULT, .. FolderFields.SHARINGS] };

    public static FolderFetchParams AllInFolderAndCollectionWithSharingsAndSubfolders(string userId, string collectionId, string folderId) =>
        AllInFolderAndCollectionWithSharings(userId, collectionId, folderId);

    public static FolderFetchParams ByGroupIdWithIdAndRights(string userId, string groupId) =>
        new() { UserId = userId, GroupId = groupId, Fields = [.. FolderFields.ID, .. FolderFields.RIGHT] };

    /// <summary>
    /// Those of the folders that hold the document in the collection.
    /// </summary>
    public static FolderFetchParams ByIdAndDocumentInCollection(string userId, string collectionId, string documentId, IEnumerable<string> folderIds) =>
        new() { UserId = userId, CollectionId = collectionId, DocumentId = documentId, Ids = folderIds, Fields = FolderFields.DEFAULT };

    public static FolderFetchParams ByIdWithDefault(string userId, IEnumerable<string> folderIds) =>
        new() { UserId = userId, Ids = folderIds, Fields = FolderFields.DEFAULT };

    public static FolderFetchParams ByIdWithId(string userId, IEnumerable<string> folderIds) =>
        new() { UserId = userId, Ids = folderIds, Fields = FolderFields.ID };

    public static FolderFetchParams ByIdWithNameAndId(string userId, IEnumerable<string> folderIds) =>
        new() { UserId = userId, Ids = folderIds, Fields = [.. FolderFields.NAME, .. FolderFields.ID] };

    public static FolderFetchParams ByIdWithSharings(string userId, IEnumerable<string> folderIds) =>
        new() { UserId = userId, Ids = folderIds, Fields = [.. FolderFields.DEFAULT, .. FolderFields.SHARINGS] };

    public static FolderFetchParams ByIdWithSharingsAndPathInCollection(string userId, string collectionId, IEnumerable<string> folderIds) =>
        new() { UserId = userId, CollectionId = collectionId, Ids = folderIds, Fields = [.. FolderFields.GetDefaultWith(FolderOptionalFields.Path), .. FolderFields.SHARINGS] };

    /// <summary>
    /// Folders whose name contains the query, in the collection or below the folder when given, at
    /// most limit of them.
    /// </summary>
    public static FolderFetchParams ByTextQuery(string userId, string query, string collectionId, string parentFolderId, int limit) =>
        new() { UserId = userId, Query = query, CollectionId = collectionId, ParentId = parentFolderId, Limit = limit, Fields = FolderFields.GetDefaultWith(FolderOptionalFields.Collection, FolderOptionalFields.ParentId) };

    public static FolderFetchParams SharedInCollectionWithSharings(string userId, string collectionId) =>
        new() { UserId = userId, CollectionId = collectionId, Shared = true, Fields = [.. FolderFields.DEFAULT, .. FolderFields.SHARINGS] };

    public static FolderFetchParams TopmostSharedInCollectionWithId(string userId, string collectionId) =>
        new() { UserId = userId, CollectionId = collectionId, TopmostShared = true, Fields = FolderFields.ID };

    public static FolderFetchParams TopmostSharedWithSharings(string userId) =>
        new() { UserId = userId, TopmostShared = true, Fields = [.. FolderFields.GetDefaultWith(FolderOptionalFields.Collection), .. FolderFields.SHARINGS] };

    public static FolderFetchParams TopmostSharedWithSharingsAndHasSubfolders(string userId) =>
        TopmostSharedWithSharings(userId);
}
