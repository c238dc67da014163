/*
 * Declares the folder picker call and a record struct pairing the dialog result with the selected
 * path.
 */
using System.Windows.Forms;

namespace TorneTor.Tray.Resource
{
    public interface IFolderBrowserDialogResource
    {
        FolderBrowserDialogResult ShowFolderBrowserDialog(string initialSelectedPath);
    }

    public record struct FolderBrowserDialogResult(DialogResult Result, string SelectedPath);
}
