namespace TorneTor.Tray.Windows.Dialog
{
    /// <summary>
    /// The key configuration dialog, as the container binds it.
    /// </summary>
    public interface IKeyConfigDialogWindow : IView
    {
    }
}
