/*
 * Generic request message carrying dialog text and state-change options. The recipient replies
 * with T, which must derive from DialogResult. Subclasses add their own fields and build settings
 * objects from these properties.
 */
using TorneTor.Utils.Dialog;

using CommunityToolkit.Mvvm.Messaging.Messages;

namespace TorneTor.Tray.Messaging {
    public class ShowDialogWindow<T> : RequestMessage<T> where T : DialogResult {

        public string Title { get; }

        public string Message { get; }

        public bool AllowStateChange { get; }
        public string StateChangeLabel { get; }
        public bool RequiresPositiveState { get; }


        /// <summary>
        /// Leaves the strings null and every flag false.
        /// </summary>
        public ShowDialogWindow() { }

        /// <summary>
        /// Only title and message are required; by default no state change is offered or required.
        /// </summary>
        public ShowDialogWindow(string title, string message, bool allowStateChange = false, string stateChangeLabel = null, bool requiresPositiveState = false) {
            Title = title;
            Message = message;
            AllowStateChange = allowStateChange;
            StateChangeLabel = stateChangeLabel;
            RequiresPositiveState = requiresPositiveState;
        }

    }
}
