/*
 * Shows a yes/no question. ShowDialog copies the description and button labels from the settings,
 * falling back to the localized Yes and No when a label is null. It logs the prompt and passes the
 * settings to the base Show, then casts the returned result. The base calls CreateResult to build
 * a QuestionDialogResult from the answer and the StateChangeChecked value. The cancel command sets
 * a false result.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorneTor.Localization;
using TorneTor.Utils.Dialog;
using log4net;

namespace TorneTor.Tray.Windows.Dialog;

public sealed partial class QuestionDialogViewModel : DialogBaseViewModel, IQuestionDialogViewModel
{
	[ObservableProperty] private string _description;
	[ObservableProperty] private string _okButtonText;
	[ObservableProperty] private string _cancelButtonText;

	[ObservableProperty] private bool _yesButtonHasFocus;

	private readonly ILog _logger = LogManager.GetLogger(typeof(QuestionDialogViewModel));

	public QuestionDialogViewModel()
	{
		YesButtonHasFocus = true;
	}

	public new QuestionDialogResult ShowDialog(QuestionDialogSettings settings)
	{
		Description = settings.Description;
		OkButtonText = settings.OkButtonText ?? Messages.Yes;
		CancelButtonText = settings.CancelButtonText ?? Messages.No;
		_logger.Info($"Prompting user with question '{settings.Title}' " +
		             $"(RequiredPositiveState: {settings.RequirePositiveState})");

		return (QuestionDialogResult) Show(settings);
	}

	protected override DialogResult CreateResult(bool? dialogResult)
	{
		// A null dialog result is recorded and returned as false.
		_logger.Info($"User responded '{dialogResult.GetValueOrDefault()}' to question '{Title}' (State: {StateChangeChecked})");
		return new QuestionDialogResult(dialogResult.GetValueOrDefault(), StateChangeChecked);
	}

	[RelayCommand]
	private void OnCancelButtonClick()
	{
		SetResult(false);
	}
}
