/*
 * Text input dialog whose OK button also depends on an optional validator supplied with each call.
 * ShowDialog stores the description, the initial value and the validator, then runs the shared
 * Show. CreateResult returns the trimmed input, with a null view result read as false.
 */
using System;
using TorneTor.Localization;
using log4net;
using TorneTor.Utils.Dialog;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TorneTor.Tray.Windows.Dialog;

public sealed partial class InputDialogViewModel : DialogBaseViewModel, IInputDialogViewModel
{
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsOkButtonEnabled))]
    private string _inputValue;
    [ObservableProperty]
    private string _description;
    private Func<string, bool> _inputValidator;
    private readonly ILog _logger = LogManager.GetLogger(typeof(InputDialogViewModel));

    /// <summary>
    /// Both the validator and the base checkbox rule must pass. Without a validator, any input,
    /// even null, counts as valid.
    /// </summary>
    public override bool IsOkButtonEnabled => IsInputValid && base.IsOkButtonEnabled;
    private bool IsInputValid => _inputValidator == null || _inputValidator(InputValue);

    public InputDialogResult ShowDialog(InputDialogSettings settings)
    {
        Description = settings.Description;
        InputValue = settings.InputValue;
        _inputValidator = settings.InputValidator;

        _logger.Info($"Prompting user with question '{settings.Title}' (RequiredPositiveState: {settings.RequirePositiveState})");
        return (InputDialogResult)Show(settings);
    }

    protected override DialogResult CreateResult(bool? dialogResult)
    {
        _logger.Info($"User responded '{dialogResult ?? false}' to input '{Title}' (State: {StateChangeChecked} Input: '{InputValue}')");
        // Only the returned value is trimmed; the bound InputValue, and the log line above, keep
        // any surrounding spaces.
        return new InputDialogResult(dialogResult ?? false, InputValue?.Trim(), StateChangeChecked);
    }
}
