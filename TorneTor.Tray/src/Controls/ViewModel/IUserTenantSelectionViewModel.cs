/*
 * Contract for choosing tenants per user: load asynchronously or from a preselection, validate and
 * read the current selection, then apply it and get back success and whether tenants were
 * affected.
 */
using TorneTor.Rest.Clients.Tenant;
using TorneTor.Tray.Controls.Model;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTor.Tray.Controls.ViewModel
{
    public interface IUserTenantSelectionViewModel : IDisposable
    {
        Task LoadAsync(UserTenantSelectionSettings controlSettings, CancellationToken cToken);

        void LoadPreselection(UserTenantSelectionSettings controlSettings, TenantData[] tenants);

        Task<ApplySelectionResult> ApplyCurrentTenantSelectionAsync(CancellationToken cToken);

        TenantData[] GetCurrentlySelectedTenantData();

        bool ValidateCurrentTenantSelection();

        bool IsLogoutEnabled { get; }

        /// <summary>
        /// MemberNotNull on the setter tells the nullable analysis that _users is non-null after
        /// assignment.
        /// </summary>
        System.ComponentModel.BindingList<UserTenantEntry> Users { get; [System.Diagnostics.CodeAnalysis.MemberNotNull("_users")] set; }

        bool IsLoginEnabled { get; set; }
    }
}
