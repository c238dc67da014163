using TorneTor.Tray.Windows.Dialog;
using TorneTor.Utils.Dialog;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace TorneTor.Tray.Messaging
{
    /// <summary>
    /// Asks the window manager to show the error report dialog; the reply is the user's answer.
    /// </summary>
    public class ShowReportErrorDialogWindow : RequestMessage<ReportErrorDialogResult>
    {
        public ReportErrorDialogSettings Settings { get; }

        public ShowReportErrorDialogWindow()
        {
        }

        public ShowReportErrorDialogWindow(ReportErrorDialogSettings settings)
        {
            Settings = settings;
        }
    }
}
