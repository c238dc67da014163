/*
 * Shows a progress dialog with a title, a message, a range that defaults to 0 to 100 and an
 * optional dispatcher, returning a ProgressBeacon.
 */
using TorneTor.Utils;
using System.Windows.Threading;

namespace TorneTor.Tray.Windows.Dialog
{
    public interface IProgressDialogViewModel : IViewModel
    {
        ProgressBeacon Show(string title, string progressMessage, double progressMin = 0, double progressMax = 100, Dispatcher dispatcher = null);
    }
}
