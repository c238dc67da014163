using CommunityToolkit.Mvvm.Messaging;
using TorneTor.Notification;
using TorneTor.Resource.Persistence;
using TorneTor.Resource.Settings;
using TorneTor.Tests.Support;
using TorneTor.Tray.Messaging;
using TorneTor.Tray.Resource;
using TorneTor.Utils;
using TorneTor.Utils.Dialog;

namespace TorneTor.Tests.Tray;

/// <summary>
/// The sync folder at the tray's start: the data path window is offered until a folder has been
/// confirmed once; afterwards a start only checks that the folder is still there. The window is
/// the window manager's message, answered here as the user would.
/// </summary>
[Collection(EngineCollection.Name)]
public class SyncDirSelectionTests
{
    private sealed class DataPathWindowAnswer
    {
        public int Shown { get; private set; }

        public DataPathWindowAnswer(bool userConfirms)
        {
            WeakReferenceMessenger.Default.Register<DataPathWindowAnswer, ShowDataPathWindow>(this, (window, message) =>
            {
                window.Shown++;
                message.Reply(userConfirms);
            });
        }

        public void Close() => WeakReferenceMessenger.Default.UnregisterAll(this);
    }

    private static async Task<ISettingsResource> StartAsync(TestKernel engine)
    {
        await engine.Get<IPersistenceResource>().InitializeDbPersistenceAsync(engine.DatabasePath, CancellationToken.None);
        var settings = engine.Get<ISettingsResource>();
        settings.LoadSettings();
        DataPathUtils.SyncBaseDir = Path.Combine(engine.DataDirectory, "Sync");
        return settings;
    }

    [Fact]
    public async Task AFirstStartWithoutAConfirmedFolderStopsAndOffersTheWindowAgain()
    {
        using var engine = new TestKernel();
        var settings = await StartAsync(engine);
        var window = new DataPathWindowAnswer(userConfirms: false);
        try
        {
            Assert.False(await engine.Get<SyncDirSelectionResource>().PromptInitialSyncDirSelectionAsync(CancellationToken.None));
            Assert.False(await engine.Get<SyncDirSelectionResource>().PromptInitialSyncDirSelectionAsync(CancellationToken.None));

            Assert.Equal(2, window.Shown);
            Assert.False(settings.DontShowDataPathWindowAutomatically);
        }
        finally
        {
            window.Close();
        }
    }

    [Fact]
    public async Task ALaterStartGoesOnWhileTheFolderIsThereAndAsksWhenItIsGone()
    {
        using var engine = new TestKernel();
        var settings = await StartAsync(engine);
        settings.DontShowDataPathWindowAutomatically = true;
        Directory.CreateDirectory(DataPathUtils.SyncBaseDir);
        var window = new DataPathWindowAnswer(userConfirms: false);
        var questions = new List<string>();
        Notifications.ShowQuestionWindow = (title, _, _, _, _, _, _, _) =>
        {
            questions.Add(title);
            // Neither "Change" nor, on the second question, "Quit".
            return new QuestionDialogResult(false, false);
        };
        try
        {
            Assert.True(await engine.Get<SyncDirSelectionResource>().PromptInitialSyncDirSelectionAsync(CancellationToken.None));
            Assert.Empty(questions);

            Directory.Delete(DataPathUtils.SyncBaseDir);
            Assert.False(await engine.Get<SyncDirSelectionResource>().PromptInitialSyncDirSelectionAsync(CancellationToken.None));

            // The user is told the folder is missing and asked to make sure before anything is
            // deleted; declining stops the start without the window.
            Assert.Equal(2, questions.Count);
            Assert.Equal(0, window.Shown);
        }
        finally
        {
            window.Close();
        }
    }
}
