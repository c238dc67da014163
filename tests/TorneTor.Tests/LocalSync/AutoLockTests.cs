using TorneTor.Tests.Support;
using TorneTor.Utils;
using Vanara.PInvoke;
using static Vanara.PInvoke.CldApi;

namespace TorneTor.Tests.LocalSync;

/// <summary>
/// Auto-lock: where an administrator turned it on for a program, a document that program opens
/// (the host's NOTIFY_FILE_OPEN_COMPLETION callback) is locked on the server by the auto-lock service.
/// </summary>
[Collection(EngineCollection.Name)]
public class AutoLockTests(ServerFixture server)
{
    [Fact]
    public async Task ADocumentOpenedByAnIncludedProgramIsLockedOnTheServer()
    {
        using var fast = new AppSettingsScope().Set("autoLockSyncInterval", "200").Set("autoLockHandleDelay", "100");
        using var sync = await LocalSyncSetup.StartAsync(server, beforeStart: _ =>
        {
            WindowsRegistryUtils.SetValueAtPoliciesHklmPath(AppEnvironmentUtils.REGISTRY_ENABLE_AUTOLOCK_FEATURE, "true");
            WindowsRegistryUtils.SetValueAtPoliciesHklmPath("OverrideEnableAutoLock", "true");
            // The program that opens the file is this one (CldApiHost passes this process).
            WindowsRegistryUtils.SetValueAtPoliciesHklmPath(AppEnvironmentUtils.REGISTRY_AUTO_LOCK_IMAGE_NAMES, Path.GetFileName(Environment.ProcessPath));
            return Task.CompletedTask;
        });
        string collection = await sync.CreateCollectionAsync("Auto");
        string documentId = await sync.UploadDocumentAsync(collection, "open.txt", "text");
        string document = sync.Open("TorneTor", "Auto", "open.txt");

        var parameters = new CF_CALLBACK_PARAMETERS();
        Assert.True(CldApiHost.Raise(document, CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_NOTIFY_FILE_OPEN_COMPLETION, in parameters).CallbackInvoked);

        Assert.True(await Poll.UntilAsync(async () =>
            (await sync.GetDocumentAsync(documentId)).GetProperty("locked-by").GetString() == sync.UserId));
    }
}
