/*
 * Holds static delegate hooks through which core code asks the user interface to show windows,
 * dialogs and toasts, to report errors, and to log out or quit. Other code assigns these fields,
 * and callers invoke whatever is currently assigned. A hook that is still null throws
 * NullReferenceException if it is invoked without a null check. The fields are plain statics with
 * no locking, so safe use across threads is up to the callers. Clear sets the hooks it names back
 * to null.
 */
using TorneTor.Persistence.Registry;
using TorneTor.Model.Update;
using TorneTor.Resource.Update;
using TorneTor.Utils;

namespace TorneTor.Notification
{
    public static class Notifications
    {
        public static Action CloseAllOpenWindows;

        public static FolderErrorHandler OnFolderErrorHandler;

        public static Func<bool> ShowLoginWindow;
        public static Func<string, string, bool> ShowLoginWindowForReAuth;
        public static ShowWindow ShowSettingsWindow;
        public static ShowSearch ShowSearchWindow;
        public static Action<string, CancellationToken> TryRecoverTokens;

        public static ShowNotificationDialog ShowNotificationDialog;
        public static ShowProgressWindow ShowProgressWindow;
        public static ShowQuestionWindow ShowQuestionWindow;
        /// <summary>
        /// Unlike its neighbours this is a property, but it is assigned and cleared in the same
        /// way.
        /// </summary>
        public static ShowWindow DeleteElementInfo { get; set; }
        public static ShowFatalErrorDialog ShowFatalErrorDialogWindow;
        public static ShowInputWindow ShowInputWindow;
        public static ShowKeyConfigWindow ShowKeyConfigWindow;
        public static ShowFolderBrowserDialog ShowFolderBrowser;

        public static ShowToast ShowToast;
        public static Action<string, string> ClearToast;

        public static ShowReportErrorDialog ReportError;

        public static ShowDialogForPath ShowOutOfDiskspaceDialog;

        public static SyncEventOccurred SyncEventOccurredAsync;

        public static Action ShowNoUserLoggedInNotification;
        public static Action ShowInvalidKeyDialog;
        public static Action<string> ShowPlaceholderDebugWindow;
        public static Action ShowAboutWindow;
        /// <summary>
        /// It returns a Task, so callers can await the work done for the entry.
        /// </summary>
        public static Func<RegistryEntry, CancellationToken, Task> ShowExternalLinkCreator;
        /// <summary>
        /// It returns a nullable bool, so a caller can tell a null answer apart from true and
        /// false.
        /// </summary>
        public static Func<ClientUpdate, Task<bool?>> ShowUpdateWindow;

        public static Action LogoutAllUsers;
        public static Action QuitApplication;


        /// <summary>
        /// Afterwards each hook named here stays null until it is assigned again, so callers must
        /// check before invoking.
        /// </summary>
        public static void Clear()
        {
            // Windows

            CloseAllOpenWindows = null;

            OnFolderErrorHandler = null;

            // Logins

            ShowLoginWindow = null;
            ShowLoginWindowForReAuth = null;
            TryRecoverTokens = null;

            // Windows

            ShowSettingsWindow = null;

            ShowSearchWindow = null;

            ShowNotificationDialog = null;
            ShowProgressWindow = null;
            ShowQuestionWindow = null;

            ShowFatalErrorDialogWindow = null;

            ShowInputWindow = null;

            ShowKeyConfigWindow = null;

            ShowFolderBrowser = null;

            // Toasts

            ShowToast = null;

            DeleteElementInfo = null;

            // Errors

            ReportError = null;

            ShowOutOfDiskspaceDialog = null;

            // Events

            SyncEventOccurredAsync = null;

            ShowNoUserLoggedInNotification = null;

            ShowInvalidKeyDialog = null;

            ShowPlaceholderDebugWindow = null;

            ShowAboutWindow = null;

            ShowExternalLinkCreator = null;

            ShowUpdateWindow = null;

            LogoutAllUsers = null;

            QuitApplication = null;
        }
    }
}
