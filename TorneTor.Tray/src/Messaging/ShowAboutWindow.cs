namespace TorneTor.Tray.Messaging
{
    /// <summary>
    /// Asks the window manager to open the about window, or to bring an open one forward.
    /// </summary>
    public class ShowAboutWindow
    {
    }
}
