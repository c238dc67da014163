/*
 * Forwards a storage item and its property list to the WinRT
 * StorageProviderItemProperties.SetAsync and turns the returned asynchronous action into a Task.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Provider;

namespace TorneTor.CloudFilterAPI.Shell;

/// <summary>
/// Wrapper around <see cref="StorageProviderItemProperties"/> to make its static members testable.
/// </summary>
public sealed class StorageProviderItemPropertiesWrapper : IStorageProviderItemPropertiesWrapper
{
    /// <summary>
    /// AsTask(cToken) ties cancellation of the token to the WinRT operation, so cancelling faults
    /// the returned task.
    /// </summary>
    public Task SetAsync(IStorageItem storageItem, IEnumerable<StorageProviderItemProperty> properties, CancellationToken cToken)
    {
        return StorageProviderItemProperties.SetAsync(storageItem, properties)
                                            .AsTask(cToken);
    }
}
