using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TorneTor.FileSystem.Local;

namespace TorneTor.Service.FileSystem;

/// <summary>
/// Groups pending file system events into chains keyed by lower-cased name plus target type, so
/// related events can be merged before they reach the endpoints. Build it through Create; an
/// instance holds the state of one batch only.
/// </summary>
public class FileSystemEventChainBuilder
{
    private readonly Dictionary<string, FileSystemEventChain> _fsEventChains = [];

    private FileSystemEventChainBuilder()
    {
    }

    /// <summary>
    /// Chains are built eagerly here, so CollapseAllChains on the returned instance works on the
    /// whole batch at once.
    /// </summary>
    public static FileSystemEventChainBuilder Create(IEnumerable<FileSystemEvent> fsEvents)
    {
        var chainBuilder = new FileSystemEventChainBuilder();
        chainBuilder.LoadChains(fsEvents);

        return chainBuilder;
    }

    private void LoadChains(IEnumerable<FileSystemEvent> fsEvents)
    {
        // These caches only see events earlier in the same batch, so a create can match a delete
        // that came before it but never one that comes after.
        var processedDeleteEvents = new FileSystemEventCache();
        var processedCreationEvents = new FileSystemEventCache();

        // Events are chained by the event type, file and directory. For
        // instance a chain might look like this:
        //
        // +-----------+
        // |  File001  | ---------------------> CREATED  --+
        // +-----------+                                     |
        //                                                   v
        //               +---------+  +---------+         +---------+
        //               |  File1  |  |  File2  |         |  File3  |
        //               +---------+  +--+------+         +----+----+
        //                       ^      |                     |
        //                       |      +------+              |
        //                       |             |              |
        //                       +---RENAMED<--+--<--RENAMED<-+
        //                                     |
        //                             Event Time sorted
        //
        // This can be used later to simply iterate over all chains and each
        // collapsed event in it. In this case a newly created file can be
        // collapsed to be named 'File3' right away. There is no need to
        // actually create it with one name and renaming it multiple times
        // afterwards.
        foreach (var fsEvent in fsEvents)
        {
            if (fsEvent.Type == FileSystemEventType.DELETED)
            {
                processedDeleteEvents.Add(fsEvent);
            }
            else if (fsEvent.Type == FileSystemEventType.CREATED)
            {
                // The creation is cached before matching, so a later creation with the same name
                // but another path can pair with it.
                processedCreationEvents.Add(fsEvent);
                if (DetectAndHandleCreationRelatedChaining(fsEvent, processedDeleteEvents, processedCreationEvents))
                {
                    // The create has been folded into an existing chain as an update or rename, so
                    // it is not chained as a plain creation.
                    continue;
                }
            }
            else if (fsEvent.Type == FileSystemEventType.RENAMED)
            {
                // A rename whose paths match an earlier deletion drops that deletion from its
                // chain, so the restored file is not deleted remotely.
                var matchingDeletionEvent = processedDeleteEvents.FirstMatchingPaths(fsEvent);
                if (matchingDeletionEvent.IsValid)
                {
                    // Remove the deletion, file is being restored
                    UnchainEvent(matchingDeletionEvent.Name, matchingDeletionEvent.Target, matchingDeletionEvent);
                }

                HandleAndChainRenameEvent(fsEvent);
                // Rename events are chained under their new name by HandleAndChainRenameEvent,
                // never under the old name like other events.
                continue;
            }

            ChainEvent(fsEvent.Name, fsEvent.Target, fsEvent);
        }
    }

    /// <summary>
    /// For every directory chain holding renames, every other chain rewrites its paths with those
    /// renames. The cost is chains times directory renames times renames per directory.
    /// </summary>
    private void DetectAndPropagateRenames(CancellationToken cToken)
    {
        // Iterate over each directory chain with renames to adjust all chained paths of subordinate files
        var directoryRenamesToCheck = _fsEventChains
            .Where(o => o.Value.ContainsRenameEvent)
            .Where(o => o.Value.Target == EFileSystemEventTarget.DIRECTORY)
            .ToDictionary(o => o.Value, o => o.Value.RenameEvents);

        foreach (var chainDirPair in directoryRenamesToCheck)
        {
            // Check all other chains
            foreach (var fsChain in _fsEventChains.Values)
            {
                // Not the chain that was already used to declare the directory rename in the first place
                if (fsChain != chainDirPair.Key)
                {
                    foreach (var renameEvent in chainDirPair.Value)
                    {
                        // Will stop subsequant checks, if required
                        cToken.ThrowIfCancellationRequested();

                        // Will rewrite chained events of one chain
                        fsChain.RewriteEventsBasedOnRename(renameEvent);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns true when the creation was absorbed into another chain and must not be chained
    /// itself. Delete-and-create pairs are checked before the create-create pair.
    /// </summary>
    private bool DetectAndHandleCreationRelatedChaining(FileSystemEvent fsEvent, FileSystemEventCache processedDeleteEvents,
        FileSystemEventCache processedCreationEvents)
    {
        var matchingEvents = DetectAndHandleDeletionCreationToRename(fsEvent, processedDeleteEvents).ToArray();
        if (matchingEvents.Any())
        {
            foreach (var deletionEvent in matchingEvents)
            {
                // Matched deletions leave the cache so a second creation with the same name cannot
                // pair with them again.
                processedDeleteEvents.Remove(deletionEvent);
            }

            return true;
        }

        var replacedFsEvent = DetectMultipleCreationsAtDifferentPathsToRename(fsEvent, processedCreationEvents,
            processedDeleteEvents);

        if (replacedFsEvent is not null)
        {
            // The earlier creation has become a rename, so it leaves the cache to keep a third
            // creation from matching it again.
            processedCreationEvents.Remove(replacedFsEvent.Value);
            return true;
        }

        // Don't skip chaining
        return false;
    }

    /// <summary>
    /// A chain always sits under the key of the current name of its file. A rename moves the chain
    /// from the old key to the new one, and merges it into any chain already under the new key.
    /// </summary>
    private void HandleAndChainRenameEvent(FileSystemEvent fsEvent)
    {
        // Chain initially or extend datapath
        if (!IsChained(fsEvent.Name, fsEvent.Target))
        {
            ChainEvent(fsEvent.NewName, fsEvent.Target, fsEvent);
            return;
        }

        /*
         * Reorder rename chain if required:
         *
         * +--------+   Chain ending with
         * | bar.xy |   rename from
         * +--------+   bar.xy to foo.xy
         *      |  +--------+
         *      +->| foo.xy |
         *         +--------+
         *
         * Adding a new rename event from foo.xy
         * to foo.bar will move the chain to foo.bar;
         *
         * +--------+    Chain ending with
         * | bar.xy |    rename from
         * +--------+    bar.xy to foo.xy
         *      |  +--------+   Add rename from
         *      +->| foo.xy |   foo.xy to foo.bar
         *         +--------+
         *                |   +----------+
         *                +-->| foo.bar  |
         *                    +----------+
         */
        var chain = GetChain(fsEvent.Name, fsEvent.Target);
        // The rename must be added before the chain is removed from its old key, or the chain
        // would no longer record the move.
        chain.Add(fsEvent);

        RemoveChain(fsEvent.Name, fsEvent.Target);

        if (IsChained(fsEvent.NewName, fsEvent.Target))
        {
            MergeChain(fsEvent.NewName, fsEvent.Target, chain);
        }
        else
        {
            AddNewChain(fsEvent.NewName, fsEvent.Target, chain);
        }
    }

    /// <summary>
    /// Every earlier valid deletion with the same name turns into a CHANGED event when its path
    /// equals that of the creation, and into a RENAMED event to the creation's path when it does
    /// not. The deletions that were replaced are returned so the caller can drop them from the
    /// cache.
    /// </summary>
    private IEnumerable<FileSystemEvent> DetectAndHandleDeletionCreationToRename(FileSystemEvent fsEvent, FileSystemEventCache processedDeleteEvents)
    {
        // Detect multiple deletion events and adjust chain, if required:
        //
        // Chain 1:           +--------+   +--------+
        //                    | Delete |   | Create |
        // +-----------+      +--------+   +--------+
        // | xyz.lock  | ------->| <------------|
        // +-----------+
        //           |                                  <=|
        //           |
        // Chain 2:  |        +--------+   +--------+    |
        //           |        | Delete |   | Create |    |
        //           | ------>| <------------|     +------------+
        //                    +--------+   +--------+     | When <--
        //                                                | xyz.lock is
        //                                                | renamed to
        // Chain 3:           +--------+   +--------+    | prj.docx
        //                    | Delete |   | Create |    |
        // +-----------+      +--------+   +--------+    |
        // | prj.docx | ----------------------------|
        // +-----------+                                 |
        //           |                                  <=|
        //           |
        //           |        +--------+   +--------+
        //           |        | Delete |   | Create |
        //           | ------>| <------------|
        //                    +--------+   +--------+
        // By that all events of all chains should be potentially altered if a
        // matching create event occurs. This is important to signal
        // CfApi::CfConvertToPlaceholder to allow consecutive file opening,
        // overwriting, etc. otherwise Windows Explorer wouldn't allow to
        // save the file as usual. But also other software might claim a weird
        // exclusive file lock.
        var matchingEvents = processedDeleteEvents.AllWithSameName(fsEvent);
        var matchedEvents = new List<FileSystemEvent>();
        foreach (var matchingEvent in matchingEvents)
        {
            if (matchingEvent.IsValid)
            {
                var samePath = matchingEvent.HasSamePathAs(fsEvent);
                ReplaceChainedEvent(
                    matchingEvent.Name,
                    matchingEvent.Target,
                    matchingEvent,
                    new FileSystemEvent(
                        samePath ? FileSystemEventType.CHANGED : FileSystemEventType.RENAMED,
                        matchingEvent.Path,
                        samePath ? null : fsEvent.Path,
                        fsEvent.Target,
                        fsEvent.PlaceholderId,
                        fsEvent.EventTime
                    )
                );

                matchedEvents.Add(matchingEvent);
            }
        }

        return matchedEvents;
    }

    /// <summary>
    /// Returns the earlier creation that was turned into a rename to the path of the new creation,
    /// or null. The turn happens only when a deletion with the same name at another path has
    /// already been seen.
    /// </summary>
    private FileSystemEvent? DetectMultipleCreationsAtDifferentPathsToRename(FileSystemEvent fsEvent, FileSystemEventCache processedCreationEvents, FileSystemEventCache processedDeleteEvents)
    {
        var earlierCreationWithSameName = processedCreationEvents.FirstWithSameNameButDifferentPath(fsEvent);
        if (!earlierCreationWithSameName.IsValid)
        {
            return null;
        }

        // Validate, whether the deletion event already processed is part of a rename already
        var deletionWithSameName = processedDeleteEvents.FirstWithSameNameButDifferentPath(earlierCreationWithSameName);
        if (!deletionWithSameName.IsValid)
        {
            return null;
        }

        // Only rename via explorer is supported by Cloud Filter API!
        ReplaceChainedEvent(
            earlierCreationWithSameName.Name,
            earlierCreationWithSameName.Target,
            earlierCreationWithSameName,
            new FileSystemEvent(
                FileSystemEventType.RENAMED,
                earlierCreationWithSameName.Path,
                fsEvent.Path,
                fsEvent.Target,
                fsEvent.PlaceholderId,
                fsEvent.EventTime
            )
        );
        return earlierCreationWithSameName;
    }

    /// <summary>
    /// Keys fold case with ToLowerInvariant, so "Foo.txt" and "foo.txt" of the same target share a
    /// chain. For example "Foo.txt" with target FILE gives the key "foo.txtFILE".
    /// </summary>
    private bool IsChained(string fileName, EFileSystemEventTarget target)
    {
        var chainKey = fileName.ToLowerInvariant() + target.ToString();
        return _fsEventChains.ContainsKey(chainKey);
    }

    private void RemoveChain(string fileName, EFileSystemEventTarget target)
    {
        var chainKey = fileName.ToLowerInvariant() + target.ToString();
        _fsEventChains.Remove(chainKey);
    }

    private void MergeChain(string fileName, EFileSystemEventTarget target, FileSystemEventChain chain)
    {
        var chainKey = fileName.ToLowerInvariant() + target.ToString();
        if (!_fsEventChains.TryGetValue(chainKey, out var existingChain))
        {
            return;
        }

        existingChain.AddChain(chain);
    }

    private void AddNewChain(string fileName, EFileSystemEventTarget target, FileSystemEventChain chain)
    {
        var chainKey = fileName.ToLowerInvariant() + target.ToString();

        _fsEventChains.Add(chainKey, chain);
    }

    private void ChainEvent(string fileName, EFileSystemEventTarget target, FileSystemEvent fsEvent)
    {
        var chainKey = fileName.ToLowerInvariant() + target.ToString();

        if (_fsEventChains.TryGetValue(chainKey, out var chain))
        {
            chain.Add(fsEvent);
        }
        else
        {
            _fsEventChains.Add(chainKey, new FileSystemEventChain(fsEvent));
        }
    }

    /// <summary>
    /// This quietly does nothing when no chain exists under the key.
    /// </summary>
    private void UnchainEvent(string fileName, EFileSystemEventTarget target, FileSystemEvent fsEvent)
    {
        var chainKey = fileName.ToLowerInvariant() + target.ToString();

        if (!_fsEventChains.TryGetValue(chainKey, out var chain))
        {
            return;
        }

        chain.Remove(fsEvent);
    }

    private void ReplaceChainedEvent(string fileName, EFileSystemEventTarget target, FileSystemEvent fsEvent, FileSystemEvent newFsEvent)
    {
        UnchainEvent(fileName, target, fsEvent);
        ChainEvent(fileName, target, newFsEvent);
    }

    private void ReplaceChain(string fileName, EFileSystemEventTarget target, FileSystemEvent firstEventInNewChain)
    {
        RemoveChain(fileName, target);
        AddNewChain(fileName, target, new FileSystemEventChain(firstEventInNewChain));
    }

    private FileSystemEventChain GetChain(string fileName, EFileSystemEventTarget target)
    {
        var chainKey = fileName.ToLowerInvariant() + target.ToString();
        // This throws KeyNotFoundException when the key is absent, so callers check IsChained
        // first.
        return _fsEventChains[chainKey];
    }

    /// <summary>
    /// The passes run in a fixed order: directory rename propagation, then rename collapsing, then
    /// save-by-replace detection. The last pass relies on the rename lists already being collapsed.
    /// Output is sorted by event time across all chains.
    /// </summary>
    public IEnumerable<FileSystemEvent> CollapseAllChains(CancellationToken cToken)
    {
        DetectAndPropagateRenames(cToken);

        // Collapse renames in chains
        CollapseAllRenamesInChains();

        // Detect atomic save-by-replace scenarios
        DetectAndHandleAtomicSaveByReplace();

        // Collapse chains
        var collapsedEvents = new List<FileSystemEvent>();

        foreach (var chain in _fsEventChains.Values)
        {
            if (!chain.IsEmpty)
            {
                collapsedEvents.AddRange(chain.Collapse());
            }
        }

        return collapsedEvents.OrderBy(o => o.EventTime);
    }

    private void CollapseAllRenamesInChains()
    {
        foreach (var fsEventChain in _fsEventChains.Values)
        {
            fsEventChain.CollapseChainedRenames();
        }
    }

    // This should prevent unneeded downloads during save-by-replace scenarios
    /*
     * When editors like Microsoft Word save a document, for each saving operation, 
     *  a new temporary file is created (.tmp), and the data is written to it:
     * C:\Root\~$prj.docx.BAK -> CREATED
     * C:\Root\prj.docx.tmp -> CREATED
     * C:\Root\prj.docx.tmp -> CHANGED
     * 
     * The original document is renamed to match a certain naming convention. It can either 
     *  have the .bak file extension appended or the original name becomes modified.
     * Additionally, the original file gets renamed a second time to ensure uniqueness, since 
     *  several .bak files are possible. 
     * C:\Root\prj.docx -> RENAMED (new name prj.docx.bak) 
     * C:\Root\prj.docx.bak -> RENAMED (new name prj.docx.001.bak)
     
     * The new document inherits the name of the original document and replaces it:
     * C:\Root\prj.docx.tmp -> RENAMED (new name prj.docx)
     */
    // FileSystemEventChain builds
    //
    // +------------+  +-------------------+  +--------------------+  +-----------+
    // | prj.docx  |  | prj.docx -> bak  |  | prj.docx.bak|     |  | prj.docx |
    // +------------+  +-------------------+  +---------------+----+  +-----------+
    //      DELETED            RENAMED           RENAMED        |
    //                                                          |  +---------------------+
    //                                                          +->| prj.docx.001.bak  |
    //                                                             +---------------------+
    //
    // +-------------+   +-----------+   +-----------+   +-----------+  +-----------+
    // | prj.docx.tmp |---| prj.docx |---| prj.docx |---| prj.docx |--| prj.docx |
    // +-------------+   +-----------+   +-----------+   +-----------+  +-----------+
    //       CREATED          DELETED        CREATED       RENAMED       RENAMED
    //
    // The logic doesn't look for TMP suffix. The TMP could be any other suffix as
    // well. It's detected as CHANGED chain. The elements are joined with each other
    // if they match somehow. In this case a RENAMED event of the bak file extension
    // joins the DELETED event due to the common 'docx' relationship.
    private void DetectAndHandleAtomicSaveByReplace()
    {
        // ToList takes a snapshot because ReplaceChain and RemoveChain change the dictionary while
        // it is being walked.
        foreach (var fsEventChain in _fsEventChains.Values.ToList())
        {
            var firstChainedRename = fsEventChain.RenameEvents.FirstOrDefault();
            if (!firstChainedRename.IsValid || !fsEventChain.HasDeletedEvent ||
                !IsChained(firstChainedRename.Name, firstChainedRename.Target))
            {
                continue;
            }

            var updatedChain = GetChain(firstChainedRename.Name, firstChainedRename.Target);
            if (!updatedChain.HasCreatedEvent)
            {
                continue;
            }

            // When the original chain also holds a creation, the file is new to the remote side,
            // so it becomes CREATED instead of CHANGED.
            var eventType = fsEventChain.HasCreatedEvent ? FileSystemEventType.CREATED : FileSystemEventType.CHANGED;
            ReplaceChain(
                firstChainedRename.Name,
                firstChainedRename.Target,
                new FileSystemEvent(
                    eventType,
                    firstChainedRename.Path,
                    null,
                    updatedChain.Target,
                    firstChainedRename.PlaceholderId,
                    firstChainedRename.EventTime
                )
            );

            // The attribute-only chain and the chain of the backup name drop out because the
            // replaced file is now one CREATED or CHANGED event.
            RemoveChain(firstChainedRename.Name, EFileSystemEventTarget.ATTRIBUTES_ONLY);
            RemoveChain(firstChainedRename.NewName, firstChainedRename.Target);
        }
    }
}
