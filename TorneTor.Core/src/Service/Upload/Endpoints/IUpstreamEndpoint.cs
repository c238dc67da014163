using TorneTor.Model.Registry;
using TorneTor.Persistence.Registry;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Service.Upload.Endpoints
{
    /// <summary>
    /// Handles one change type for one registry type against the backend.
    /// </summary>
    public interface IUpstreamEndpoint
    {
        RegistryChangeType HandledChangeType { get; }

        RegistryType HandledRegistryType { get; }

        /// <summary>
        /// Calls the backend endpoint to change an entry.
        /// </summary>
        Task HandleChangeAsync(RegistryEntry entry, CancellationToken cToken);

        /// <summary>
        /// Concludes the change of a registry entry after it was changed in the backend.
        /// </summary>
        Task ConcludeChangeInRegistryAsync(RegistryEntry entry, CancellationToken cToken);

        /// <summary>
        /// Tests whether the operation is currently possible.
        /// </summary>
        Task<ChangeTestResult> TestUserCanPerformChangeAsync(RegistryEntry entry, CancellationToken cToken);

        /// <summary>
        /// Reverts the change.
        /// </summary>
        Task RevertChangeAsync(RegistryEntry entry, int? errorCode, CancellationToken cToken);

        /// <summary>
        /// Reverts the change.
        /// </summary>
        Task RevertChangeAsync(RegistryEntry entry, CancellationToken cToken);
    }
}
