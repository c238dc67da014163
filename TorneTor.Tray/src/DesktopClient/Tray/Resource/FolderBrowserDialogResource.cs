/*
 * Shows a modal folder picker preset to the given path and returns the dialog result, with the
 * chosen path only when the user confirmed with OK and null otherwise.
 */
using System.Windows.Forms;

namespace DesktopClient.Tray.Resource
{
    class FolderBrowserDialogResource : IFolderBrowserDialogResource
    {
        public FolderBrowserDialogResult ShowFolderBrowserDialog(string initialSelectedPath)
        {
            var dialog = new FolderBrowserDialog { SelectedPath = initialSelectedPath };
            var result = dialog.ShowDialog();
            if(result != DialogResult.OK)
            {
                return new FolderBrowserDialogResult(result, null);
            }
            return new FolderBrowserDialogResult(result, dialog.SelectedPath);
        }
    }
}
