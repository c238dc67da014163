namespace TorneTor.Tray.Windows.Dialog
{
    /// <summary>
    /// The collection folder browser dialog, as the container binds it.
    /// </summary>
    public interface ICollectionFolderBrowserWindow : IView
    {
    }
}
