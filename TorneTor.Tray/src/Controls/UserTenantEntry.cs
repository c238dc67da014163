/*
 * Groups one email's tenant entries, driving bulk selection and name filtering across them. The
 * group is visible when any of its tenants matches the filter. The derived sequences compare each
 * tenant's IsSynced with its IsSelected to find tenants that changed in either direction, and bulk
 * selection is allowed only when AllowSelection is true.
 */
using System.Collections.Generic;
using System.Linq;
using TorneTor.Rest.Clients.Tenant;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TorneTor.Tray.Controls
{
	public partial class UserTenantEntry : ObservableObject
	{
		public string Email { get; }
		public bool LogoutEnabled { get; }

		public TenantEntry[] UserTenants { get; }

		public bool AllowSelection { get; }

		[ObservableProperty]
		private bool isVisible;

		public bool HasTenants => UserTenants is not null && UserTenants.Length > 0; 

		/// <summary>
		/// Synced but now deselected; the next line is the reverse case, selected but not yet
		/// synced.
		/// </summary>
		public IEnumerable<TenantEntry> LoggedOutTenants => UserTenants.Where(n => n.IsSynced && !n.IsSelected);
        public IEnumerable<TenantEntry> LoggedInTenants => UserTenants.Where(n => !n.IsSynced && n.IsSelected);
		public IEnumerable<TenantEntry> SelectedTenants => UserTenants.Where(n => n.IsSelected);
		/// <summary>
		/// Also true for an empty array, since All returns true on an empty sequence.
		/// </summary>
		public bool HasLoggedOutAllTenants => UserTenants.All(n => !n.IsSelected);

        public UserTenantEntry(string email, bool logoutEnabled, TenantEntry[] userTenants, bool allowSelection)
        {
			Email = email;
			LogoutEnabled = logoutEnabled;
			UserTenants = userTenants;
			AllowSelection = allowSelection;
		}

        /// <summary>
        /// Selection is allowed only with more than one tenant, so userTenants must not be null
        /// here.
        /// </summary>
        public UserTenantEntry(string email, bool logoutEnabled, TenantEntry[] userTenants)
			: this(email, logoutEnabled, userTenants, userTenants.Length > 1)
        {
        }

        public void SelectAllVisibleTenants()
		{
			if (UserTenants is null || UserTenants.Length == 0 || !AllowSelection) return;

			// Disabled or filtered-out tenants keep their state. Each selection also deselects
			// that tenant's enabled duplicates, so if two enabled, visible duplicates are both in
			// the array, the later one ends selected.
			foreach (var tenantEntry in UserTenants)
			{
				if (tenantEntry.IsEnabled && tenantEntry.IsVisible)
					tenantEntry.IsSelected = true;
			}
		}

		public void DeselectAllVisibleTenants()
		{
			if (UserTenants is null || UserTenants.Length == 0 || !AllowSelection) return;

			foreach (var tenantEntry in UserTenants)
			{
				if (tenantEntry.IsEnabled && tenantEntry.IsVisible)
					tenantEntry.IsSelected = false;
			}
		}

		public void SetVisibilityByFilter(string searchFilter)
		{
			// The group stays visible if at least one tenant matches; for example, one match out
			// of three tenants keeps it visible.
			bool isVisible = false;
			foreach (var tenant in UserTenants)
			{
				tenant.SetVisibilityByFilter(searchFilter);
				if (tenant.IsVisible) isVisible = true;
			}

			this.IsVisible = isVisible;
		}

		/// <summary>
		/// Undoes filtering by showing every tenant and the group without changing any selection.
		/// </summary>
		public void ShowFull()
		{
			foreach (var tenant in UserTenants)
			{
				tenant.IsVisible = true;
			}
			this.IsVisible = true;
		}
	}
}
