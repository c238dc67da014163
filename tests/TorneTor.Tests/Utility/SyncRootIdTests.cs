namespace TorneTor.Tests.Utility;

/// <summary>
/// The id "unregister provider" asks the shell to unregister: provider, user SID and account,
/// joined by "!", as the root was registered.
/// </summary>
[Collection(UtilityCollection.NAME)]
public class SyncRootIdTests
{
    public SyncRootIdTests(UtilityLog log)
    {
        log.Clear();
    }

    [Theory]
    [InlineData(new[] { "unregister", "provider", "-p", "Acme", "-a", "Work", "-u", "S-1-5-21-7" }, "Acme!S-1-5-21-7!Work")]
    [InlineData(new[] { "unregister", "provider", "--providerName", "Acme", "--userSID", "S-1-5-21-7" }, "Acme!S-1-5-21-7!Default")]
    [InlineData(new[] { "unregister", "provider", "-p", "Acme", "--accountName", "Work" }, "Acme!" + UtilityKernel.CURRENT_USER_SID + "!Work")]
    public async Task IsComposedFromProviderUserSidAndAccount(string[] args, string syncRootId)
    {
        var kernel = UtilityKernel.Create();

        Assert.Equal(0, await kernel.RunAsync(args));

        Assert.Equal([syncRootId], kernel.StorageProvider().UnregisteredIds);
    }
}
