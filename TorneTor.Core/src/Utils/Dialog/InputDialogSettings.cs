/*
 * Input-dialog settings: title, message and state-change options go to DialogSettings;
 * description, initial value and validator stay here.
 */
using System;

namespace TorneTor.Utils.Dialog;

public record InputDialogSettings(
    string Title,
    string Message,
    string Description,
    string InputValue = null,
    Func<string, bool> InputValidator = null,
    bool AllowStateChange = false,
    string StateChangeLabel = null,
    bool RequirePositiveState = false
    ) : DialogSettings(Title, Message, AllowStateChange, StateChangeLabel, RequirePositiveState);
