/*
 * Question-dialog settings; OK and Cancel button texts default to null, alongside the state-change
 * options passed to DialogSettings.
 */
namespace TorneTor.Utils.Dialog;

public record QuestionDialogSettings(
    string Title,
    string Message,
    string Description,
    bool AllowStateChange = false,
    string StateChangeLabel = null,
    bool RequirePositiveState = false,
    string OkButtonText = null,
    string CancelButtonText = null) : 
        DialogSettings(Title, Message, AllowStateChange, StateChangeLabel, RequirePositiveState);
