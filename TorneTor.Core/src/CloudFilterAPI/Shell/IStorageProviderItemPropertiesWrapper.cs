/*
 * Declares one cancellable call that sets a sequence of StorageProviderItemProperty values on a
 * Windows Storage IStorageItem.
 */
using TorneTor.Localization;
using TorneTor.Utils;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Provider;

namespace TorneTor.CloudFilterAPI.Shell
{
	public interface IStorageProviderItemPropertiesWrapper
	{
		Task SetAsync(IStorageItem storageItem, IEnumerable<StorageProviderItemProperty> properties, CancellationToken cToken);
	}
}
