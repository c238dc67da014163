/*
 * Shows an error-report dialog from the given settings and returns its result.
 */
using TorneTor.Utils.Dialog;

namespace TorneTor.Tray.Windows.Dialog
{
    public interface IReportErrorDialogViewModel : IViewModel
    {
        ReportErrorDialogResult ShowDialog(ReportErrorDialogSettings settings);
    }
}
