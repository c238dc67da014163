/*
 * Input dialog request that adds a description, starting text and an optional validator to the
 * base fields. ToSettings copies all eight values into an InputDialogSettings in the same order
 * the constructor takes them.
 */
using System;

using TorneTor.Utils.Dialog;

namespace TorneTor.Tray.Messaging {
    public class ShowInputDialogWindow : ShowDialogWindow<InputDialogResult> {

        public string Description { get; }

        public string InitialInputValue { get; }

        /// <summary>
        /// Null unless a validator is passed in; the settings object receives the same delegate.
        /// </summary>
        public Func<string, bool> InputValidator { get; }


        /// <summary>
        /// Leaves every property null or false, including the validator.
        /// </summary>
        public ShowInputDialogWindow() { }

        public ShowInputDialogWindow(string title, string message, string description, string initialInputValue, Func<string, bool> inputValidator = null, bool allowStateChange = false, string stateChangeLabel = null, bool requiresPositiveState = false)
            : base(title, message, allowStateChange, stateChangeLabel, requiresPositiveState) {
            Description = description;
            InitialInputValue = initialInputValue;
            InputValidator = inputValidator;
        }

        public InputDialogSettings ToSettings() {
            return new InputDialogSettings(this.Title, this.Message, this.Description, this.InitialInputValue, this.InputValidator, this.AllowStateChange, this.StateChangeLabel, this.RequiresPositiveState);
        }

    }
}
