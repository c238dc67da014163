/*
 * Connects the static Notifications delegates to handlers that run on the WPF app dispatcher,
 * where they show windows by sending WindowNotifier messages or call services resolved from
 * Ninject. Load must run once before any notification is raised: it stores the dispatcher every
 * handler uses and subscribes them all. Handlers that return a dialog result use the blocking
 * Invoke, so the caller waits for the user. Fire-and-forget ones use InvokeAsync. Several handlers
 * raise Notifications delegates themselves (ShowQuestionWindow, ShowNotificationDialog,
 * ShowLoginWindow, ShowToast), so they reach the other handlers here only after Load has
 * subscribed them.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using TorneTor.Localization;
using TorneTor.Localization.Features.UI.KeyConfiguration;
using TorneTor.Model;
using TorneTor.Model.Registry;
using TorneTor.Notification;
using TorneTor.Persistence.Registry;
using TorneTor.Resource.Settings;
using TorneTor.Model.Update;
using TorneTor.Resource.Update;
using TorneTor.Resource.Users;
using TorneTor.Resources;
using TorneTor.Service;
using TorneTor.Tray.Messaging;
using TorneTor.Tray.Windows;
using TorneTor.Tray.Windows.Dialog;
using TorneTor.Tray.Windows.Login;
using TorneTor.Utils;
using TorneTor.Utils.Dialog;
using Ninject.Syntax;
using System.Linq;
using Vanara.PInvoke;
using Path = System.IO.Path;

namespace TorneTor.Tray.Notification
{
    public partial class AppNotifications : IAppNotifications
    {
        /// <summary>
        /// Set only by Load and null until then; every handler except RecoverTokens and the two
        /// static-delegate dialogs dereferences it directly.
        /// </summary>
        private Dispatcher _appDispatcher;
        /// <summary>
        /// Services are resolved per call through SafeGet rather than held, so each notification
        /// gets whatever the container supplies at that moment.
        /// </summary>
        private readonly IResolutionRoot _resolutionRoot;

        public AppNotifications(IResolutionRoot resolutionRoot)
        {
            _resolutionRoot = resolutionRoot;
        }

        /// <summary>
        /// Calling Load a second time would add each handler again with +=, so every raise would
        /// run it twice and only the last value-returning handler's result would reach the caller.
        /// </summary>
        public void Load(Dispatcher appDispatcher)
        {
            // The dispatcher is stored before any subscription, so a notification raised as soon
            // as its handler is attached already finds it set.
            _appDispatcher = appDispatcher;
            Notifications.CloseAllOpenWindows += CloseAllOpenWindows;
            Notifications.ReportError += ReportError;
            Notifications.TryRecoverTokens += RecoverTokens;
            Notifications.ShowOutOfDiskspaceDialog += ShowOutOfDiskSpaceDialog;
            Notifications.ShowLoginWindow += ShowLoginWindowWithResult;
            Notifications.ShowLoginWindowForReAuth += ShowLoginWindowForReAuth;
            Notifications.ShowSettingsWindow += ShowSettingsWindow;
            Notifications.ShowSearchWindow += ShowSearchWindow;
            Notifications.ShowFolderBrowser += ShowFolderBrowserWindow;
            Notifications.ShowNotificationDialog += ShowNotificationDialog;
            Notifications.ShowQuestionWindow += ShowQuestionWindow;
            Notifications.ShowFatalErrorDialogWindow += ShowFatalErrorDialogWindow;
            Notifications.ShowInputWindow += ShowInputWindow;
            Notifications.ShowProgressWindow += ShowProgressWindow;
            Notifications.ShowKeyConfigWindow += ShowKeyConfigWindow;
            Notifications.ShowToast += ShowBalloonTip;
            Notifications.ClearToast += ClearToast;
            Notifications.OnFolderErrorHandler += ShowFolderErrorNotification;
            Notifications.ShowInvalidKeyDialog += ShowInvalidKeyDialog;
            Notifications.ShowNoUserLoggedInNotification += ShowNoUserLoggedInNotification;
            Notifications.ShowPlaceholderDebugWindow += ShowPlaceholderDebugWindow;
            Notifications.ShowAboutWindow += ShowAboutWindow;
            Notifications.ShowUpdateWindow += ShowUpdateWindow;
            Notifications.LogoutAllUsers += LogOutAllUsers;
            Notifications.QuitApplication += Quit;
            Notifications.ShowExternalLinkCreator += ShowExternalLinkCreator;
        }

        /// <summary>
        /// Runs on the caller's thread without the dispatcher; it only hands the user id and token
        /// to the recovery resource.
        /// </summary>
        private void RecoverTokens(string userId, CancellationToken cToken)
        {
            _resolutionRoot.SafeGet<ITokenRecoveryResource>().RecoverTokenInBackground(userId, cToken);
        }

        private void CloseAllOpenWindows()
        {
            // Invoke blocks the calling thread until the UI thread has delivered the message.
            _appDispatcher.Invoke(WindowNotifier.Notify<CloseAllVisibleWindows>);
        }

        /// <summary>
        /// The settings hold only strings and flags, so they are built on the caller's thread. Only
        /// the dialog itself is shown on the UI thread, and its result is handed back through the
        /// Func overload of Invoke.
        /// </summary>
        private ReportErrorDialogResult ReportError(string summary, string report)
        {
            var settings = new ReportErrorDialogSettings
            {
                Icon = "/DesktopClient.Resources.Common;component/SVG/UI/error.svg",
                Title = string.Format(Messages.ReportErrorTitle, Assets.ApplicationName),
                SendQuestion = string.Format(Messages.ReportErrorTo, Assets.ApplicationName),
                CancelButton = Messages.IgnoreButton,
                SendButton = Messages.SendButton,
                Subtitle = Messages.UnexpectedErrorDescription,
                Report = report,
                Summary = summary,
                TopMost = true
            };

            
            return _appDispatcher.Invoke(() =>
            {
                var dialogResult =
                    WindowNotifier.Notify<ShowReportErrorDialogWindow>(new ShowReportErrorDialogWindow(settings));
                return dialogResult;
            });
        }


        /// <summary>
        /// The extended-path prefix is removed before GetPathRoot so the root comes out as a plain
        /// drive. For example, "C:\Data\a.txt" gives "C:\", and TrimEnd turns it into "C:" for the
        /// message. It calls ShowNotificationDialog directly, which does its own marshalling.
        /// </summary>
        private void ShowOutOfDiskSpaceDialog(string filePath)
        {
            var drive = Path.GetPathRoot(DataPathUtils.RemoveExtendedPathPrefixIfNecessary(filePath));
            
            ShowNotificationDialog(NotificationSeverity.ERROR, Messages.OutOfDiskSpaceTitle,
                string.Format(Messages.OutOfDiskSpaceDescription, drive.TrimEnd(Path.DirectorySeparatorChar), Assets.ApplicationName),
                false);
        }

        /// <summary>
        /// Blocks until the login window returns. On failure nothing else happens. On success an
        /// info toast tagged "running_notification" is raised with a time one minute from now,
        /// through the ShowToast delegate, which ShowBalloonTip marshals back onto the UI thread.
        /// </summary>
        private bool ShowLoginWindowWithResult()
        {
            ShowLoginWindowResult loginResult = _appDispatcher.Invoke(WindowNotifier.Notify<ShowLoginWindow>);
            if (!loginResult.Success)
            {
                return false;
            }

            Notifications.ShowToast?.Invoke(ToastSettings.Info(string.Format(Messages.AppRunningInBackground, Assets.ApplicationName),
                "running_notification",
                true,
                DateTime.Now.AddMinutes(1)));
            return true;
        }

        /// <summary>
        /// Unlike the plain login path, it passes a title and email into the window and raises no
        /// toast; only Success is returned.
        /// </summary>
        private bool ShowLoginWindowForReAuth(string title, string reAuthEmail)
        {
            ShowLoginWindowResult loginResult = _appDispatcher.Invoke(() => WindowNotifier.Notify<ShowLoginWindow>(new ShowLoginWindow(title, reAuthEmail)));
            return loginResult.Success;
        }

        private void ShowSettingsWindow()
        {
            // Any value Invoke returns is discarded, so the caller is released as soon as
            // NotifyAsync returns on the UI thread.
            _appDispatcher.Invoke(WindowNotifier.NotifyAsync<ShowSettingsWindow>);
        }

        private void ShowSearchWindow(RegistryEntry entry, string searchTerm)
        {
            _appDispatcher.Invoke(() => WindowNotifier.Notify<ShowSearchWindow>(new ShowSearchWindow(entry, searchTerm)));
        }

        /// <summary>
        /// Invoke runs the async lambda on the UI thread and returns its Task once the lambda first
        /// awaits. The caller then awaits that task, and the continuation resumes on the UI thread
        /// through the dispatcher's synchronization context.
        /// </summary>
        private Task<CollectionFolderBrowserResult> ShowFolderBrowserWindow(string userId, IEnumerable<RegistryEntry> entries, string restrictedBackendId)
        {
            return _appDispatcher.Invoke(async () =>
            {
                var result = await WindowNotifier.Notify<ShowCollectionFolderBrowser>(new ShowCollectionFolderBrowser(userId, entries, restrictedBackendId));
                return result;
            });
        }

        /// <summary>
        /// The severity comes first here but is passed last to the ShowNotificationWindow
        /// constructor; keep that order when adding parameters.
        /// </summary>
        private DialogResult ShowNotificationDialog(
            NotificationSeverity severity, 
            string title, 
            string message, 
            bool allowStateChange = false, 
            string stateChangeLabel = default, 
            bool requiresPositiveState = false)
        {
            return _appDispatcher.Invoke(() =>
            {
                var result = WindowNotifier.Notify<ShowNotificationWindow>(
                    new ShowNotificationWindow(
                        title, 
                        message, 
                        allowStateChange, 
                        stateChangeLabel, 
                        requiresPositiveState,
                        severity));
                return result;
            });
        }


        /// <summary>
        /// IClientToasts is resolved inside the lambda, so both the resolution and the toast happen
        /// on the UI thread.
        /// </summary>
        private void ShowBalloonTip(IToastSettings settings)
        {
            _appDispatcher.Invoke(() =>
                {
                    _resolutionRoot.SafeGet<IClientToasts>().ShowBalloonTip(settings);
                }
            );
        }

        private void ClearToast(string tag, string group)
        {
            _appDispatcher.Invoke(() => { _resolutionRoot.SafeGet<IClientToasts>().ClearToast(tag, group); });
        }
        
        /// <summary>
        /// Optional arguments are forwarded unchanged, so the defaults of null or false reach the
        /// dialog message as they are.
        /// </summary>
        private QuestionDialogResult ShowQuestionWindow(string title, string message, string description,
            bool allowStateChange = false, string stateChangeLabel = default, bool requiresPositiveState = false,
            string okButtonText = default, string cancelButtonText = default)
        {
            return _appDispatcher.Invoke(() =>
            {
                var result = WindowNotifier.Notify<ShowQuestionDialogWindow>(
                    new ShowQuestionDialogWindow(
                        title, message, description,
                        allowStateChange, stateChangeLabel, requiresPositiveState,
                        okButtonText, cancelButtonText));
                return result;
            });
        }
        
        /// <summary>
        /// The fatal-error dialog reports back with the same QuestionDialogResult type as the
        /// question dialog.
        /// </summary>
        private QuestionDialogResult ShowFatalErrorDialogWindow(string errorText)
        {
            return _appDispatcher.Invoke(() =>
            {
                var result = WindowNotifier.Notify<ShowFatalErrorDialogWindow>(
                    new ShowFatalErrorDialogWindow(errorText));
                return result;
            });
        }
        
        private InputDialogResult ShowInputWindow(string title, string message, string description,
            string initialInputValue, Func<string, bool> inputValidator = default,
            bool allowStateChange = false, string stateChangeLabel = default, bool requiresPositiveState = false)
        {
            return _appDispatcher.Invoke(() =>
            {
                var result = WindowNotifier.Notify<ShowInputDialogWindow>(
                    new ShowInputDialogWindow(title, message, description, initialInputValue, inputValidator,
                        allowStateChange, stateChangeLabel, requiresPositiveState));
                return result;
            });
        }

        /// <summary>
        /// The dispatcher is also handed to the message, and the ProgressBeacon is returned to the
        /// caller once Notify completes on the UI thread.
        /// </summary>
        private ProgressBeacon ShowProgressWindow(string title, string progressMessage, double minProgress = 0, double maxProgress = 100)
        {
            return _appDispatcher.Invoke(() =>
            {
                var result = WindowNotifier.Notify<ShowProgressDialogWindow>(
                    new ShowProgressDialogWindow(title, progressMessage, minProgress, maxProgress, _appDispatcher));
                return result;
            });
        }

        /// <summary>
        /// The shown text is the message, a blank line, the clear-keys sentence and a trailing
        /// newline. For clear keys A and B, each goes through KeyBind.VirtualKeyToString and they
        /// are joined as "A or B" in the format string. An empty array gives an empty join, and a
        /// null array makes Select throw.
        /// </summary>
        private KeyConfigDialogResult ShowKeyConfigWindow(string title, string message, KeyBind initialKeyBind, User32.VK[] clearKeys, User32.VK[] confirmKeys, KeyBind[] forbiddenKeyBinds)
        {
            return _appDispatcher.Invoke(() =>
            {
                var result = WindowNotifier.Notify<ShowKeyConfigDialogWindow>(
                    new ShowKeyConfigDialogWindow(title, $"{message}\n\n{string.Format(KeyConfigurationMessages.KeyConfigWindowClearMessage, string.Join(" or ", clearKeys.Select<User32.VK, string>(KeyBind.VirtualKeyToString)))}\n", initialKeyBind, clearKeys, confirmKeys, forbiddenKeyBinds));
                return result;
            });
        }

        /// <summary>
        /// Static because it touches no instance state. Only MaxLengthPath and MaxDepthPath produce
        /// a message; any other status still shows the warning, with a null message under the
        /// file-name title.
        /// </summary>
        private static void ShowFolderErrorNotification(RegistryStatus errorCode, string fileName, string filePath)
        {
            string notificationTitle = String.Format(Messages.FolderErrorNotificationTitle, fileName);
            string notificationMessage = null;

            if (errorCode == RegistryStatus.MaxLengthPath)
            {
                notificationMessage = String.Format(Messages.FolderErrorNotificationMaxLimit, filePath);
            }
            else if (errorCode == RegistryStatus.MaxDepthPath)
            {
                notificationMessage = String.Format(Messages.FolderErrorNotificationMaxDepth, filePath);
            }

            Notifications.ShowNotificationDialog?.Invoke(
                NotificationSeverity.WARNING,
                notificationTitle,
                notificationMessage
            );
        }
        
        /// <summary>
        /// Routed through the ShowNotificationDialog delegate, so it shows only if that delegate is
        /// subscribed.
        /// </summary>
        private void ShowInvalidKeyDialog()
        {
            Notifications.ShowNotificationDialog?.Invoke(
                NotificationSeverity.ERROR,
                Messages.CannotStartApp,
                string.Format(Messages.InvalidKeyDescription, Assets.ApplicationName)
            );
        }

        /// <summary>
        /// Posted with InvokeAsync so the caller never blocks. On the UI thread it does nothing
        /// while the login window is visible, so the user is not prompted twice. The nested
        /// ShowQuestionWindow call does a Dispatcher.Invoke from the UI thread itself, and that
        /// runs inline.
        /// </summary>
        private void ShowNoUserLoggedInNotification()
        {
            _appDispatcher.InvokeAsync(() =>
            {
                if (_resolutionRoot.SafeGet<IWindowManager>().IsWindowVisible<LoginWindow>())
                {
                    return;
                }

                var result = Notifications.ShowQuestionWindow?.Invoke(
                    Messages.NoUserLoggedInDialogTitle,
                    Messages.NoUserLoggedInDialogMessage,
                    string.Format(Messages.NoUserLoggedInDialogDescription, Assets.ApplicationName));

                // The bool returned by the login delegate is ignored here.
                if (result.UserConfirmed)
                {
                    Notifications.ShowLoginWindow?.Invoke();
                }
            });
        }

        private void ShowPlaceholderDebugWindow(string placeholderPath)
        {
            _appDispatcher.InvokeAsync(() =>
            {
                WindowNotifier.Notify<ShowPlaceholderDebugWindow>(new ShowPlaceholderDebugWindow(placeholderPath));
            });
        }

        private void ShowAboutWindow()
        {
            // The message is posted and not awaited, so the caller continues at once.
            _appDispatcher.InvokeAsync(WindowNotifier.Notify<ShowAboutWindow>);
        }
        
        /// <summary>
        /// Two awaits happen here: the first waits for the dispatcher operation that yields the
        /// Notify result, and the second waits for that result's Response. The task therefore
        /// completes only when the window supplies its answer.
        /// </summary>
        private async Task<bool?> ShowUpdateWindow(ClientUpdate updateInfo)
        {
            var updateResult = await _appDispatcher.InvokeAsync(() => WindowNotifier.Notify<ShowUpdateWindow>(new ShowUpdateWindow(updateInfo)));
            return await updateResult.Response;
        }
        
        /// <summary>
        /// The returned task completes when Notify returns on the UI thread; cancelling cToken
        /// before the operation starts keeps it from running.
        /// </summary>
        private Task ShowExternalLinkCreator(RegistryEntry registryEntry, CancellationToken cToken)
        {
            return _appDispatcher.InvokeAsync(() =>
            {
                WindowNotifier.Notify<ShowLinkCreatorWindow>(new ShowLinkCreatorWindow(registryEntry));
            }, DispatcherPriority.Normal, cToken).Task;
        }

        /// <summary>
        /// Blocks the caller until DoLogoutAllUsers has finished on the UI thread.
        /// </summary>
        private void LogOutAllUsers()
        {
            _appDispatcher.Invoke(DoLogoutAllUsers);
        }

        /// <summary>
        /// Public and also subscribed to QuitApplication; the caller blocks until DoQuit returns or
        /// the shutdown begins.
        /// </summary>
        public void Quit()
        {
            _appDispatcher.Invoke(DoQuit);
        }

        /// <summary>
        /// Runs on the UI thread. When the stored flag is set, it shuts down without asking.
        /// Otherwise it asks with a "don't show again" checkbox (allowStateChange true), and
        /// declining leaves both the app and the setting unchanged.
        /// </summary>
        private void DoQuit()
        {
            var settings = _resolutionRoot.SafeGet<ISettingsResource>();
            if (settings.DontShowQuitNotification)
            {
                Application.Current.Shutdown();
                return;
            }

            var result = Notifications.ShowQuestionWindow?.Invoke(
                Messages.Quit,
                string.Format(Messages.QuitDialogMessage, Assets.ApplicationName),
                string.Format(Messages.QuitDialogDescription, Assets.ApplicationName),
                true,
                Messages.DontShowAgain);

            if (!result.UserConfirmed)
            {
                return;
            }

            // The checkbox state is saved only on confirmation, so ticking it and then cancelling
            // persists nothing. If the user ticks and confirms, the next Quit shuts down without
            // asking.
            settings.DontShowQuitNotification = result.UserStateSelection;
            Application.Current.Shutdown();
        }
    }
}
