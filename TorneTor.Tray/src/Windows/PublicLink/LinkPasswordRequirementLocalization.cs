/*
 * Turns an array of requirement keys into one comma-separated line of localized texts, skipping
 * any key it does not know.
 */
using System.Collections.Generic;
using System.Linq;
using TorneTor.Localization;

namespace TorneTor.Tray.Windows.PublicLink;

public static class LinkPasswordRequirementLocalization
{
    /// <summary>
    /// Keys are matched exactly, so a key such as "Uppercase" is not found and is dropped.
    /// </summary>
    private static readonly Dictionary<string, string> _localizedRequirements = new()
    {
        { "uppercase", Messages.LinkPasswordRequirementUpperCase },
        { "lowercase", Messages.LinkPasswordRequirementLowerCase },
        { "digit", Messages.LinkPasswordRequirementDigit },
        { "special", Messages.LinkPasswordRequirementSpecial },
    };

    public static string GetLocalizedRequirements(string[] requirements) {
        var localized = requirements
            .Select(o => _localizedRequirements.GetValueOrDefault(o))
            .Where(o => o != null)
            .ToArray();

        // An empty array, or one with only unknown keys, gives the literal "None"; {"digit", "x"}
        // gives just the digit text.
        if (localized.Length == 0) {
            return "None";
        }

        return string.Join(", ", localized);
    }
}
