/*
 * Holds the texts, icon and topmost flag for an error-report dialog.
 */
namespace TorneTor.Tray.Windows.Dialog;

public record struct ReportErrorDialogSettings(
	string Title,
	string Subtitle,
	string Summary,
	string Report,
	string SendQuestion,
	string CancelButton,
	string SendButton,
	string Icon,
	bool TopMost);
