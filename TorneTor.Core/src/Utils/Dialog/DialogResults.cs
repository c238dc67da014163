/*
 * Immutable records describing what the user did in each kind of dialog; all but the error-report
 * result derive from DialogResult, so callers can read UserStateSelection the same way across
 * dialog types.
 */
using TorneTor.Service;

namespace TorneTor.Utils.Dialog;

public record DialogResult(bool UserStateSelection)
{
    public static DialogResult None => new DialogResult(false);
}

public record InputDialogResult(bool UserConfirmed, string UserInput, bool UserStateSelection) : DialogResult(UserStateSelection)
{
    public static InputDialogResult NoInput => new InputDialogResult(false, null, false);
}

/// <summary>
/// Key configuration never offers a state selection, so the base flag is always false.
/// </summary>
public record KeyConfigDialogResult(bool UserConfirmed, KeyBind KeyBind) : DialogResult(false);

public record QuestionDialogResult(bool UserConfirmed, bool UserStateSelection) : DialogResult(UserStateSelection)
{
    public static QuestionDialogResult Ok => new QuestionDialogResult(true, false);
    public static QuestionDialogResult Cancel => new QuestionDialogResult(false, false);
}

/// <summary>
/// Does not derive from DialogResult, so it cannot be passed where a DialogResult is expected.
/// </summary>
public record ReportErrorDialogResult(bool UserConfirmed, string UserMessage, bool IncludeAllLogs, bool IncludeDatabase);
