/*
 * Shows an input dialog from its settings and returns its result.
 */
using TorneTor.Utils.Dialog;

namespace TorneTor.Tray.Windows.Dialog
{
    public interface IInputDialogViewModel : IDialogBaseViewModel
    {
        InputDialogResult ShowDialog(InputDialogSettings settings);
    }
}
