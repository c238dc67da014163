using System.Windows.Threading;
using TorneTor.Utils;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace TorneTor.Tray.Messaging
{
    /// <summary>
    /// Asks the window manager to show a progress dialog; the reply is the beacon through which
    /// progress is reported and the dialog closed.
    /// </summary>
    public class ShowProgressDialogWindow : RequestMessage<ProgressBeacon>
    {
        public string Title { get; }

        public string ProgressMessage { get; }

        public double MinProgress { get; }

        public double MaxProgress { get; }

        /// <summary>
        /// The dispatcher the beacon reports through.
        /// </summary>
        public Dispatcher Dispatcher { get; }

        public ShowProgressDialogWindow()
        {
        }

        public ShowProgressDialogWindow(string title, string progressMessage, double minProgress, double maxProgress, Dispatcher dispatcher)
        {
            Title = title;
            ProgressMessage = progressMessage;
            MinProgress = minProgress;
            MaxProgress = maxProgress;
            Dispatcher = dispatcher;
        }
    }
}
