/*
 * Builds the SET list of an SQL UPDATE from tracked property changes.
 */
using TorneTor.Model.ChangeTracking;

namespace TorneTor.Persistence.Extensions;

public static class PropertyChangeTrackerExtensions
{
    public static string CreateSqlUpdateFields(this PropertyChangeTracker self)
    {
        var fields = new List<string>();
        fields.AddRange(self.DefaultChanges.Select(p => p.Key + " = @" + p.Key));
        // Flag changes are inlined as literals, for example "Flags = (Flags & ~4) | 1". Plain
        // changes become @-parameters.
        fields.AddRange(
            self.FlagsChanges.Select(o => $"{o.Key} = ({o.Key} & ~{o.Value.BitsRemoved}) | {o.Value.BitsAdded}"));
        return string.Join(", ", fields);
    }
}
