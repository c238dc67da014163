namespace TorneTor.Tray.Windows.Update
{
    /// <summary>
    /// The update window, as the container binds it.
    /// </summary>
    public interface IUpdateWindow : IView
    {
    }
}
