namespace TorneTor.Tray.Messaging
{
    /// <summary>
    /// Asks the search window's view model to close the search window.
    /// </summary>
    public class CloseSearchWindow
    {
    }
}
