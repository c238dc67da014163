/*
 * Checks how "unregister provider" handles bad or missing arguments, using UtilityKernel's
 * recording storage provider to see that nothing is unregistered. Errors are read from the
 * SyncClientUtils logger and the missing-SID warning from UnregisterProviderCommand's.
 */
using log4net.Core;
using TorneTor.Utility;

namespace TorneTor.Tests.Utility;

[Collection(UtilityCollection.NAME)]
public class UnregisterProviderCommandTests
{
    private readonly UtilityLog _log;

    public UnregisterProviderCommandTests(UtilityLog log)
    {
        _log = log;
        _log.Clear();
    }

    /// <summary>
    /// The expected error comes first and the command line follows through params; blank includes
    /// whitespace-only values.
    /// </summary>
    [Theory]
    [InlineData("The --providerName option requires a non-empty value.", "unregister", "provider", "--providerName", "")]
    [InlineData("The --providerName option requires a non-empty value.", "unregister", "provider", "-p", "  ")]
    [InlineData("The --accountName option requires a non-empty value.", "unregister", "provider", "-p", "Acme", "-a", " ")]
    [InlineData("The --userSID option requires a non-empty value.", "unregister", "provider", "-p", "Acme", "--userSID", "")]
    public async Task RefusesABlankValue(string error, params string[] args)
    {
        var kernel = UtilityKernel.Create();

        Assert.Equal(1, await kernel.RunAsync(args));

        Assert.Contains(error, _log.Messages(Level.Error, typeof(SyncClientUtils)));
        Assert.Empty(kernel.StorageProvider().UnregisteredIds);
    }

    [Fact]
    public async Task RequiresTheProviderName()
    {
        var kernel = UtilityKernel.Create();

        Assert.Equal(1, await kernel.RunAsync("unregister", "provider", "-a", "Work"));

        Assert.Contains(_log.Messages(Level.Error, typeof(SyncClientUtils)), o => o.Contains("--providerName"));
        Assert.Empty(kernel.StorageProvider().UnregisteredIds);
    }

    [Fact]
    public async Task WithoutAUserSidAndNoneForTheCurrentUserWarnsAndUnregistersNothing()
    {
        // Here the identity double answers null for the current user's SID.
        var kernel = UtilityKernel.Create(currentUserHasSid: false);

        // With no SID to compose an id from, the command still exits with 0 but unregisters
        // nothing and warns about --userSID.
        Assert.Equal(0, await kernel.RunAsync("unregister", "provider", "-p", "Acme"));

        Assert.Empty(kernel.StorageProvider().UnregisteredIds);
        Assert.Contains(_log.Messages(Level.Warn, typeof(UnregisterProviderCommand)), o => o.Contains("--userSID"));
    }
}
