/*
 * Holds the tenant list and current tenant for the search tenant bubble, and broadcasts a
 * TenantSelectionChanged message only when the selection change did not come from this class.
 * LoadTenants, SelectTenant and Dispose change SelectedTenant with _suppressTenantSelectionEvent
 * set, which makes the selection-changed command a no-op.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

using TorneTor.Tray.Messaging;
using TorneTor.Tray.Windows.Search.Controls;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;

namespace TorneTor.Tray.Windows.Search
{
  public sealed partial class TenantBubbleViewModel : ObservableObject, ITenantBubbleViewModel, IDisposable
  {
    [ObservableProperty]
    SearchTenant _selectedTenant;

    /// <summary>
    /// While true, OnTenantSelectionChanged returns at once without messaging or setting
    /// UserChangedTenant.
    /// </summary>
    bool _suppressTenantSelectionEvent;
    public string UserId => SelectedTenant?.UserId;

    public bool HasTenant => SelectedTenant != null;
    public ObservableCollection<SearchTenant> SearchTenants { get; } = [];
    public bool UserChangedTenant { get; private set; }

    public void LoadTenants(IEnumerable<SearchTenant> tenants)
    {
      ArgumentNullException.ThrowIfNull(tenants);

      SearchTenants.Clear();
      foreach (SearchTenant tenant in tenants)
      {
        SearchTenants.Add(tenant);
      }

      // Empty input leaves no selection, so HasTenant and UserId turn false and null. Like
      // SelectTenant, a programmatic change that sends no notice.
      _suppressTenantSelectionEvent = true;
      SelectedTenant = SearchTenants.Count > 0 ? SearchTenants[0] : null;
      _suppressTenantSelectionEvent = false;
    }

    public bool UpdateOnScopeChange(Persistence.Registry.RegistryEntry scope)
    {
      if (scope == null)
      {
        return false;
      }

      return SelectTenant(scope.UserId);
    }

    /// <summary>
    /// Returns false for null or the current id. Otherwise, with tenants A and B and A selected,
    /// "B" selects B, and an unknown "Z" falls back to A but still returns true.
    /// </summary>
    public bool SelectTenant(string userId)
    {
      if (userId is null || userId == SelectedTenant?.UserId)
      {
        return false;
      }

      _suppressTenantSelectionEvent = true;
      SelectedTenant = SearchTenants.FirstOrDefault(o => o.UserId == userId) ?? (SearchTenants.Count > 0 ? SearchTenants[0] : null);
      _suppressTenantSelectionEvent = false;

      return true;
    }

    /// <summary>
    /// The view's code-behind runs this through the generated TenantSelectionChangedCommand.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    public Task OnTenantSelectionChanged()
    {
      if (_suppressTenantSelectionEvent)
      {
        return Task.CompletedTask;
      }

      UserChangedTenant = true;
      return WeakReferenceMessenger.Default.Send<TenantSelectionChanged>();
    }

    public void Dispose()
    {
      // The flag is left set, so any later selection change sends no message.
      _suppressTenantSelectionEvent = true;
      SearchTenants.Clear();
      SelectedTenant = null;
    }
  }
}
