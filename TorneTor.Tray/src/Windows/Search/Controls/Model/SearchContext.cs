/*
 * Holds the inputs of one search so that two searches compare by value: query, user, order, mode
 * and scope, with the scope judged only by its Id. Equal contexts produce equal hash codes, so a
 * context can key a dictionary or set.
 */
using TorneTor.Model.Document;
using TorneTor.Persistence.Registry;
using TorneTor.Resource.Search;

namespace TorneTor.Tray.Windows.Search.Controls.Model;

internal class SearchContext
{
    public string Query { get; init; }
    public string UserId { get; init; }
    public SearchOrder Order { get; init; }
    public SearchMode Mode { get; init; }
    public RegistryEntry Scope { get; init; }

    /// <summary>
    /// A null Query, UserId or Scope adds nothing to the hash, which matches Equals treating two
    /// nulls as equal.
    /// </summary>
    public override int GetHashCode() {
        int hash = 17;

        if (Query != null) {
            hash = hash * 23 + Query.GetHashCode();
        }

        if (UserId != null) {
            hash = hash * 23 + UserId.GetHashCode();
        }

        if (Scope != null) {
            hash = hash * 23 + Scope.Id.GetHashCode();
        }

        hash = hash * 23 + Order.GetHashCode();
        hash = hash * 23 + Mode.GetHashCode();

        return hash;
    }

    public override bool Equals(object obj) {
        if (obj == null || this.GetType() != obj.GetType()) {
            return false;
        }

        var o = (SearchContext)obj;

        return o.UserId == UserId &&
               o.Query == Query &&
               o.Order == Order &&
               o.Mode == Mode &&
               o.Scope?.Id == Scope?.Id;
    }
}
