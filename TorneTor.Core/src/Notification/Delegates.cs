/*
 * Delegate types through which core code asks a host to show dialogs, windows, toasts or a search,
 * and to receive sync events, without referencing UI code; each returns its dialog's result type,
 * a Task, or nothing.
 */
using TorneTor.Persistence.Registry;
using TorneTor.Service;
using TorneTor.Utils;
using TorneTor.Utils.Dialog;
using TorneTor.Utils.SyncEvents;

using Vanara.PInvoke;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TorneTor.Notification
{
	public delegate void ShowDialogForPath(string filePath);

	public delegate QuestionDialogResult ShowFatalErrorDialog(string errorText);

	public delegate Task<CollectionFolderBrowserResult> ShowFolderBrowserDialog(string userId, IEnumerable<RegistryEntry> entries, string restrictedBackendId);

	/// <summary>
	/// The optional validator receives the entered text; the three state parameters, shared with
	/// the notification and question dialogs, default to no state option.
	/// </summary>
	public delegate InputDialogResult ShowInputWindow(string title, string message, string description, string initialInputValue, Func<string, bool> inputValidator = null, bool allowStateChange = false, string stateChangeLabel = null, bool requiresPositiveState = false);

	public delegate KeyConfigDialogResult ShowKeyConfigWindow(string title, string message, KeyBind initialKeyBind, User32.VK[] clearKeys, User32.VK[] confirmKeys, KeyBind[] forbiddenKeyBinds);

	public delegate DialogResult ShowNotificationDialog(NotificationSeverity severity, string title, string message, bool allowStateChange = false, string stateChangeLabel = null, bool requiresPositiveState = false);

	/// <summary>
	/// The range defaults to 0 to 100, and the caller gets back a ProgressBeacon for the opened
	/// window.
	/// </summary>
	public delegate ProgressBeacon ShowProgressWindow(string title, string progressMessage, double minProgress = 0d, double maxProgress = 100d);

	public delegate QuestionDialogResult ShowQuestionWindow(string title, string message, string description, bool allowStateChange = false, string stateChangeLabel = null, bool requiresPositiveState = false, string okButtonText = null, string cancelButtonText = null);

	public delegate ReportErrorDialogResult ShowReportErrorDialog(string summary, string report);

	public delegate void ShowSearch(RegistryEntry entry, string searchTerm = null);

	public delegate void ShowToast(IToastSettings settings);

	public delegate void ShowWindow();

	/// <summary>
	/// Returning a Task lets handlers be awaited; if several handlers are combined into one
	/// multicast delegate, invoking it returns only the last handler's Task.
	/// </summary>
	public delegate Task SyncEventOccurred(SyncEvent syncEvent);
}
