/*
 * Each test builds a fresh KeyConfigurationListViewModel with two entries, Search and Lock. It
 * replaces the static Notifications dialog hooks with lambdas that answer as the user would, then
 * runs one of an entry's commands. The checks read the entries' bindings and what the hooks
 * received. The hooks are static, so each test sets the ones it needs before executing a command,
 * and TestKernel's Dispose clears them.
 */
using TorneTor.Notification;
using TorneTor.Resource.Persistence;
using TorneTor.Resource.Settings;
using TorneTor.Service;
using TorneTor.Tests.Support;
using TorneTor.Tray.Controls;
using TorneTor.Utils.Dialog;
using Vanara.PInvoke;

namespace TorneTor.Tests.Tray;

/// <summary>
/// The hot-key list of the advanced settings: a new binding is taken from the key dialog, a
/// binding another action holds is taken over only when the user agrees, a common shortcut is
/// warned about, and the critical ones cannot be captured at all. The dialogs are the engine's UI
/// hooks, answered here as the user would.
/// </summary>
[Collection(EngineCollection.Name)]
public class KeyConfigurationTests
{
    /// <summary>
    /// Ctrl+Alt+U, held by Lock in every list that LoadList builds.
    /// </summary>
    private static readonly KeyBind LockKeys = new(User32.VK.VK_U, User32.HotKeyModifiers.MOD_CONTROL | User32.HotKeyModifiers.MOD_ALT);
    /// <summary>
    /// Ctrl+Alt+S, held by Search, which the conflict test tries to take for Lock.
    /// </summary>
    private static readonly KeyBind SearchKeys = new(User32.VK.VK_S, User32.HotKeyModifiers.MOD_CONTROL | User32.HotKeyModifiers.MOD_ALT);
    /// <summary>
    /// Ctrl+C, the common shortcut that brings up the warning and must not be among the forbidden
    /// bindings.
    /// </summary>
    private static readonly KeyBind Copy = new(User32.VK.VK_C, User32.HotKeyModifiers.MOD_CONTROL);
    /// <summary>
    /// Alt+F4, expected among the forbidden bindings passed to the key dialog.
    /// </summary>
    private static readonly KeyBind CloseApplication = new(User32.VK.VK_F4, User32.HotKeyModifiers.MOD_ALT);

    /// <summary>
    /// Builds a new list on each call, so each loop pass or test starts from the two original
    /// bindings; the actions do nothing.
    /// </summary>
    private static KeyConfigurationListViewModel LoadList(TestKernel engine)
    {
        var list = engine.Get<KeyConfigurationListViewModel>();
        list.Load(
        [
            new HotKeyConfiguration(Guid.NewGuid(), "Search", SearchKeys, () => { }),
            new HotKeyConfiguration(Guid.NewGuid(), "Lock", LockKeys, () => { })
        ]);
        return list;
    }

    [Fact]
    public void ABindingAnotherActionHoldsMovesOnlyWhenTheUserAgrees()
    {
        using var engine = new TestKernel();
        // Both answers run on the same kernel, and LoadList resets the bindings before each one.
        foreach (bool userAgrees in new[] { true, false })
        {
            var list = LoadList(engine);
            var lockEntry = list.GetEntryForKeyBind(LockKeys);
            var searchEntry = list.GetEntryForKeyBind(SearchKeys);
            string question = null;
            // The key dialog confirms SearchKeys, which Search already holds, so the question must
            // be asked.
            Notifications.ShowKeyConfigWindow = (_, _, _, _, _, _) => new KeyConfigDialogResult(true, SearchKeys);
            Notifications.ShowQuestionWindow = (_, _, description, _, _, _, _, _) =>
            {
                question = description;
                return new QuestionDialogResult(userAgrees, false);
            };

            lockEntry.ChangeButtonClickCommand.Execute(null);

            // The question must name the action that holds the binding.
            Assert.Contains("Search", question);
            Assert.Equal(SearchKeys, lockEntry.KeyBind);
            // Lock shows SearchKeys either way, and Search is cleared to None only when the user
            // agrees.
            Assert.Equal(userAgrees ? KeyBind.None : SearchKeys, searchEntry.KeyBind);
        }
    }

    [Fact]
    public void ACancelledDialogChangesNothingAndCriticalShortcutsCannotBeCaptured()
    {
        using var engine = new TestKernel();
        var list = LoadList(engine);
        var lockEntry = list.GetEntryForKeyBind(LockKeys);
        KeyBind[] forbidden = null;
        Notifications.ShowKeyConfigWindow = (_, _, initial, _, _, forbiddenKeyBinds) =>
        {
            // The sixth argument is the list of bindings the dialog refuses. The answer cancels,
            // so its SearchKeys must not be applied.
            forbidden = forbiddenKeyBinds;
            return new KeyConfigDialogResult(false, SearchKeys);
        };

        lockEntry.ChangeButtonClickCommand.Execute(null);

        Assert.Equal(LockKeys, lockEntry.KeyBind);
        Assert.Contains(CloseApplication, forbidden);
        Assert.DoesNotContain(Copy, forbidden);
    }

    [Fact]
    public async Task ACommonShortcutIsWarnedAboutUntilTheUserOptsOutAndIsStillTaken()
    {
        using var engine = new TestKernel();
        // The choice not to be warned again is a setting, kept in the database.
        await engine.Get<IPersistenceResource>().InitializeDbPersistenceAsync(engine.DatabasePath, CancellationToken.None);
        var settings = engine.Get<ISettingsResource>();
        settings.LoadSettings();
        var list = LoadList(engine);
        var lockEntry = list.GetEntryForKeyBind(LockKeys);
        int warnings = 0;
        Notifications.ShowKeyConfigWindow = (_, _, _, _, _, _) => new KeyConfigDialogResult(true, Copy);
        Notifications.ShowNotificationDialog = (severity, _, _, allowStateChange, _, _) =>
        {
            warnings++;
            Assert.Equal(NotificationSeverity.WARNING, severity);
            Assert.True(allowStateChange);
            // The user ticks "don't show again".
            return new DialogResult(true);
        };

        lockEntry.ChangeButtonClickCommand.Execute(null);
        Assert.Equal(Copy, lockEntry.KeyBind);
        // One warning dialog was shown, and ticking its box stored the opt-out in the settings.
        Assert.Equal(1, warnings);
        Assert.True(settings.DontShowCommonKeyBindWarning);

        // After clearing the binding, Copy is taken again without a second warning, because the
        // opt-out is now set.
        lockEntry.ClearButtonClickCommand.Execute(null);
        lockEntry.ChangeButtonClickCommand.Execute(null);
        Assert.Equal(Copy, lockEntry.KeyBind);
        Assert.Equal(1, warnings);
    }
}
