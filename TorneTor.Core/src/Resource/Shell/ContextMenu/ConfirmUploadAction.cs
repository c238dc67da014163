/*
 * Context-menu action that confirms the pending upload of each selected registry entry through
 * IConfirmUploadResource. It is offered only for entries that IRegistryEntryResource reports as
 * unconfirmed changes.
 */
using TorneTor.Localization;
using TorneTor.Model.Registry;
using TorneTor.Notification;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.Registry.Resource;
using TorneTor.Resource.Documents;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Resource.Shell.ContextMenu
{
    [ContextMenuAction(ContextMenuActionType.CmatSyncChanges)]
    class ConfirmUploadAction : AMultiRegistryEntryContextMenuAction
    {
        private readonly IConfirmUploadResource _confirmUploadResource;
        private readonly IRegistryEntryResource _registryEntryResource;

        public ConfirmUploadAction(IConfirmUploadResource confirmUploadResource, IRegistryEntryResource registryEntryResource)
        {
            _confirmUploadResource = confirmUploadResource;
            _registryEntryResource = registryEntryResource;
        }

        protected override async Task<ExecutionResult> ExecuteAsync(RegistryEntry entry, CancellationToken cToken)
        {
            var uploadConfirmed = await _confirmUploadResource.ConfirmUploadAsync(entry, cToken);
            // A refused confirmation maps to FAILED. No CANCELLED outcome and no toast come from
            // this class, and exceptions from the resource are not caught here.
            return uploadConfirmed ? ExecutionResult.OK : ExecutionResult.FAILED;
        }

        protected override Task<bool> TestAvailableForPayloadAsync(RegistryEntry entry, CancellationToken cToken)
        {
            // Availability is decided per entry, so each selected entry must itself be an
            // unconfirmed change.
            return Task.FromResult<bool>(_registryEntryResource.IsUnconfirmedChange(entry));
        }
    }
}
