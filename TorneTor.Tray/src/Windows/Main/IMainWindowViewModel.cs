namespace TorneTor.Tray.Windows.Main
{
    /// <summary>
    /// The main window's view model; ShowAsync shows the window with the current sync events.
    /// </summary>
    public interface IMainWindowViewModel : IViewModel
    {
    }
}
