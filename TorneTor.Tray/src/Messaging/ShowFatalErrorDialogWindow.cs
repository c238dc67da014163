/*
 * Fatal-error dialog request whose recipient replies with a QuestionDialogResult, and whose
 * ToSettings passes on only ErrorText.
 */
using TorneTor.Utils.Dialog;

namespace TorneTor.Tray.Messaging {
    public class ShowFatalErrorDialogWindow : ShowDialogWindow<QuestionDialogResult> {

        public string ErrorText { get; }


        public ShowFatalErrorDialogWindow() { }

        /// <summary>
        /// Chains to the base parameterless constructor, so Title and Message stay null.
        /// </summary>
        public ShowFatalErrorDialogWindow(string errorText) {
            ErrorText = errorText;
        }

        public FatalErrorDialogSettings ToSettings() {
            return new FatalErrorDialogSettings(this.ErrorText);
        }

    }
}
