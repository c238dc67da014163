namespace TorneTor.Tray.Windows.Dialog
{
    /// <summary>
    /// The fatal error dialog, as the container binds it.
    /// </summary>
    public interface IFatalErrorDialogWindow : IView
    {
    }
}
