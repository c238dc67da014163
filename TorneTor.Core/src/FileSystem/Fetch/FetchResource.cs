/*
 * Returns a registry entry's children from the database, running a background fetch first when the
 * entry still needs its initial sync. Only children with a backend connection are returned.
 * Cancelling the caller's token during that fetch also asks the fetcher to cancel the fetch for
 * the entry's file path.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;

namespace TorneTor.FileSystem.Fetch;

public class FetchResource : IFetchResource
{
	private readonly ICloudViewRegistryBackgroundFetcher _cloudViewRegistryBackgroundFetcher;
	private readonly IDbExecutor _dbExecutor;

	public FetchResource(ICloudViewRegistryBackgroundFetcher cloudViewRegistryBackgroundFetcher, IDbExecutor dbExecutor)
	{
		_cloudViewRegistryBackgroundFetcher = cloudViewRegistryBackgroundFetcher;
		_dbExecutor = dbExecutor;
	}

	public async Task<IEnumerable<RegistryEntry>> FetchDirectoryChildrenAsync(RegistryEntry entry, CancellationToken cToken)
	{
		await FetchDirectoryChildrenIfNecessaryAsync(entry, cToken);

		return await _dbExecutor.InvokeAsync<IRegistryPersistence, IEnumerable<RegistryEntry>>(
			       (p, token) => p.LoadByParentIdAsync(entry.Id, token), cToken)
		       .WhereAsync(o => o.HasBackendConnection);
	}


	private async Task FetchDirectoryChildrenIfNecessaryAsync(RegistryEntry entry, CancellationToken cToken)
	{
		if (!entry.NeedsInitialSync)
		{
			return;
		}

		CancellationTokenRegistration tokenRegistration = cToken.Register(() => { _cloudViewRegistryBackgroundFetcher.CancelFetch(entry.FilePath); });

		try
		{
			await _cloudViewRegistryBackgroundFetcher.FetchAsync(entry, cToken);
		}
		finally
		{
			// Unregistering in finally, even when the fetch throws, keeps a later cancellation of
			// the token from reaching the fetcher.
			await tokenRegistration.DisposeAsync();
		}

		// After a cancelled fetch this throws, so no children are loaded from the database.
		cToken.ThrowIfCancellationRequested();
	}
}
