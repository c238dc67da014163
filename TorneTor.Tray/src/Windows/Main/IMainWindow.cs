namespace TorneTor.Tray.Windows.Main
{
    /// <summary>
    /// The main window with the list of sync events, as the container binds it.
    /// </summary>
    public interface IMainWindow : IView
    {
    }
}
