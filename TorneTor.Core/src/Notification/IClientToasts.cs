using TorneTor.Model.Registry;

namespace TorneTor.Notification;

/// <summary>
/// Decides how a new toast relates to earlier ones: replaced, shown per entry, once per folder, or
/// only one at a time.
/// </summary>
public enum ClientToastType
{
	/// <summary>
	/// Default notification that can be replaced with one of the more specialized ones later
	/// </summary>
	DEFAULT,

	/// <summary>
	/// Used for notification that indicate a problem with a certain Entry
	/// When the user ultimately clicks on the toast it may open a working
	/// dialog / download the entry, etc. to try to fix things
	/// </summary>
	ENTRY,

	/// <summary>
	///   Toast should be displayed for folder errors only once per folder
	///   even in the event that an operation failed multiple times for the same folder
	/// </summary>
	PATH,

	/// <summary>
	///   Toast should be displayed for general windows settings issues.
	///   Currently, only dark mode is supported. Newly displayed toasts of this type
	///   may replace any previously visible winsetting toasts. There can only ever
	///   be one WIN_SETTING toast visible at the same time.
	/// </summary>
	WIN_SETTING
}

/// <summary>
/// Called with the error status, the file name and the path of the folder that failed.
/// </summary>
public delegate void FolderErrorHandler(RegistryStatus errorCode, string fileName, string filePath);

public interface IClientToasts
{
	/// <summary>
	/// Starts listening for clicks on shown toasts.
	/// </summary>
	void ListenForActivation();
	void ShowBalloonTip(IToastSettings context);
	/// <summary>
	/// Removes the toast with the given tag and group.
	/// </summary>
	void ClearToast(string tag, string group);
}
