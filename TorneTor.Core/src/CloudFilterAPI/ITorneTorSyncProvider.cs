/*
 * Declares a disposable provider initialized with a sync root path, whose CF_SYNC_PROVIDER_STATUS
 * can be set and read back as nullable.
 */
using Vanara.PInvoke;
using static Vanara.PInvoke.CldApi;

namespace TorneTor.CloudFilterAPI;

public interface ITorneTorSyncProvider : IDisposable
{
	bool IsConnected { get; }

	void Init(string syncRootPath);

	void SetProviderStatus(CF_SYNC_PROVIDER_STATUS status);

	CF_SYNC_PROVIDER_STATUS? GetProviderStatus();
}
