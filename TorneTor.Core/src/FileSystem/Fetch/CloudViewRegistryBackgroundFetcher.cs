/*
 * Wraps a concurrent fetcher to load a folder's children into the registry, keyed by the registry
 * entry's FilePath. Only directory entries are accepted. Cancellation keys are converted to the
 * internal relative path form before they reach the base class.
 */
using TorneTor.FileSystem.Exceptions;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Registry;
using TorneTor.Service.Sync;
using TorneTor.Utils;
using TorneTor.Utils.Fetch;
using log4net;
using Ninject.Syntax;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.FileSystem.Fetch;

/// <summary>
/// Fetches folder entries to the registry.
/// </summary>
/// <remarks>
/// Runs in the background and concurrently.
/// </remarks>
public class CloudViewRegistryBackgroundFetcher :
    ConcurrentFetcher<IFolderChildrenFetchToRegistryOperation>,
    ICloudViewRegistryBackgroundFetcher
{
    public CloudViewRegistryBackgroundFetcher(IResolutionRoot resolutionRoot)
        : base(resolutionRoot)
    { }

    ///<inheritdoc/>
    public Task<FetchResult> FetchAsync(RegistryEntry entry,
                                        CancellationToken cToken)
    {
        // A file entry is rejected before any fetch starts, so the base fetcher only ever sees
        // folder entries.
        if (!entry.FileType.IsDirectoryRepresentation())
        {
            throw new InvalidOperationException("Can only fetch contents of folders.");
        }

        return base.FetchAsync(entry.FilePath, entry, cToken);
    }

    public override void CancelFetch(string key)
    {
        // The registry looks entries up by internal relative path, so normalizing here lets a
        // caller pass another path form and still match the key that FetchAsync used.
        key = key.EnsureIsInternalRelativePath();
        base.CancelFetch(key);
    }
}
