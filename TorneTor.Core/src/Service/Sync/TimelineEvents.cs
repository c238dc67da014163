/*
 * Holds the event type strings that timeline entries carry in their Type field, grouped into
 * document, folder, collection and group events. It adds one set of types after which a document
 * counts as removed. The squasher and the dispatcher compare entry types against these with
 * ordinal string equality, so a constant must match the stored Type text exactly, including case
 * and hyphens.
 */
namespace TorneTor.Service.Sync
{
    /// <summary>
    /// Constants are compiled into callers as literal values, so changing one requires those
    /// callers to be rebuilt.
    /// </summary>
    public class TimelineEvents
    {
        /// <summary>
        /// Document types. Many appear in the squasher's checkers, but the version-deleted,
        /// restored, link, right, shared and unshared types are in no following set, so entries of
        /// those types are never flagged redundant.
        /// </summary>
        public const string DOCUMENT_ADDED_TO_COLLECTION = "document-added-to-collection";
        public const string DOCUMENT_REMOVED_FROM_COLLECTION = "document-removed-from-collection";
        public const string DOCUMENT_DELETED = "document-deleted";
        public const string DOCUMENT_VERSION_DELETED = "document-version-deleted";
        public const string DOCUMENT_NEW_VERSION_UPLOADED = "document-new-version-uploaded";
        public const string DOCUMENT_REVERTED = "document-reverted";
        public const string DOCUMENT_RENAMED = "document-renamed";
        public const string DOCUMENT_ADDED_TO_FOLDER = "document-added-to-folder";
        public const string DOCUMENT_REMOVED_FROM_FOLDER = "document-removed-from-folder";
        public const string DOCUMENT_RESTORED_FROM_TRASH = "document-restored-from-trash";
        public const string DOCUMENT_MOVED_TO_FOLDER = "document-moved-to-folder";
        public const string DOCUMENT_OWNERSHIP_CHANGED = "document-ownership-changed";
        public const string DOCUMENT_LOCK_ADDED = "document-lock-added";
        public const string DOCUMENT_LOCK_REMOVED = "document-lock-removed";
        public const string DOCUMENT_LINK_CREATED = "document-link-created";
        public const string DOCUMENT_LINK_DELETED = "document-link-deleted";
        public const string DOCUMENT_LINK_EDITED = "document-link-edited";
        public const string DOCUMENT_RIGHT_UPDATED = "document-right-updated";
        public const string DOCUMENT_SHARED = "document-shared";
        public const string DOCUMENT_UNSHARED = "document-unshared";

        /// <summary>
        /// Folder types. FOLDER_DELETED makes earlier move, rename, share and unshare entries of
        /// the same folder and user redundant. FOLDER_CREATED and the link and right types are
        /// never flagged.
        /// </summary>
        public const string FOLDER_CREATED = "folder-created";
        public const string FOLDER_DELETED = "folder-deleted";
        public const string FOLDER_RENAMED = "folder-renamed";
        public const string FOLDER_MOVED = "folder-moved";
        public const string FOLDER_SHARED = "folder-shared";
        public const string FOLDER_UNSHARED = "folder-unshared";
        public const string FOLDER_LINK_CREATED = "folder-link-created";
        public const string FOLDER_LINK_DELETED = "folder-link-deleted";
        public const string FOLDER_LINK_EDITED = "folder-link-edited";
        public const string FOLDER_RIGHT_UPDATED = "folder-right-updated";

        /// <summary>
        /// Collection types. Only COLLECTION_SHARED and COLLECTION_UNSHARED have squasher checkers,
        /// each keeping just the last entry of its own type per collection and user.
        /// </summary>
        public const string COLLECTION_ARCHIVED = "collection-archived";
        public const string COLLECTION_AUDITING_ENABLED = "collection-auditing-enabled";
        public const string COLLECTION_UNSHARED = "collection-unshared";
        public const string COLLECTION_MADE_PUBLIC = "collection-made-public";
        public const string COLLECTION_MADE_NON_PUBLIC = "collection-made-non-public";
        public const string COLLECTION_OPTED_IN = "collection-opted-in";
        public const string COLLECTION_DELETED = "collection-deleted";
        public const string COLLECTION_CREATED = "collection-created";
        public const string COLLECTION_SHARED = "collection-shared";
        public const string COLLECTION_RENAMED = "collection-renamed";
        public const string COLLECTION_OWNERSHIP_CHANGED = "collection-ownership-changed";
        public const string COLLECTION_LINK_CREATED = "collection-link-created";
        public const string COLLECTION_LINK_DELETED = "collection-link-deleted";
        public const string COLLECTION_LINK_EDITED = "collection-link-edited";
        public const string COLLECTION_RIGHT_UPDATED = "collection-right-updated";

        /// <summary>
        /// Group and membership types appear in no squasher checker, so they are never flagged as
        /// redundant.
        /// </summary>
        public const string GROUP_CREATED = "group-created";
        public const string GROUP_RENAMED = "group-renamed";
        public const string USER_ADDED_TO_GROUP = "user-added-to-group";
        public const string USER_REMOVED_FROM_GROUP = "user-removed-from-group";
        public const string GROUP_DELETED = "group-deleted";

        /// <summary>
        /// Mixes a document's own deletion and its removal from a collection with whole-collection
        /// unsharing and deletion. A match may therefore come from an entry that names only a
        /// collection.
        /// </summary>
        public static readonly string[] DOCUMENT_REMOVED_EVENTS =
        {
            DOCUMENT_DELETED,
            DOCUMENT_REMOVED_FROM_COLLECTION,
            COLLECTION_UNSHARED,
            COLLECTION_DELETED
        };
    }
}
