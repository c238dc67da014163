namespace TorneTor.Tray.Windows.Dialog
{
    /// <summary>
    /// The input dialog, as the container binds it.
    /// </summary>
    public interface IInputDialogWindow : IView
    {
    }
}
