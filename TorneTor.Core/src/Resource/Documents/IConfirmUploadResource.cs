using System.Threading;
using System.Threading.Tasks;
using TorneTor.Persistence.Registry;

namespace TorneTor.Resource.Documents;

/// <summary>
/// Confirms uploads that the backend has not yet confirmed.
/// </summary>
public interface IConfirmUploadResource
{
    /// <summary>
    ///     Trying to confirm a specific upload ,in case the corresponding TorneTor document has no confirmed revision
    ///     yet
    /// </summary>
    /// <param name="entry">the file entry</param>
    /// <returns>true if confirmation successful, false if no further attempt needed</returns>
    Task<bool> ConfirmUploadAsync(RegistryEntry entry, CancellationToken cToken);
}
