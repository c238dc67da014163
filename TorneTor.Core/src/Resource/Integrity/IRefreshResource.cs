using TorneTor.Persistence.Registry;

namespace TorneTor.Resource.Integrity;

/// <summary>
/// Works on one entry but traces it up to its root, so one call can repair more than that entry.
/// The example moves docA and docB under C.
/// </summary>
public interface IRefreshResource
{
    /// <summary>
    /// <para>
    /// Refreshes a registry entry. This will trace the entry up to its root, check that all entries and its filesystem location are present, and
    /// fix any issues.
    /// </para>
    /// Issues we've encounterd to date:
    /// - Some of the exact reasons why issues occur are still unknown, but they include suspected race conditions in windows, which cause paths to not be renamed by cfapi in the order we expect.
    /// - Mainly, we've seen that del /s doesnt detect files which are already in the process of being deleted and which are about to disappear.
    ///   This sometimes causes false DELETE events to show up in the fs monitoring, but not in the searching of the file, thus the issue
    ///
    /// Algorithm in pseudo code:
    /// *  we refresh entryA -> /tenant/documents/A/docA,
    ///    entryB -> /tenant/documents/A/docB,
    ///    entryC -> /tenant/documents/C/docC
    /// * this results in windows issuing the following rename command to cloudfilter api: rename("tenant/documents/A", "tenant/documents/C")
    /// * as a result, the fs file structure now looks like this: /tenant/documents/C/docA, /tenant/documents/C/docB, /tenant/documents/C/docC
    /// * however, we know that folder "C" wasn't renamed, the deleted folder was A. Ideally, windows would have just issued a rename(A, C), and everything would have been consistent.
    ///   in other words, upon checking entryC, we see that it is the wrong location, that there are extra targets at wrong positions, and we need to integrate them again - wherever they came from.
    /// * perform repair operations - we know that entry A wasn't supposed to be renamed, so we rename it here.
    /// </summary>
    Task RefreshAsync(RegistryEntry entry, CancellationToken cToken);
}
