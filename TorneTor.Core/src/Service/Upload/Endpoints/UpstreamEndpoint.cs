/*
 * Base class for endpoints that each handle one pair of registry type and change type. It stores
 * the handled pair and an optional revert resource. It also holds a resolution root, from which
 * the database executor and tenant settings are fetched each time they are needed. Subclasses
 * implement HandleChangeAsync and use the shared helpers. These revert a change (a no-op without a
 * revert resource), test tenant permission, clear the handled change type on conclusion, and
 * reroute an entry to another change type.
 */
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Resource.Revert;
using TorneTor.Resource.Users;
using TorneTor.Utils;
using Ninject.Syntax;

namespace TorneTor.Service.Upload.Endpoints
{
    public abstract class UpstreamEndpoint : IUpstreamEndpoint
    {
        #region Services

        private readonly IRevertResource _changeRevertResource;
        private readonly IResolutionRoot _resolutionRoot;

        /// <summary>
        /// Both services are resolved through SafeGet on every property access rather than being
        /// stored in a field.
        /// </summary>
        protected IDbExecutor DbExecutor => _resolutionRoot.SafeGet<IDbExecutor>();

        protected ITenantSettingsResource TenantSettings => _resolutionRoot.SafeGet<ITenantSettingsResource>();

        #endregion

        #region Constructor

        /// <summary>
        /// Passing a null revert resource makes both RevertChangeAsync overloads complete
        /// immediately without doing anything.
        /// </summary>
        protected UpstreamEndpoint(RegistryType registryType, RegistryChangeType changeType, IResolutionRoot resolutionRoot) : this(registryType, changeType, null, resolutionRoot)
        {
        }

        protected UpstreamEndpoint(RegistryType registryType, RegistryChangeType changeType, IRevertResource changeRevertResource, IResolutionRoot resolutionRoot)
        {
            HandledChangeType = changeType;
            HandledRegistryType = registryType;
            _resolutionRoot = resolutionRoot;
            _changeRevertResource = changeRevertResource;
        }

        #endregion

        #region IUpstreamEndpoint

        public abstract Task HandleChangeAsync(RegistryEntry entry, CancellationToken cToken);

        public RegistryChangeType HandledChangeType { get; }

        public RegistryType HandledRegistryType { get; }

        public Task RevertChangeAsync(RegistryEntry entry, CancellationToken cToken)
        {
            // Delegates with no error code.
            return RevertChangeAsync(entry, null, cToken);
        }

        public Task RevertChangeAsync(RegistryEntry entry, int? errorCode, CancellationToken cToken)
        {
            return _changeRevertResource == null ? Task.CompletedTask : _changeRevertResource.RevertChangeAsync(entry, errorCode, cToken, true);
        }

        public virtual async Task<ChangeTestResult> TestUserCanPerformChangeAsync(RegistryEntry entry, CancellationToken cToken)
        {
            // If tenant settings reject the change, the result is Revert; otherwise it is Allowed.
            // Subclasses may override this.
            if (!await TenantSettings.CanUserPerformChangeAsync(HandledChangeType, entry, cToken))
            {
                return ChangeTestResult.Revert;
            }

            return ChangeTestResult.Allowed;
        }

        public virtual Task ConcludeChangeInRegistryAsync(RegistryEntry entry, CancellationToken cToken)
        {
            // Clears only the handled bit on the in-memory entry; for example, a Rename endpoint
            // removes Rename and keeps any other flags.
            entry.ChangeType &= ~HandledChangeType;

            // Persists the change by passing the handled type as the old value and NONE as the new
            // value for this entry's Id.
            return DbExecutor.ExecuteAsync<IRegistryPersistence>((persistence, token) => persistence.UpdateChangeTypeByIdAsync(entry.Id, HandledChangeType, RegistryChangeType.NONE, token), cToken);
        }

        protected Task RerouteEntryToEndpointOfType(RegistryEntry entry, RegistryChangeType type, CancellationToken cToken)
        {
            // Passes the handled type as the old value and the target type as the new one; for
            // example, FolderRenamedEndpoint turns Rename into Create.
            return DbExecutor.ExecuteAsync<IRegistryPersistence>((registryPersistence, token) => registryPersistence.UpdateChangeTypeByIdAsync(entry.Id, HandledChangeType, type, token), cToken);
        }

        #endregion
    }
}
