/*
 * Carries a dialog's title, message and optional state-change settings; the parameterless
 * constructor leaves title and message null.
 */
namespace TorneTor.Utils.Dialog;

public record DialogSettings(string Title, string Message, bool AllowStateChange = false, string StateChangeLabel = null, bool RequirePositiveState = false)
{
    public DialogSettings() : this(null, null, false)
    {

    }
}
