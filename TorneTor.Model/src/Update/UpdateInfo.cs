using System.Globalization;

namespace TorneTor.Model.Update;

/// <summary>
/// The update index as served: the offered version, the oldest version still supported and the
/// localized entries keyed by culture name (e.g. "en-US" or "de").
/// </summary>
public class UpdateInfo
{
    public string Version;

    public string MinSupportedVersion;

    /// <summary>
    /// Set when installing this update needs a reboot to complete.
    /// </summary>
    public bool RequiresReboot;

    public Dictionary<string, LocalizedUpdateInfo> LocalizedUpdates;

    /// <summary>
    /// Looks for the current culture, then its language alone, then the same for the fallback
    /// culture; e.g. "de-AT" finds "de-AT", else "de", else "en-US", else "en". Culture names are
    /// compared case-insensitively. Null when none of them is present.
    /// </summary>
    public LocalizedUpdateInfo GetLocalizedUpdate(CultureInfo current, CultureInfo fallback)
    {
        if (LocalizedUpdates == null)
        {
            return null;
        }

        foreach (var culture in new[] { current, fallback })
        {
            if (culture == null)
            {
                continue;
            }

            var localizedUpdate = FindLocalizedUpdate(culture.Name) ?? FindLocalizedUpdate(culture.TwoLetterISOLanguageName);
            if (localizedUpdate != null)
            {
                return localizedUpdate;
            }
        }

        return null;
    }

    private LocalizedUpdateInfo FindLocalizedUpdate(string cultureName)
    {
        if (string.IsNullOrEmpty(cultureName))
        {
            return null;
        }

        return LocalizedUpdates
            .FirstOrDefault(o => string.Equals(o.Key, cultureName, StringComparison.OrdinalIgnoreCase))
            .Value;
    }
}
