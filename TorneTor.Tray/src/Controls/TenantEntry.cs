/*
 * Represents one tenant as a selectable row that can be filtered by name. Selecting an entry first
 * clears IsSelected on every enabled entry in DuplicateSiblings, and disabled entries expose a
 * duplication tooltip.
 */
using System;
using TorneTor.Rest.Clients.Tenant;
using TorneTor.Localization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TorneTor.Tray.Controls
{
	public partial class TenantEntry : ObservableObject
	{
		private bool isSelected = false;
		public bool IsSelected
		{
			get => isSelected; set
			{
				// Only a true value triggers sibling deselection, so the siblings being set to
				// false do not recurse back into this entry.
				if (value) DeselectDuplicatesOnSelect();

				SetProperty(ref isSelected, value);

				isSelected = value;
			}
		}

		public bool IsSynced { get; set; }

		public bool IsEnabled { get; }

		[ObservableProperty]
		private bool isVisible;

		public string TooltipText => !this.IsEnabled ? Messages.TenantEntryTooltipDuplication : null;

		public TenantData Data { get; }

        public TenantEntry[] DuplicateSiblings { get; set; }

		public TenantEntry(TenantData data, bool existsLocally, bool isEnabled)
		{
			Data = data;
			IsEnabled = isEnabled;
			this.IsSynced = existsLocally;
			// Only enabled entries that already exist locally start selected; DuplicateSiblings is
			// still null here, so no sibling is touched.
			this.IsSelected = IsEnabled && IsSynced;
		}

		/// <summary>
		/// Case-insensitive substring match on the tenant name; an empty filter makes the entry
		/// visible.
		/// </summary>
		public void SetVisibilityByFilter(string searchFilter) => this.IsVisible = this.Data.Name.Contains(searchFilter, StringComparison.OrdinalIgnoreCase);

		private void DeselectDuplicatesOnSelect()
		{
			if (DuplicateSiblings is null) return;
			foreach (var item in this.DuplicateSiblings)
			{
				if (item.IsEnabled)
					item.IsSelected = false;
			}
        }
    }
}
