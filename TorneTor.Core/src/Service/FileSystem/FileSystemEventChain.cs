/*
 * Collects file system events that share one target kind and reduces them to a shorter sequence
 * with the same end result. Events enter through the constructor, Add and AddChain.
 * RewriteEventsBasedOnRename moves paths under a renamed location to the new location.
 * CollapseChainedRenames removes duplicates, merges linked renames into one rename, and stores the
 * list sorted by time. Collapse returns a reduced copy built by one pass and then six merge steps
 * run in a fixed order, and it also rewrites CHANGED entries in the stored list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorneTor.FileSystem.Local;
using TorneTor.Utils;

namespace TorneTor.Service.FileSystem
{
    public class FileSystemEventChain
    {
        /// <summary>
        /// Holds events in the order they were added, until CollapseChainedRenames replaces the
        /// list with a time-sorted one; Collapse also overwrites CHANGED entries here with their
        /// rewritten paths.
        /// </summary>
        private List<FileSystemEvent> _fsEvents;

        public bool ContainsRenameEvent => _fsEvents.Any(o => o.Type == FileSystemEventType.RENAMED);

        public IEnumerable<FileSystemEvent> RenameEvents => _fsEvents.Where(o => o.Type == FileSystemEventType.RENAMED);

        public bool IsEmpty => _fsEvents.Count == 0;

        public bool HasDeletedEvent => _fsEvents.Any(o => o.Type == FileSystemEventType.DELETED);

        public bool HasCreatedEvent => _fsEvents.Any(o => o.Type == FileSystemEventType.CREATED);

        /// <summary>
        /// Set once from the first event; Add rejects any later event whose Target differs.
        /// </summary>
        public EFileSystemEventTarget Target { get; }

        public FileSystemEventChain(FileSystemEvent firstEvent)
        {
            _fsEvents = [firstEvent];
            Target = firstEvent.Target;
        }

        public void Add(FileSystemEvent fsEvent)
        {
            if (Target != fsEvent.Target)
            {
                throw new ArgumentException("Provided event has mismatching event target type");
            }

            _fsEvents.Add(fsEvent);
        }

        /// <summary>
        /// Appends every event of the other chain after this chain's own, keeping their order; the
        /// other chain's list is not altered.
        /// </summary>
        public void AddChain(FileSystemEventChain chain)
        {
            _fsEvents.AddRange(chain._fsEvents);
        }

        /// <summary>
        /// Removes the first event equal to the given one; an absent event leaves the list
        /// unchanged.
        /// </summary>
        public void Remove(FileSystemEvent fsEvent)
        {
            _fsEvents.Remove(fsEvent);
        }

        /// <summary>
        /// Moves the paths of every other event that lie under the rename's old path to the new
        /// location; the rename itself is skipped by Id. Source and new path are checked
        /// separately, and the second check sees the event as already rewritten by the first.
        /// </summary>
        public void RewriteEventsBasedOnRename(FileSystemEvent renameEvent)
        {
            for (int i = 0; i < _fsEvents.Count; i++)
            {
                if (_fsEvents[i].Id == renameEvent.Id)
                {
                    continue;
                }

                // Example: for rename a -> b, a CHANGED event at a/f.txt that IsSubPathOf places
                // under a becomes b/f.txt, stamped one tick after the rename.
                if (ShouldRewritePathBasedOnRenameEvent(renameEvent, _fsEvents[i].Path))
                {
                    _fsEvents[i] = CreateEventWithRewrittenSource(_fsEvents[i], renameEvent);
                }

                if (ShouldRewritePathBasedOnRenameEvent(renameEvent, _fsEvents[i].NewPath))
                {
                    _fsEvents[i] = CreateEventWithRewrittenTarget(_fsEvents[i], renameEvent);
                }
            }
        }

        /// <summary>
        /// Builds the result in one pass that remembers the last event of each type, then runs the
        /// merge steps in a fixed order; each step sees the list as left by the steps before it.
        /// </summary>
        public IEnumerable<FileSystemEvent> Collapse()
        {
            List<FileSystemEvent> resultEvents = [];

            // A parameterless event is the 'none seen yet' marker, and IsValid tells it apart from
            // an event actually found.
            FileSystemEvent lastRenameEventFound = new FileSystemEvent();
            FileSystemEvent lastChangeEventFound = new FileSystemEvent();
            FileSystemEvent lastCreateEventFound = new FileSystemEvent();
            FileSystemEvent lastDeleteEvent = new FileSystemEvent();

            for (int i = 0; i < _fsEvents.Count; i++)
            {
                switch (_fsEvents[i].Type)
                {
                    case FileSystemEventType.DELETED:
                        lastDeleteEvent = _fsEvents[i];
                        break;
                    case FileSystemEventType.CHANGED:
                        lastChangeEventFound = _fsEvents[i];
                        // The continue skips the Add below, so any change that follows a create is
                        // dropped from the result; lastChangeEventFound is still updated and feeds
                        // the later steps.
                        if (lastCreateEventFound.IsValid)
                        {
                            continue;
                        }

                        // A change after a rename is moved to the rename's new path and written
                        // back into _fsEvents; lastChangeEventFound keeps the path from before
                        // this rewrite.
                        if (lastRenameEventFound.IsValid)
                        {
                            _fsEvents[i] = _fsEvents[i].CopyWithPath(lastRenameEventFound.NewPath);
                        }
                        break;
                    case FileSystemEventType.CREATED:
                        lastCreateEventFound = _fsEvents[i];
                        break;
                    case FileSystemEventType.RENAMED:
                        lastRenameEventFound = _fsEvents[i];
                        break;
                    // The combined created-and-deleted value is passed through unchanged.
                    case FileSystemEventType.CREATED | FileSystemEventType.DELETED:
                        break;
                }

                resultEvents.Add(_fsEvents[i]);
            }
            
            // Example: for [RENAMED with empty source -> x, CHANGED y], the loop rewrites the
            // change to x. This step replaces the rename with CHANGED x. The next step removes
            // both changes and, not finding the rename, appends one CHANGED x stamped one tick
            // after the rename.
            HandleRenameEventStorageTrackerSpecialCaseMerge(resultEvents, lastRenameEventFound);
            HandleRenameWithChangeEvent(resultEvents, lastRenameEventFound, lastChangeEventFound);
            HandleDeletionAndChange(resultEvents, lastChangeEventFound, lastDeleteEvent);
            HandleDeletionAndCreate(resultEvents, lastDeleteEvent, lastCreateEventFound);
            HandleChainTerminatedWithDeletion(ref resultEvents);
            HandleChainContainsOperationsAfterDeletion(resultEvents);
            
            return resultEvents;
        }

        /// <summary>
        /// Drops duplicates and replaces each run of linked renames with one rename from its first
        /// source to its last target. The result is stored sorted by EventTime, and since OrderBy
        /// is stable, events with equal times keep their list order.
        /// </summary>
        public void CollapseChainedRenames()
        {
            // Duplicates share type, target, source path and new path; the first one in list order is kept.
            List<FileSystemEvent> uniqueFsEvents =
                _fsEvents.DistinctBy(fsEvents => $"{fsEvents.Type}_{fsEvents.Target}_{fsEvents.Path}_{fsEvents.NewPath}").ToList();

            // Non-rename events pass through; renames come back only through the merged endpoints
            // added below.
            List<FileSystemEvent> resultEvents =
                uniqueFsEvents.Where(o => o.Type != FileSystemEventType.RENAMED).ToList();

            Dictionary<FileSystemEvent, FileSystemEvent> mergedRenameEvents = GetRenameEndpointsInChain(uniqueFsEvents);

            foreach ((FileSystemEvent firstRenameEvent, FileSystemEvent lastRenameEvent) in mergedRenameEvents)
            {
                HandleMergeRenameEventEndpoints(resultEvents, firstRenameEvent, lastRenameEvent);
            }

            _fsEvents = resultEvents.OrderBy(o => o.EventTime).ToList();
        }

        /// <summary>
        /// Maps the first rename of each chain to its last link, or to the marker when the chain
        /// has only one rename. Only the front of the queue is examined, so a rename extends the
        /// current chain only when it is next in the queue and its Path matches the chain's last
        /// NewPath. Otherwise the chain closes once the index reaches the final position.
        /// </summary>
        private Dictionary<FileSystemEvent, FileSystemEvent> GetRenameEndpointsInChain(
            IEnumerable<FileSystemEvent> allFsEvents)
        {
            Queue<FileSystemEvent> renameEvents = new( allFsEvents.Where(o => o.Type == FileSystemEventType.RENAMED));
            Dictionary<FileSystemEvent, FileSystemEvent> renameEventPairs = [];
            FileSystemEvent lastRenameEvent = new FileSystemEvent();
            FileSystemEvent firstRenameEvent = new FileSystemEvent();

            // Example: [a->b, b->c, x->y] gives {a->b: b->c, x->y: marker}. After a->b starts a
            // chain, b->c is dequeued into it, x->y fails to match and closes the chain, and the
            // next while pass starts a new chain with x->y.
            while (renameEvents.Count > 0)
            {
                for (int i = 0; i < renameEvents.Count; i++)
                {
                    FileSystemEvent renameEvent = renameEvents.Peek();

                    if (!lastRenameEvent.IsValid)
                    {
                        renameEvents.Dequeue();
                        // Decrementing after a dequeue cancels the loop's increment, so the index
                        // stays put while Count shrinks.
                        i--;
                        lastRenameEvent = firstRenameEvent = renameEvent;
                        // A new chain maps to the marker until a second link is found.
                        renameEventPairs.Add(firstRenameEvent, new FileSystemEvent());
                        continue;
                    }

                    // Case is ignored, so a->B followed by b->c still links.
                    if (string.Equals(lastRenameEvent.NewPath, renameEvent.Path, StringComparison.OrdinalIgnoreCase))
                    {
                        renameEvents.Dequeue();
                        i--;
                        lastRenameEvent = renameEvent;
                        renameEventPairs[firstRenameEvent] = renameEvent;
                    }

                    if (i == renameEvents.Count - 1)
                    {
                        lastRenameEvent = new FileSystemEvent();
                    }
                }
            }

            return renameEventPairs;
        }

        /// <summary>
        /// When the final event is a deletion, every event other than deletions and renames is
        /// dropped. ref is needed because the filtered list replaces the caller's variable.
        /// </summary>
        private void HandleChainTerminatedWithDeletion(ref List<FileSystemEvent> resultEvents)
        {
            FileSystemEvent lastEvent = resultEvents.LastOrDefault();

            if (!lastEvent.IsValid)
            {
                return;
            }

            if (lastEvent.Type != FileSystemEventType.DELETED)
            {
                return;
            }

            resultEvents = resultEvents.Where(e => e.Type == FileSystemEventType.DELETED || e.Type == FileSystemEventType.RENAMED).ToList();
        }

        /// <summary>
        /// Removes every deletion that is not the final entry, stepping i back after each removal
        /// so the shifted next entry is checked. Example: [DELETED a, CREATED a, DELETED a] becomes
        /// [CREATED a, DELETED a].
        /// </summary>
        private void HandleChainContainsOperationsAfterDeletion(in IList<FileSystemEvent> resultEvents)
        {
            for (int i = 0; i < resultEvents.Count; i++)
            {
                if (resultEvents[i].Type == FileSystemEventType.DELETED && i < resultEvents.Count - 1)
                {
                    resultEvents.RemoveAt(i);
                    i--;
                }
            }
        }

        /// <summary>
        /// A rename whose source path is null or empty is replaced by a CHANGED event at its new
        /// path, keeping its target, placeholder id and time. The replacement goes to the end of
        /// the list.
        /// </summary>
        private void HandleRenameEventStorageTrackerSpecialCaseMerge(in IList<FileSystemEvent> resultEvents,
            in FileSystemEvent lastRenameEvent)
        {
            if (!lastRenameEvent.IsValid)
            {
                return;
            }

            if (!string.IsNullOrEmpty(lastRenameEvent.Path))
            {
                return;
            }

            resultEvents.Remove(lastRenameEvent);
            resultEvents.Add(new FileSystemEvent(FileSystemEventType.CHANGED,
                lastRenameEvent.NewPath, null, lastRenameEvent.Target, lastRenameEvent.PlaceholderId,
                lastRenameEvent.EventTime));
        }

        /// <summary>
        /// Example: a-&gt;b then b-&gt;c yields RENAMED a-&gt;c with the last link's target,
        /// placeholder id and time. a-&gt;b then b-&gt;A yields nothing, because the comparison
        /// ignores case.
        /// </summary>
        private void HandleMergeRenameEventEndpoints(in IList<FileSystemEvent> resultEvents,
            FileSystemEvent firstRenameEvent, FileSystemEvent lastRenameEvent)
        {
            if (!lastRenameEvent.IsValid)
            {
                // valid case when there was only one rename event
                resultEvents.Add(firstRenameEvent);
                return;
            }

            if (string.Equals(firstRenameEvent.Path, lastRenameEvent.NewPath, StringComparison.OrdinalIgnoreCase))
            {
                // rename chain is fully identical from start and end -> no event needed
                return;
            }

            resultEvents.Add(new FileSystemEvent(FileSystemEventType.RENAMED,
                firstRenameEvent.Path, lastRenameEvent.NewPath, lastRenameEvent.Target, lastRenameEvent.PlaceholderId,
                lastRenameEvent.EventTime));
        }

        /// <summary>
        /// When both a rename and a change were seen, every CHANGED entry is replaced by a single
        /// change at the rename's new path.
        /// </summary>
        private void HandleRenameWithChangeEvent(in List<FileSystemEvent> resultEvents,
            in FileSystemEvent lastRenameEventFound, FileSystemEvent lastChangeEventFound)
        {
            if (!lastRenameEventFound.IsValid || !lastChangeEventFound.IsValid)
            {
                return;
            }

            resultEvents.RemoveAll(o => o.Type == FileSystemEventType.CHANGED);
            // IndexOf gives -1 when an earlier step already removed the rename, and then the new
            // change is appended at the end.
            int renameIndex = resultEvents.IndexOf(lastRenameEventFound);
            // All changes become one change at the renamed path, placed right after the rename. It
            // is stamped one tick after the rename so sorting places it after the rename.
            resultEvents.Insert(renameIndex < 0 ? resultEvents.Count : renameIndex + 1, new FileSystemEvent(FileSystemEventType.CHANGED,
                lastRenameEventFound.NewPath, null, lastChangeEventFound.Target, lastRenameEventFound.PlaceholderId,
                lastRenameEventFound.EventTime.AddTicks(1)));
        }

        /// <summary>
        /// A change at a different path from the last deletion turns that deletion into a rename
        /// from the deleted path to the changed path, appended with the deletion's time. The change
        /// itself stays, so [DELETED a, CHANGED b] becomes [CHANGED b, RENAMED a-&gt;b].
        /// </summary>
        private void HandleDeletionAndChange(in List<FileSystemEvent> resultEvents,
            in FileSystemEvent lastChangeEventFound, in FileSystemEvent lastDeleteEvent)
        {
            if (!lastChangeEventFound.IsValid || !lastDeleteEvent.IsValid)
            {
                return;
            }

            if (lastChangeEventFound.Path.Equals(lastDeleteEvent.Path, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            resultEvents.Remove(lastDeleteEvent);
            resultEvents.Add(new FileSystemEvent(FileSystemEventType.RENAMED,
                lastDeleteEvent.Path, lastChangeEventFound.Path, lastChangeEventFound.Target,
                lastChangeEventFound.PlaceholderId, lastDeleteEvent.EventTime)); 
        }

        /// <summary>
        /// A deletion and a creation at different paths that sit next to each other in the list, in
        /// either order, are replaced by one rename from the deleted path to the created path. It
        /// carries the creation's time and is appended, so [DELETED a, CREATED b] becomes [RENAMED
        /// a-&gt;b].
        /// </summary>
        private void HandleDeletionAndCreate(in List<FileSystemEvent> resultEvents,
            in FileSystemEvent lastDeleteEventFound, in FileSystemEvent lastCreateEventFound)
        {
            if (!lastDeleteEventFound.IsValid || !lastCreateEventFound.IsValid)
            {
                return;
            }

            int deleteIndex = resultEvents.IndexOf(lastDeleteEventFound);
            int createIndex = resultEvents.IndexOf(lastCreateEventFound);

            if (Math.Abs(deleteIndex - createIndex) != 1)
            {
                return;
            }

            if (lastDeleteEventFound.Path.Equals(lastCreateEventFound.Path, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            resultEvents.Remove(lastDeleteEventFound);
            resultEvents.Remove(lastCreateEventFound);
            resultEvents.Add(new FileSystemEvent(FileSystemEventType.RENAMED,
                lastDeleteEventFound.Path, lastCreateEventFound.Path, lastCreateEventFound.Target,
                lastCreateEventFound.PlaceholderId, lastCreateEventFound.EventTime));
        }

        /// <summary>
        /// Replaces every occurrence of the rename's old path text in the source path, using
        /// ordinal case-sensitive String.Replace. The copy is stamped one tick after the rename so
        /// that time ordering places it after the rename.
        /// </summary>
        private FileSystemEvent CreateEventWithRewrittenSource(FileSystemEvent baseEvent,
            FileSystemEvent renameEvent)
        {
            string rewrittenSourcePath = baseEvent.Path.Replace(renameEvent.Path, renameEvent.NewPath);
            return baseEvent.CopyWithPathAndTime(
                rewrittenSourcePath,
                baseEvent.NewPath,
                renameEvent.EventTime.AddTicks(1)
            );
        }

        /// <summary>
        /// Works like the source rewrite above, but applies the replacement to NewPath and keeps
        /// Path unchanged.
        /// </summary>
        private FileSystemEvent CreateEventWithRewrittenTarget(FileSystemEvent baseEvent,
            FileSystemEvent renameEvent)
        {
            string rewrittenTargetPath = baseEvent.NewPath.Replace(renameEvent.Path, renameEvent.NewPath);
            return baseEvent.CopyWithPathAndTime(
                baseEvent.Path,
                rewrittenTargetPath,
                renameEvent.EventTime.AddTicks(1)
            );
        }

        /// <summary>
        /// Returns true only for a non-null path that differs from the rename's old path, is not
        /// under its new path, and is under its old path, as judged by DataPathUtils.IsSubPathOf.
        /// </summary>
        private bool ShouldRewritePathBasedOnRenameEvent(FileSystemEvent renameEvent, string? pathToTestAndRewrite)
        {
            // we have to rewrite paths only if they are inside the renamed directory
            if (pathToTestAndRewrite == null)
            {
                return false;
            }

            if (string.Equals(renameEvent.Path, pathToTestAndRewrite, StringComparison.OrdinalIgnoreCase))
            {
                // the rename event is not processed here, so dont rewrite it
                return false;
            }

            if (DataPathUtils.IsSubPathOf(renameEvent.NewPath, pathToTestAndRewrite))
            {
                // the rewrite event has happened, so we dont want to rewrite anything, hence it will be deleted anyway
                return false;
            }

            return DataPathUtils.IsSubPathOf(renameEvent.Path, pathToTestAndRewrite);
        }
    }
}
