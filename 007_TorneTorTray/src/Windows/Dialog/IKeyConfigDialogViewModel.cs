using TorneTor.Utils.Dialog;

namespace TorneTor.Tray.Windows.Dialog
{
    public interface IKeyConfigDialogViewModel : IViewModel
    {
        KeyConfigDialogResult ShowDialog(KeyConfigDialogSettings settings);
    }
}
