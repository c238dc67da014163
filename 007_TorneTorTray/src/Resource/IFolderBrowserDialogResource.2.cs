namespace TorneTor.Tray.Resource
{
    public interface IFolderBrowserDialogResource
    {
        /// <summary>
        /// The initial path preselects a folder in the dialog.
        /// </summary>
        FolderBrowserDialogResult ShowFolderBrowserDialog(string initialSelectedPath);
    }
}
