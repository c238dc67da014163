/*
 * Tenant choice for search, displayed by its name but compared and hashed by UserId alone, so
 * entries with different names and the same UserId count as one.
 */
namespace TorneTor.Tray.Windows.Search.Controls;

public class SearchTenant
{
    public string TenantName { get; init; }

    public string UserId { get; init; }

    public override string ToString() {
        return TenantName;
    }

    public override int GetHashCode() {
        return UserId.GetHashCode();
    }

    public override bool Equals(object obj) {
        if (obj == null || this.GetType() != obj.GetType()) {
            return false;
        }

        return ((SearchTenant)obj).UserId == UserId;
    }
}
