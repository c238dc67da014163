/*
 * Data path window view model shown as a dialog with a nullable result.
 */
namespace TorneTor.Tray.Windows.Dialog
{
    public partial interface IDataPathWindowViewModel : IViewModel
    {
        bool? ShowDialog();
    }
}
