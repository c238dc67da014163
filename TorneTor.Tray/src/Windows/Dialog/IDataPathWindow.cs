namespace TorneTor.Tray.Windows.Dialog
{
    /// <summary>
    /// The data path selection dialog, as the container binds it.
    /// </summary>
    public interface IDataPathWindow : IView
    {
    }
}
