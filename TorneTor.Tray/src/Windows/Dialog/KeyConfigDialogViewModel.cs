/*
 * Dialog for capturing a hot key binding. ShowDialog loads the key configuration view model with
 * the initial bind and the clear, confirm and forbidden key sets. It subscribes to that view
 * model's confirm-key event so pressing a confirm key closes the dialog with true, and it stops
 * the hot key service while the modal dialog is open. CreateResult starts the service again and
 * returns the captured HotKey along with the answer.
 */
using TorneTor.Service;
using TorneTor.Tray.Controls;
using TorneTor.Utils.Dialog;
using CommunityToolkit.Mvvm.ComponentModel;
using log4net;

namespace TorneTor.Tray.Windows.Dialog;

public sealed partial class KeyConfigDialogViewModel : DialogBaseViewModel, IKeyConfigDialogViewModel
{
    [ObservableProperty]
    private IKeyConfigurationViewModel _keyConfigViewModel;
    private readonly IHotKeyService _hotKeyService;
    private readonly ILog _logger = LogManager.GetLogger(typeof(KeyConfigDialogViewModel));

    public KeyConfigDialogViewModel(IKeyConfigurationViewModel keyConfigViewModel, IHotKeyService hotKeyService)
    {
        _keyConfigViewModel = keyConfigViewModel;
        _hotKeyService = hotKeyService;
    }

    public KeyConfigDialogResult ShowDialog(KeyConfigDialogSettings settings)
    {
        KeyConfigViewModel.Load(settings.InitialKeyBind, settings.ClearKeys, settings.ConfirmKeys, settings.ForbiddenKeyBinds);
        KeyConfigViewModel.OnConfirmKeyPressed += OnConfirmKeyPressed;

        // Any exception from stopping the service is swallowed, so the dialog still opens.
        try { _hotKeyService.Stop(); } catch { }
        _logger.Info($"Prompting user with key config '{settings.Title}' (Initial key bind: {settings.InitialKeyBind})");
        return (KeyConfigDialogResult)Show(settings);
    }

    private void OnConfirmKeyPressed() => SetResult(true);

    protected override DialogResult CreateResult(bool? dialogResult)
    {
        // Restarting happens in CreateResult, so the service is started again once the modal call
        // returns, whatever the user answered; failures are swallowed here too.
        try { _hotKeyService.Start(); } catch { }
        return new KeyConfigDialogResult(dialogResult ?? false, KeyConfigViewModel.HotKey);
    }
}
