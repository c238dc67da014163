/*
 * FetchAsync reports OK, ALREADY_REQUESTED or FAILED for an entry; fetches can be cancelled by
 * path or all together, and IsBusy exposes activity.
 */
using TorneTor.Persistence.Registry;

namespace TorneTor.FileSystem.Fetch;

public enum FetchResult
{
	OK = 0,
	ALREADY_REQUESTED = 1,
	FAILED = 2
}

public interface ICloudViewRegistryBackgroundFetcher : IDisposable
{
	bool IsBusy { get; }

	Task<FetchResult> FetchAsync(RegistryEntry entry, CancellationToken cToken);

	void CancelFetch(string path);

	void CancelAll();
}
