/*
 * Shows the key configuration dialog from its settings and returns its result.
 */
using TorneTor.Utils.Dialog;

namespace TorneTor.Tray.Windows.Dialog
{
    public interface IKeyConfigDialogViewModel : IDialogBaseViewModel
    {
        KeyConfigDialogResult ShowDialog(KeyConfigDialogSettings settings);
    }
}
