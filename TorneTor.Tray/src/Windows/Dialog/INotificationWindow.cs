namespace TorneTor.Tray.Windows.Dialog
{
    /// <summary>
    /// The notification dialog, as the container binds it.
    /// </summary>
    public interface INotificationWindow : IView
    {
    }
}
