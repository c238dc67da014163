/*
 * Settings for a fatal-error dialog, carrying only the error text.
 */
namespace TorneTor.Utils.Dialog;

public record FatalErrorDialogSettings
    (string ErrorText) : DialogSettings;
