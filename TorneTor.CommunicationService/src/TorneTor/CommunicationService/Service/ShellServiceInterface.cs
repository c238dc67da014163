/*
 * Declares a WCF service contract whose operations query a path's sync, lock and error state, list
 * and perform context menu actions, open settings, and mark tenants synced or unsynced.
 */
using TorneTor.CommunicationService.Model;
using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace TorneTor.CommunicationService.Service
{
    /// <summary>
    /// This namespace URI is part of the contract's identity on the wire, so clients must use the
    /// same value.
    /// </summary>
    [ServiceContract(Namespace = "http://Shell.DesktopClient.TorneTor.De")]
    public interface ShellServiceInterface
    {
        [OperationContract]
        void OpenSettingsWindow();

        [OperationContract]
        IEnumerable<ContextMenuAction> GetAvailableContextMenuActions(IEnumerable<string> paths);

        [OperationContract]
        bool IsSyncedUpToDate(string filepath);

        [OperationContract]
        bool IsLocallyAvailable(string filepath);

        [OperationContract]
        bool IsInProcess(string filepath);

        [OperationContract]
        bool IsSyncing(string filepath);

        [OperationContract]
        bool IsPendingChange(string filepath);

        [OperationContract]
        bool IsPendingConflict(string filepath);

        [OperationContract]
        bool IsLockedOwned(string filepath);

        [OperationContract]
        bool IsLockedNotOwned(string filepath);

        [OperationContract]
        bool IsError(string filepath);

        [OperationContract]
        String GetOriginalFileName(string selectedItemPath);

        [OperationContract]
        void SetTenantSynced(string tenantId);

        [OperationContract]
        void SetTenantUnsynced(string tenantId);

        /// <summary>
        /// The action arrives as a plain int, so both sides must agree on what each number means.
        /// </summary>
        [OperationContract]
        void PerformContextMenuAction(int action, IEnumerable<string> paths);
    }
}
