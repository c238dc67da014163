namespace TorneTor.Tray.Windows.Dialog
{
    /// <summary>
    /// The question dialog, as the container binds it.
    /// </summary>
    public interface IQuestionDialogWindow : IView
    {
    }
}
