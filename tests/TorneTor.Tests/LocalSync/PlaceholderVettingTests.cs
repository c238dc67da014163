/*
 * Raises NOTIFY_DELETE and NOTIFY_RENAME callbacks on placeholders through CldApiHost and reads
 * the status the engine completes them with. The delete and rename tests each expect success for a
 * document under a collection and STATUS_CLOUD_FILE_NOT_SUPPORTED for the tenant folder. Services
 * stay stopped, so only the engine's vetting answer is checked.
 */
using TorneTor.CloudFilterAPI;
using TorneTor.Tests.Support;
using Vanara.PInvoke;
using static Vanara.PInvoke.CldApi;

namespace TorneTor.Tests.LocalSync;

/// <summary>
/// Explorer's deletes and renames of placeholders, vetted by the engine's Cloud Filter callbacks
/// (NOTIFY_DELETE, NOTIFY_RENAME) as the host raises them. What an allowed delete or rename then
/// does on the server goes through the watcher, whose placeholder reads (Kernel32) run on Windows only.
/// </summary>
[Collection(EngineCollection.Name)]
public class PlaceholderVettingTests(ServerFixture server)
{
    /// <summary>
    /// The host first reports whether a callback ran, and then the engine completes it later. If
    /// polling ends without a status, null is returned, and the caller's equality check fails.
    /// </summary>
    private static async Task<NTStatus?> AnswerAsync(CldApiHost.TransferReport report)
    {
        Assert.True(report.CallbackInvoked);
        await Poll.UntilAsync(() => report.LastCompletionStatus != null);
        return report.LastCompletionStatus;
    }

    private static Task<NTStatus?> DeleteAsync(string path)
    {
        // A plain delete with no flags set.
        var parameters = new CF_CALLBACK_PARAMETERS { Delete = new() { Flags = CF_CALLBACK_DELETE_FLAGS.CF_CALLBACK_DELETE_FLAG_NONE } };
        return AnswerAsync(CldApiHost.Raise(path, CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_NOTIFY_DELETE, in parameters));
    }

    private static Task<NTStatus?> RenameAsync(string path, string newName)
    {
        // Both paths are marked in scope, and the target lies in the same directory, so the engine
        // sees a rename inside the sync root rather than a move out of it.
        var parameters = new CF_CALLBACK_PARAMETERS
        {
            Rename = new()
            {
                Flags = CF_CALLBACK_RENAME_FLAGS.CF_CALLBACK_RENAME_FLAG_SOURCE_IN_SCOPE | CF_CALLBACK_RENAME_FLAGS.CF_CALLBACK_RENAME_FLAG_TARGET_IN_SCOPE,
                TargetPath = Path.Combine(Path.GetDirectoryName(path)!, newName)
            }
        };
        return AnswerAsync(CldApiHost.Raise(path, CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_NOTIFY_RENAME, in parameters));
    }

    [Fact]
    public async Task DeletingAnOwnDocumentIsAllowedAndDeletingTheTenantFolderIsRefused()
    {
        // startServices false leaves the watcher off, so an allowed delete changes nothing on the
        // server.
        using var sync = await LocalSyncSetup.StartAsync(server, startServices: false);
        string collection = await sync.CreateCollectionAsync("Vetting");
        await sync.UploadDocumentAsync(collection, "own.txt", "mine");
        string document = sync.Open("TorneTor", "Vetting", "own.txt");

        Assert.Equal(NTStatus.STATUS_SUCCESS, await DeleteAsync(document));
        // The tenant folder is refused with the Cloud Filter status, not a generic failure.
        Assert.Equal(CFNTStatus.STATUS_CLOUD_FILE_NOT_SUPPORTED, await DeleteAsync(sync.Open("TorneTor")));
    }

    [Fact]
    public async Task RenamingADocumentIsAllowedAndRenamingTheTenantFolderIsRefused()
    {
        using var sync = await LocalSyncSetup.StartAsync(server, startServices: false);
        string collection = await sync.CreateCollectionAsync("Renames");
        await sync.UploadDocumentAsync(collection, "old.txt", "text");
        string document = sync.Open("TorneTor", "Renames", "old.txt");

        Assert.Equal(NTStatus.STATUS_SUCCESS, await RenameAsync(document, "new.txt"));
        Assert.Equal(CFNTStatus.STATUS_CLOUD_FILE_NOT_SUPPORTED, await RenameAsync(sync.Open("TorneTor"), "Other"));
    }
}
