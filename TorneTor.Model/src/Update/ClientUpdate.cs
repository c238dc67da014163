namespace TorneTor.Model.Update;

/// <summary>
/// An update offered to this client. A critical update (the installed version is below the minimum
/// supported one) may be postponed for a few days after it was first seen; after that it is forced.
/// </summary>
public class ClientUpdate
{
    /// <summary>
    /// Days a critical update may be postponed, counted from the day it was first seen.
    /// </summary>
    public const int CRITICAL_UPDATE_GRACE_DAYS = 7;

    public UpdateInfo Info { get; private init; }

    public bool IsCritical { get; private init; }

    /// <summary>
    /// True for a critical update whose grace days are used up: it can no longer be declined.
    /// </summary>
    public bool ForceUpdate { get; private init; }

    /// <summary>
    /// Days left before a critical update is forced; 0 once it is forced. Only meaningful when
    /// IsCritical is true.
    /// </summary>
    public int DaysLeftToUpdate { get; private init; }

    public bool ShowRebootNotification { get; private init; }

    /// <summary>
    /// daysPending counts the days since the critical update was first seen; e.g. 3 gives 4 days
    /// left, 7 or more forces the update.
    /// </summary>
    public static ClientUpdate FromInfo(UpdateInfo info, bool isCritical, int daysPending)
    {
        int daysLeft = Math.Max(0, CRITICAL_UPDATE_GRACE_DAYS - daysPending);
        return new ClientUpdate
        {
            Info = info,
            IsCritical = isCritical,
            ForceUpdate = isCritical && daysLeft == 0,
            DaysLeftToUpdate = daysLeft,
            ShowRebootNotification = info.RequiresReboot
        };
    }

    /// <summary>
    /// True when the remote version is higher than the installed one, compared part by part as
    /// numbers ("1.10.0" is newer than "1.9.3"). A version that can't be read gives false, so no
    /// update is offered.
    /// </summary>
    public static bool IsNewerThan(string installedVersion, string remoteVersion)
    {
        if (!Version.TryParse(installedVersion, out var installed) || !Version.TryParse(remoteVersion, out var remote))
        {
            return false;
        }

        return Normalize(remote) > Normalize(installed);
    }

    /// <summary>
    /// True when the installed version is below the minimum supported version. No (or an
    /// unreadable) minimum means no update is critical.
    /// </summary>
    public static bool IsCriticalUpdate(string minSupportedVersion, string installedVersion)
    {
        if (!Version.TryParse(minSupportedVersion, out var minSupported) || !Version.TryParse(installedVersion, out var installed))
        {
            return false;
        }

        return Normalize(installed) < Normalize(minSupported);
    }

    /// <summary>
    /// Missing parts count as 0, so "1.2" equals "1.2.0.0".
    /// </summary>
    private static Version Normalize(Version version)
    {
        return new Version(version.Major, version.Minor, Math.Max(0, version.Build), Math.Max(0, version.Revision));
    }
}
