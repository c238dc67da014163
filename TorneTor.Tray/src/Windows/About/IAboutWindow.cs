namespace TorneTor.Tray.Windows.About
{
    /// <summary>
    /// The about window, as the container binds it.
    /// </summary>
    public interface IAboutWindow : IView
    {
    }
}
