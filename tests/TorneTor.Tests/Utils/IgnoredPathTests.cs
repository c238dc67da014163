/*
 * Checks which paths count as ignored, with the registry swapped for an empty in-memory store and
 * the patterns reloaded before each test, so the defaults apply unless a test writes a policy
 * value. Tests share one collection, so xUnit never runs them in parallel with others that touch
 * this global state.
 */
using TorneTor.FileSystem.Util;
using TorneTor.Tests.Support;
using TorneTor.Utils;

namespace TorneTor.Tests.Utils;

[Collection(EngineCollection.Name)]
public class IgnoredPathTests : IDisposable
{
    public IgnoredPathTests()
    {
        // The store is swapped before reloading so the reload reads from the empty store.
        WindowsRegistryUtils.OverwriteRegistryIO(new InMemoryRegistryIO());
        FileNameUtils.ReloadPatterns();
    }

    public void Dispose()
    {
        // Reloading with an empty store leaves default patterns behind for later tests.
        WindowsRegistryUtils.OverwriteRegistryIO(new InMemoryRegistryIO());
        FileNameUtils.ReloadPatterns();
        WindowsRegistryUtils.OverwriteRegistryIO(null);
    }

    [Fact]
    public void DefaultPatternsMatchTheNameOrAnyFolderOnThePath()
    {
        Assert.True(Path.Combine("tenant", "~$report.docx").IsIgnored());
        Assert.True(Path.Combine("tenant", "THUMBS.DB").IsIgnored());
        Assert.True(Path.Combine("tenant", ".git", "config").IsIgnored());
        Assert.True(Path.Combine("tenant", "old.$1a2b3c4d.deleted").IsIgnored());
        // A .tmp inside the name is not enough to ignore it.
        Assert.False(Path.Combine("tenant", "report.tmp.docx").IsIgnored());
        Assert.False(Path.Combine("tenant", "report.docx").IsIgnored());
    }

    [Fact]
    public void AnAdministratorListReplacesTheDefaultsButNotTheBuiltInPatterns()
    {
        // The policy value lists patterns split by semicolons, with spaces around them.
        WindowsRegistryUtils.SetValueAtPoliciesHklmPath(AppEnvironmentUtils.REGISTRY_IGNORED_PATHS, "*.bak; *.log");
        FileNameUtils.ReloadPatterns();

        // Upper-case BAK still matches *.bak, so matching ignores case.
        Assert.True(Path.Combine("tenant", "data.BAK").IsIgnored());
        Assert.True(Path.Combine("tenant", "desktop.ini").IsIgnored());
        Assert.False(Path.Combine("tenant", "data.tmp").IsIgnored());
    }
}
