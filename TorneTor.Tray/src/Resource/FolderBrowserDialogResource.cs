/*
 * Shows a modal Windows Forms folder picker preset to the given path. It returns the dialog result
 * together with the chosen path only when the user confirmed with OK; any other result, such as
 * Cancel, carries a null path.
 */
using System.Windows.Forms;

namespace TorneTor.Tray.Resource
{
    internal class FolderBrowserDialogResource : IFolderBrowserDialogResource
    {
        public FolderBrowserDialogResult ShowFolderBrowserDialog(string initialSelectedPath)
        {
            FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog()
            {
                SelectedPath = initialSelectedPath
            };

            DialogResult result = folderBrowserDialog.ShowDialog();

            return result != DialogResult.OK
                ? new FolderBrowserDialogResult(result, null) : new FolderBrowserDialogResult(result, folderBrowserDialog.SelectedPath);
        }
    }
}
