namespace TorneTor.Tray.Windows.Debug
{
    /// <summary>
    /// The placeholder debug window, as the container binds it.
    /// </summary>
    public interface IPlaceholderDebugWindow : IView
    {
    }
}
