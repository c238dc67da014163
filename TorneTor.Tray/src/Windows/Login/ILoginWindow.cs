namespace TorneTor.Tray.Windows.Login
{
    /// <summary>
    /// The login window, as the container binds it.
    /// </summary>
    public interface ILoginWindow : IView
    {
    }
}
