namespace TorneTor.Tray.Windows.Dialog
{
    public interface IDataPathWindowViewModel : IViewModel
    {
        /// <summary>
        /// Null means the dialog closed without a result.
        /// </summary>
        bool? ShowDialog();
    }
}
