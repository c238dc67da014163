/*
 * Shows a fatal error dialog from its settings and returns a question dialog result.
 */
using TorneTor.Utils.Dialog;

namespace TorneTor.Tray.Windows.Dialog
{
    public interface IFatalErrorDialogViewModel : IDialogBaseViewModel
    {
        QuestionDialogResult ShowDialog(FatalErrorDialogSettings settings);
    }
}
