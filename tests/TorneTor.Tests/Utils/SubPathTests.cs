/*
 * Checks that IsSubPathOf matches folders by whole name, ignoring case, a trailing separator and
 * the extended path prefix.
 */
using TorneTor.Utils;

namespace TorneTor.Tests.Utils;

public class SubPathTests
{
    /// <summary>
    /// Prefixing the separator makes every test path rooted, for example P("sync", "team") gives
    /// /sync/team on Unix.
    /// </summary>
    private static string P(params string[] parts) => Path.DirectorySeparatorChar + Path.Combine(parts);

    [Fact]
    public void OnlyWholeFolderNamesCount()
    {
        Assert.True(P("sync", "team").IsSubPathOf(P("sync", "team", "a.txt")));
        // "team" must not match "teams" just because one name starts with the other.
        Assert.False(P("sync", "team").IsSubPathOf(P("sync", "teams", "a.txt")));
        Assert.False(P("sync", "team", "a").IsSubPathOf(P("sync", "team")));
    }

    [Fact]
    public void SamePathCountsIgnoringCaseTrailingSeparatorAndExtendedPrefix()
    {
        Assert.True(P("sync", "Team").IsSubPathOf(P("SYNC", "team") + Path.DirectorySeparatorChar));
        Assert.True(DataPathUtils.PrependExtendedPathPrefix(P("sync", "team")).IsSubPathOf(P("sync", "team", "a.txt")));
        // A path made only of a space is never under another path.
        Assert.False(P("sync").IsSubPathOf(" "));
    }
}
