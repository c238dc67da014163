/*
 * Checks ClientUpdate's version comparisons, the grace period of a critical update, and how
 * GetLocalizedUpdate picks release notes by culture.
 */
using System.Globalization;
using TorneTor.Model.Update;

namespace TorneTor.Tests.Model;

public class ClientUpdateTests
{
    [Fact]
    public void VersionsAreComparedPartByPartAsNumbers()
    {
        // 10 beats 9 as a number, although "1.10" sorts before "1.9" as text.
        Assert.True(ClientUpdate.IsNewerThan("1.9.3", "1.10.0"));
        Assert.False(ClientUpdate.IsNewerThan("1.10.0", "1.9.3"));
        Assert.False(ClientUpdate.IsNewerThan("1.2", "1.2.0.0"));
        // An unparsable version gives false instead of throwing.
        Assert.False(ClientUpdate.IsNewerThan("1.2.0", "not a version"));

        // Here the first argument is the higher one, the reverse of IsNewerThan above; null or
        // equal versions are not critical.
        Assert.True(ClientUpdate.IsCriticalUpdate("2.0.0", "1.99.5"));
        Assert.False(ClientUpdate.IsCriticalUpdate("2.0", "2.0.0.0"));
        Assert.False(ClientUpdate.IsCriticalUpdate(null, "1.0.0"));
    }

    [Fact]
    public void ACriticalUpdateIsForcedOnceItsGraceDaysAreUsedUp()
    {
        var info = new UpdateInfo { Version = "2.0.0", MinSupportedVersion = "2.0.0" };

        var early = ClientUpdate.FromInfo(info, true, 3);
        Assert.False(early.ForceUpdate);
        // With 3 days used, DaysLeftToUpdate is CRITICAL_UPDATE_GRACE_DAYS - 3, and a "no" answer
        // only declines the update.
        Assert.Equal(ClientUpdate.CRITICAL_UPDATE_GRACE_DAYS - 3, early.DaysLeftToUpdate);
        Assert.True(new ClientUpdateDialogResult(false, early).UpdateDeclined);
        Assert.False(new ClientUpdateDialogResult(false, early).ForcedUpdateDeclined);

        // Two days past the grace period, the update is forced and DaysLeftToUpdate stops at 0
        // instead of going negative.
        var late = ClientUpdate.FromInfo(info, true, ClientUpdate.CRITICAL_UPDATE_GRACE_DAYS + 2);
        Assert.True(late.ForceUpdate);
        Assert.Equal(0, late.DaysLeftToUpdate);
        // A null answer to a forced update counts as declining it.
        Assert.True(new ClientUpdateDialogResult(null, late).ForcedUpdateDeclined);
        Assert.False(new ClientUpdateDialogResult(true, late).ForcedUpdateDeclined);

        // With the second argument false, the update is not forced even after 30 days.
        Assert.False(ClientUpdate.FromInfo(info, false, 30).ForceUpdate);
        Assert.False(ClientUpdateDialogResult.NoUpdate.UpdateDeclined);
    }

    [Fact]
    public void TheLocalizedUpdateFallsBackFromCultureToLanguageToTheFallbackCulture()
    {
        var german = new LocalizedUpdateInfo { ReleaseNotes = "de" };
        var english = new LocalizedUpdateInfo { ReleaseNotes = "en" };
        var info = new UpdateInfo
        {
            Version = "2.0.0",
            LocalizedUpdates = new Dictionary<string, LocalizedUpdateInfo> { ["de"] = german, ["EN-us"] = english }
        };
        var fallback = new CultureInfo("en-US");

        // de-AT has no entry of its own and falls back to its language, "de".
        Assert.Same(german, info.GetLocalizedUpdate(new CultureInfo("de-AT"), fallback));
        // fr-FR and fr are absent, so the fallback en-US is used; it matches the key "EN-us"
        // although the dictionary uses the default case-sensitive comparer.
        Assert.Same(english, info.GetLocalizedUpdate(new CultureInfo("fr-FR"), fallback));
        // If neither the culture nor the fallback matches, the result is null, not some other
        // entry.
        Assert.Null(info.GetLocalizedUpdate(new CultureInfo("fr-FR"), new CultureInfo("it-IT")));
    }
}
