namespace TorneTor.Tray.Windows.Dialog
{
    /// <summary>
    /// The progress dialog, as the container binds it.
    /// </summary>
    public interface IProgressDialogWindow : IView
    {
    }
}
