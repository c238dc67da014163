/*
 * Carries a question dialog's title, message, description and button texts, plus its base's
 * state-change options, and packs them into QuestionDialogSettings.
 */
using TorneTor.Utils.Dialog;

namespace TorneTor.Tray.Messaging
{
    public class ShowQuestionDialogWindow : ShowDialogWindow<QuestionDialogResult>
    {
        public string Description { get; }

        /// <summary>
        /// Null button texts are shown as the localized Yes and No.
        /// </summary>
        public string OkButtonText { get; }
        public string CancelButtonText { get; }

        public ShowQuestionDialogWindow()
        {
        }

        /// <summary>
        /// Only title, message and description are required; by default there is no state change
        /// and the buttons keep their default texts.
        /// </summary>
        public ShowQuestionDialogWindow(string title, string message, string description, bool allowStateChange = false, string stateChangeLabel = null, bool requiresPositiveState = false, string okButtonText = null, string cancelButtonText = null)
            : base(title, message, allowStateChange, stateChangeLabel, requiresPositiveState)
        {
            Description = description;
            OkButtonText = okButtonText;
            CancelButtonText = cancelButtonText;
        }

        public QuestionDialogSettings ToSettings()
        {
            // Arguments go by position, so this order must match QuestionDialogSettings'
            // constructor.
            return new QuestionDialogSettings(this.Title, this.Message, this.Description, this.AllowStateChange, this.StateChangeLabel, this.RequiresPositiveState, this.OkButtonText, this.CancelButtonText);
        }
    }
}
