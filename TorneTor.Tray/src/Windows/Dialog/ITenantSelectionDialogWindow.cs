namespace TorneTor.Tray.Windows.Dialog
{
    /// <summary>
    /// The tenant selection dialog, as the container binds it.
    /// </summary>
    public interface ITenantSelectionDialogWindow : IView
    {
    }
}
