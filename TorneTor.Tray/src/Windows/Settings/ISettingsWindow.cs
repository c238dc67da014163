namespace TorneTor.Tray.Windows.Settings
{
    /// <summary>
    /// The settings window, as the container binds it.
    /// </summary>
    public interface ISettingsWindow : IView
    {
    }
}
