namespace TorneTor.Tray.Messaging
{
    /// <summary>
    /// Asks the settings window's view model to close the settings window.
    /// </summary>
    public class CloseSettingsWindow
    {
    }
}
