/*
 * A disposable search tenant view model. It loads tenants, selects one by user id, updates on a
 * scope change, and reports whether a tenant is set or was changed by the user.
 */
using System;
using System.Collections.Generic;

using TorneTor.Persistence.Registry;

namespace TorneTor.Tray.Windows.Search
{
    public interface ITenantBubbleViewModel : IDisposable
    {
        string UserId { get; }

        bool HasTenant { get; }

        bool UserChangedTenant { get; }

        void LoadTenants(IEnumerable<Controls.SearchTenant> tenants);

        bool UpdateOnScopeChange(RegistryEntry scope);

        bool SelectTenant(string userId);
    }
}
