/*
 * Marks which timeline entries can be skipped because a matching entry further along the list
 * makes them pointless. Apply walks the list backwards and passes each entry through a fixed,
 * ordered chain of redundancy checkers that remember the start events they have seen. It returns
 * every entry paired with its flag, in the original order. Because the checkers carry state, one
 * instance gives correct flags for one pass over one list only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorneTor.Rest.Clients.Timeline;
using TorneTor.Service.Sync.Squash.Comparer;

namespace TorneTor.Service.Sync.Squash
{
    public class TimelineEntrySquasher
    {
        private static readonly EntryDetailsComparer _documentIdComparer = new EntryDetailsComparer("document-id");
        private static readonly EntryDetailsComparer _documentIdAndCollectionIdComparer = new EntryDetailsComparer("document-id", "collection");
        private static readonly EntryDetailsComparer _folderIdComparer = new EntryDetailsComparer("folder");
        private static readonly EntryDetailsComparer _collectionIdComparer = new EntryDetailsComparer("collection");

        private readonly List<TimelineEntryRedundancyChecker> _redundancyCheckers;

        /// <summary>
        /// The outer Reverse forces the whole Select to run before anything is returned, and the
        /// second Reverse restores input order. Example: upload, rename, delete of one document by
        /// one user. Reversed, the first checker records the delete, then the rename and the upload
        /// match it, giving (upload, true), (rename, true), (delete, false). Enumerating the result
        /// again would rerun the checkers against their already filled sets.
        /// </summary>
        public IEnumerable<Tuple<TimelineEntry, bool>> Apply(IEnumerable<TimelineEntry> entries)
        {
            var processedEntries = entries
                .Reverse()
                .Select(AddRedundancyInformation);

            return processedEntries.Reverse();
        }

        private Tuple<TimelineEntry, bool> AddRedundancyInformation(TimelineEntry e)
        {
            return Tuple.Create(e, IsRedundant(e));
        }

        /// <summary>
        /// Stops at the first checker that flags the entry, so later checkers neither flag it nor
        /// record it as a start event; the order of the list therefore matters.
        /// </summary>
        private bool IsRedundant(TimelineEntry e)
        {
            foreach (var redundancyChecker in _redundancyCheckers)
            {
                if (redundancyChecker.IsRedundant(e))
                {
                    return true;
                }
            }
            return false;
        }

        public TimelineEntrySquasher()
        {
            // A deletion drops every earlier listed change to that document. Of several uploads
            // only the last is kept, together with any rename or revert that comes after it, and
            // only the last rename survives. Adds to a collection or folder are dropped when a
            // later collection removal or folder move with the same document and collection
            // follows. A folder deletion drops earlier folder changes. Each folder or collection
            // share or unshare type keeps only its last entry per item, counted separately per
            // type.
            _redundancyCheckers = new List<TimelineEntryRedundancyChecker>
            {
                // documents
                new TimelineEntryRedundancyChecker(_documentIdComparer, TimelineEvents.DOCUMENT_DELETED, new HashSet<string> {
                    TimelineEvents.DOCUMENT_RENAMED,
                    TimelineEvents.DOCUMENT_NEW_VERSION_UPLOADED,
                    TimelineEvents.DOCUMENT_REVERTED,
                    TimelineEvents.DOCUMENT_LOCK_ADDED,
                    TimelineEvents.DOCUMENT_LOCK_REMOVED,
                    TimelineEvents.DOCUMENT_OWNERSHIP_CHANGED,
                    TimelineEvents.DOCUMENT_ADDED_TO_COLLECTION,
                    TimelineEvents.DOCUMENT_REMOVED_FROM_COLLECTION,
                    TimelineEvents.DOCUMENT_MOVED_TO_FOLDER,
                    TimelineEvents.DOCUMENT_ADDED_TO_FOLDER,
                    TimelineEvents.DOCUMENT_REMOVED_FROM_FOLDER
                }),
                new TimelineEntryRedundancyChecker(_documentIdComparer, TimelineEvents.DOCUMENT_NEW_VERSION_UPLOADED, new HashSet<string>
                {
                    TimelineEvents.DOCUMENT_NEW_VERSION_UPLOADED, // only keep the last upload event for a specific document
                    TimelineEvents.DOCUMENT_RENAMED,
                    TimelineEvents.DOCUMENT_REVERTED
                }),
                new TimelineEntryRedundancyChecker(_documentIdComparer, TimelineEvents.DOCUMENT_RENAMED),
                new TimelineEntryRedundancyChecker(_documentIdAndCollectionIdComparer, TimelineEvents.DOCUMENT_REMOVED_FROM_COLLECTION, new HashSet<string>
                {
                    TimelineEvents.DOCUMENT_ADDED_TO_COLLECTION,
                    TimelineEvents.DOCUMENT_ADDED_TO_FOLDER,
                    TimelineEvents.DOCUMENT_MOVED_TO_FOLDER
                }),
                new TimelineEntryRedundancyChecker(_documentIdAndCollectionIdComparer, TimelineEvents.DOCUMENT_MOVED_TO_FOLDER, new HashSet<string>
                {
                    TimelineEvents.DOCUMENT_MOVED_TO_FOLDER,
                    TimelineEvents.DOCUMENT_ADDED_TO_FOLDER
                }),
                // folders
                new TimelineEntryRedundancyChecker(_folderIdComparer, TimelineEvents.FOLDER_DELETED, new HashSet<string>
                {
                    TimelineEvents.FOLDER_MOVED,
                    TimelineEvents.FOLDER_RENAMED,
                    TimelineEvents.FOLDER_SHARED,
                    TimelineEvents.FOLDER_UNSHARED
                }),
                new TimelineEntryRedundancyChecker(_folderIdComparer, TimelineEvents.FOLDER_RENAMED),
                new TimelineEntryRedundancyChecker(_folderIdComparer, TimelineEvents.FOLDER_MOVED),
                new TimelineEntryRedundancyChecker(_folderIdComparer, TimelineEvents.FOLDER_SHARED),
                new TimelineEntryRedundancyChecker(_folderIdComparer, TimelineEvents.FOLDER_UNSHARED),
                // collections
                new TimelineEntryRedundancyChecker(_collectionIdComparer, TimelineEvents.COLLECTION_SHARED),
                new TimelineEntryRedundancyChecker(_collectionIdComparer, TimelineEvents.COLLECTION_UNSHARED)
            };
        }
    }
}
