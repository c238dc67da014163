/*
 * Fatal error dialog that adds an error text to the shared dialog flow and logs when it is shown
 * and when it is answered. CreateResult reads a null view result as false and pairs it with the
 * checkbox state in a QuestionDialogResult, which the cast in ShowDialog relies on.
 */
using TorneTor.Localization;
using log4net;
using TorneTor.Utils.Dialog;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TorneTor.Tray.Windows.Dialog;

public sealed partial class FatalErrorDialogViewModel : DialogBaseViewModel, IFatalErrorDialogViewModel
{
    [ObservableProperty]
    private string _errorText;

    private readonly ILog _logger = LogManager.GetLogger(typeof(FatalErrorDialogViewModel));

    public QuestionDialogResult ShowDialog(FatalErrorDialogSettings settings)
    {
        ErrorText = settings.ErrorText;
        _logger.Info("Showing fatal error dialog to user.");
        return (QuestionDialogResult)Show(settings);
    }

    protected override DialogResult CreateResult(bool? dialogResult)
    {
        _logger.Info($"User responded '{dialogResult ?? false}' to fatal error dialog.");
        return new QuestionDialogResult(dialogResult ?? false, StateChangeChecked);
    }

    /// <summary>
    /// Cancel closes the dialog with false, which CreateResult records as a negative answer.
    /// </summary>
    [RelayCommand]
    private void OnCancelButtonClick() => SetResult(false);
}
