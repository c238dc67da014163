/*
 * Runs the utility's "pprint" command through UtilityKernel and checks what the recording DPAPI
 * double received, what the command logged, and the exit code, for both valid arguments and
 * refused ones.
 */
using System.Security.Cryptography;
using log4net.Core;
using TorneTor.Utility;

namespace TorneTor.Tests.Utility;

[Collection(UtilityCollection.NAME)]
public class PrintEncryptedStringCommandTests
{
    private readonly UtilityLog _log;

    public PrintEncryptedStringCommandTests(UtilityLog log)
    {
        _log = log;
        // The log is shared by the Utility collection, so it is cleared to hold only this test's
        // messages.
        _log.Clear();
    }

    [Theory]
    [InlineData(new[] { "pprint", "s3cret" }, DataProtectionScope.CurrentUser)]
    [InlineData(new[] { "pprint", "--scope", "LocalMachine", "s3cret" }, DataProtectionScope.LocalMachine)]
    [InlineData(new[] { "pprint", "s3cret", "-s", "CurrentUser" }, DataProtectionScope.CurrentUser)]
    public async Task PrintsTheValueAsDpapiProtectsItInTheGivenScope(string[] args, DataProtectionScope scope)
    {
        var kernel = UtilityKernel.Create();

        Assert.Equal(0, await kernel.RunAsync(args));

        // No --scope gives CurrentUser, and the scope option may come before or after the value.
        Assert.Equal([("s3cret", scope)], kernel.DataProtection().Protected);
        // "protected-1" is what the double returns for its first call, so the command logs the
        // protected value at Info.
        Assert.Equal(["protected-1"], _log.Messages(Level.Info, typeof(PrintEncryptedStringCommand)));
    }

    [Theory]
    [InlineData("pprint")]
    [InlineData("pprint", "a", "b")]
    [InlineData("pprint", "--scope", "Everyone", "s3cret")]
    public async Task RefusesAMissingOrSecondValueAndAnUnknownScope(params string[] args)
    {
        var kernel = UtilityKernel.Create();

        // A refused command exits with 1, protects nothing and leaves an error under the
        // SyncClientUtils logger.
        Assert.Equal(1, await kernel.RunAsync(args));

        Assert.Empty(kernel.DataProtection().Protected);
        Assert.Contains(_log.Messages(Level.Error, typeof(SyncClientUtils)), o => o.Length > 0);
    }
}
