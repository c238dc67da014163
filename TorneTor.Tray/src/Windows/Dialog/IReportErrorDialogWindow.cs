namespace TorneTor.Tray.Windows.Dialog
{
    /// <summary>
    /// The error report dialog, as the container binds it.
    /// </summary>
    public interface IReportErrorDialogWindow : IView
    {
    }
}
