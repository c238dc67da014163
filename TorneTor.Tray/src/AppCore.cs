/*
 * Drives the tray application's lifetime: startup, OS session end, exit, and last-chance exception
 * handling. StartupAsync runs two phases under one startup cancellation token. The first covers
 * logging, launch arguments, the single-instance mutex, resource extraction and theme. The second
 * covers migration, database, settings, the data path prompt, tray icon, update checks, login and
 * starting the sync engine. ShutdownApplication is the teardown used by both OnApplicationExit and
 * HandleSessionEnding, and the _isShuttingDown flag makes it run once and lets the start phase
 * stop between awaited steps. Unexpected exceptions funnel through HandleUnexpectedExceptionAsync,
 * which escalates only the first one.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using log4net;
using TorneTor.CloudFilterAPI;
using TorneTor.Localization.Features.App;
using TorneTor.Notification;
using TorneTor.Resource;
using TorneTor.Model.Update;
using TorneTor.Resource.Update;
using TorneTor.Resource.Users;
using TorneTor.Resource.Settings;
using TorneTor.Resource.ErrorHandling;
using TorneTor.Resource.Persistence;
using TorneTor.Resource.Migration;
using TorneTor.Resources;
using TorneTor.Tray.Utils;
using TorneTor.Tray.Windows;
using TorneTor.Tray.Windows.Main;
using TorneTor.Tray.Windows.Tray;
using TorneTor.Tray.Resource;
using TorneTor.Utils;
using TorneTor.Tray.Theme;
using TorneTor.Tray.Notification;
using MessageBox = System.Windows.MessageBox;

namespace TorneTor.Tray
{
    /// <summary>
    /// Bound as a singleton in AppModule, so the shutdown flag, the exception counter and the token
    /// sources are shared by every caller of the public handlers.
    /// </summary>
    public class AppCore
    {
        #region fields

        /// <summary>
        /// Upper bound for StopCoreAndWaitStopped; once it passes, the wait is abandoned and
        /// shutdown reports itself incomplete so the caller forces an exit.
        /// </summary>
        private const int MAX_SHUTDOWN_WAIT_TIME_SECONDS = 5;
        /// <summary>
        /// Passed to InitLogger as the very first initialization step, so every later step can log.
        /// </summary>
        private const string APP_LOG_CONFIG_FILE_NAME = "app.log.config";

        private static readonly ILog _logger = LogManager.GetLogger(typeof(AppCore));

        /// <summary>
        /// One source serves both the one-off update check and the periodic one, so cleaning it up
        /// in ShutdownApplication reaches both.
        /// </summary>
        private readonly CancellationTokenSource _updateCheckTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Set once by ShutdownApplication and never reset; DoStartApplicationAsync checks it after
        /// each awaited, user-facing step so startup stops instead of running on into a closing
        /// app.
        /// </summary>
        private bool _isShuttingDown = false;
        /// <summary>
        /// An int rather than a bool so Interlocked.CompareExchange can flip it from 0 to 1
        /// atomically; only the caller that wins that race escalates its exception.
        /// </summary>
        private int _uncaughtExceptionReceived = 0;
        /// <summary>
        /// Non-null only while StartupAsync runs; both the finally block there and
        /// ShutdownApplication set it back to null.
        /// </summary>
        private CancellationTokenSource _startupTokenSource = null;
        private IApplication _application = null;

        private readonly ICore _syncEngine;
        private readonly ILogUtils _logUtils;
        private readonly IWindowManager _windowManager;
        private readonly IClientToasts _clientToasts;
        private readonly IAdditionalAppArgsResource _additionalAppArgsResource;
        private readonly ISyncDirSelectionResource _syncDirSelectionResource;
        private readonly IUpdateResource _updateResource;
        private readonly IRegularUpdateCheckResource _regularUpdateCheckResource;
        private readonly ITorneTorSyncProvider _torneTorSyncProvider;
        private readonly IUncaughtExceptionResource _uncaughtExceptionResource;
        private readonly ISettingsResource _settingsResource;
        private readonly IUserResource _userResource;
        private readonly ISyncEventTracker _syncEventTracker;
        private readonly ITrayIcon _trayIcon;
        private readonly IPersistenceResource _persistenceResource;
        private readonly RoamingUWPMigrationResource _roamingUwpMigrationResource;
        private readonly IResourceAssemblyUtils _resourceAssemblyUtils;
        private readonly IEnvironmentResource _environmentResource;
        private readonly IThemeManager _themeManager;
        private readonly IConstantsResource _constantsResource;
        private readonly ISessionEndResource _sessionEndResource;
        private readonly ICoreShellConnectionResource _coreShellConnectionResource;
        private readonly IAppNotifications _appNotifications;
        private readonly IAppMutexResource _appMutexResource;

        #endregion fields

        /// <summary>
        /// Only stores the dependencies; nothing runs until StartupAsync is called.
        /// </summary>
        public AppCore(ICore syncEngine, ILogUtils logUtils,
            IWindowManager windowManager,
            IClientToasts clientToasts,
            IAdditionalAppArgsResource additionalAppArgsResource,
            ISyncDirSelectionResource syncDirSelectionResource,
            IUpdateResource updateResource,
            IRegularUpdateCheckResource regularUpdateCheckResource,
            ITorneTorSyncProvider torneTorSyncProvider,
            IUncaughtExceptionResource uncaughtExceptionResource,
            ISettingsResource settingsResource,
            IUserResource userResource,
            ISyncEventTracker syncEventTracker,
            ITrayIcon trayIcon,
            IPersistenceResource persistenceResource,
            RoamingUWPMigrationResource roamingUwpMigrationResource,
            IResourceAssemblyUtils resourceAssemblyUtils,
            IEnvironmentResource environmentResource,
            IThemeManager themeManager,
            IConstantsResource constantsResource,
            ISessionEndResource sessionEndResource,
            ICoreShellConnectionResource coreShellConnectionResource,
            IAppNotifications appNotifications,
            IAppMutexResource appMutexResource)
        {
            _appNotifications = appNotifications;
            _appMutexResource = appMutexResource;
            _syncEngine = syncEngine;
            _logUtils = logUtils;
            _windowManager = windowManager;
            _clientToasts = clientToasts;
            _additionalAppArgsResource = additionalAppArgsResource;
            _syncDirSelectionResource = syncDirSelectionResource;
            _updateResource = updateResource;
            _regularUpdateCheckResource = regularUpdateCheckResource;
            _torneTorSyncProvider = torneTorSyncProvider;
            _uncaughtExceptionResource = uncaughtExceptionResource;
            _settingsResource = settingsResource;
            _userResource = userResource;
            _syncEventTracker = syncEventTracker;
            _trayIcon = trayIcon;
            _persistenceResource = persistenceResource;
            _roamingUwpMigrationResource = roamingUwpMigrationResource;
            _resourceAssemblyUtils = resourceAssemblyUtils;
            _environmentResource = environmentResource;
            _themeManager = themeManager;
            _constantsResource = constantsResource;
            _sessionEndResource = sessionEndResource;
            _coreShellConnectionResource = coreShellConnectionResource;
        }

        /// <summary>
        /// Must run before the other public handlers, since they rely on _application being set
        /// here.
        /// </summary>
        public async Task StartupAsync(IApplication application, string[] args)
        {
            _application = application;
            // Explicit shutdown keeps WPF from exiting when its last window closes, such as the
            // data path prompt or the login window; the app ends only through the Shutdown and
            // Exit calls in this class.
            _application.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            _startupTokenSource = new CancellationTokenSource();
            var startupCToken = _startupTokenSource.Token;

            try
            {
                // False covers a cancelled or failed initialization as well as the hand-off to an
                // already running instance; in each case the start phase is skipped.
                bool shouldContinue = await InitializeApplicationAsync(args, startupCToken);
                if (!shouldContinue)
                {
                    // application is already running. Show settings window and shutdown now
                    return;
                }

                await StartApplicationAsync(args, startupCToken);
            }
            finally
            {
                // The null-conditional is needed because ShutdownApplication may already have
                // cleaned up and nulled this source while startup was still running.
                _startupTokenSource?.CleanupSource();
                _startupTokenSource = null;
            }
        }

        /// <summary>
        /// Cancellation only logs a warning and returns false; any other exception ends the process
        /// with ERROR_UNEXPECTED_SHUTDOWN instead of reaching HandleUnexpectedExceptionAsync.
        /// </summary>
        private async Task<bool> InitializeApplicationAsync(string[] args, CancellationToken cToken)
        {
            try
            {
                return await DoInitializeApplicationAsync(args, cToken);
            }
            catch (OperationCanceledException)
            {
                _logger.Warn("App initialization has been cancelled");
                return false;
            }
            catch (Exception ex)
            {
                _logger.Fatal(
                    "Unexpected exception caught during app initialization. We cannot handle this. Application will exit.",
                    ex);
                _environmentResource.Exit(ExitCode.ERROR_UNEXPECTED_SHUTDOWN);
            }

            // Reached only when Exit returns.
            return false;
        }

        private async Task<bool> DoInitializeApplicationAsync(string[] args, CancellationToken cToken)
        {
            _logUtils.InitLogger(APP_LOG_CONFIG_FILE_NAME);

            // Notifications are bound to the application's dispatcher before any step that may
            // raise one.
            _appNotifications.Load(_application.Dispatcher);

            var allArgs = args.ToList();
            if (allArgs != null && allArgs.Count > 0)
            {
                _logger.Debug("Launch arguments: " + string.Join(", ", allArgs));
            }

            // Extra launch arguments are processed before the single-instance check, so a second
            // launch still handles its arguments before handing off.
            await _additionalAppArgsResource.HandleAdditionalAppArgsAsync(allArgs, cToken);

            // A false result means another instance already holds the mutex.
            if (!_appMutexResource.TryCreateNew())
            {
                _logger.Warn("Launch of second client instance. Will not start another instance of the sync client.");
                ReactOnApplicationAlreadyRunning();
                return false;
            }

            // Only the instance that owns the mutex reaches resource extraction and theming.
            _resourceAssemblyUtils.ExtractResourceAssembly();

            _themeManager.ApplyTheme(_application);

            return true;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "Application start must not fail with exception.")]
        private async Task StartApplicationAsync(string[] args, CancellationToken cToken)
        {
            try
            {
                await DoStartApplicationAsync(args, cToken);
            }
            catch (OperationCanceledException ex)
            {
                _logger.Warn("App start has been cancelled", ex);
            }
            catch (Exception ex)
            {
                await HandleUnexpectedExceptionAsync(ex, true);
            }
        }

        private async Task DoStartApplicationAsync(string[] args, CancellationToken cToken)
        {
            _logger.InfoFormat("Starting '{0}' version '{1}' on '{2}/{3}'.", Assets.ApplicationName, _constantsResource.ApplicationVersion,
                AppEnvironmentUtils.OSVersion, System.Environment.Version);

            // Notification receivers and toast activation are registered ahead of every step below
            // that can show a dialog or toast.
            _windowManager.LoadShowNotificationReceivers();
            _clientToasts.ListenForActivation();

            // Migration, then database, then settings: each later step expects the earlier one to
            // have completed.
            _roamingUwpMigrationResource.Migrate();
            await _persistenceResource.InitializeDbPersistenceAsync(DataPathUtils.DatabasePath, cToken);

            LoadSettings();

            CleanupUpdateFilesIfNecessary(args);

            // False means the user did not confirm a data path.
            bool shouldContinue = await _syncDirSelectionResource.PromptInitialSyncDirSelectionAsync(cToken);
            // If shutdown began while the prompt was open, the dialog and the Shutdown call are
            // skipped because ShutdownApplication is already running.
            if (!shouldContinue && !_isShuttingDown)
            {
                if (!_settingsResource.IsSetInRegistry(SettingKeys.OVERRIDE_BASE_DIR_PATH))
                {
                    // automatically set datapath -> information message box not shown after registry key is written. Show message manually
                    Notifications.ShowNotificationDialog?.Invoke(NotificationSeverity.INFO,
                        AppMessages.NeedsConfirmedDatapathTitle, AppMessages.NeedsConfirmedDatapathMessage,
                        false, null, false);
                }

                _application.Shutdown(ExitCode.ERROR_DATA_PATH_NOT_FOUND); // invalid datapath

                return;
            }

            // user accepted datapath. Start syncing.
            if (_isShuttingDown) return;

            _trayIcon.ShowTrayIconWithDefaultIconState();

            // May wait on an update dialog; with updates disabled it completes at once with
            // NoUpdate.
            var updateCheckResult = await CheckForUpdatesAsync();
            // Declining a forced update informs the user and exits with
            // ERROR_FORCED_UPDATE_DECLINED; the tray icon shown above is disposed by the shutdown.
            if (updateCheckResult.ForcedUpdateDeclined && !_isShuttingDown)
            {
                Notifications.ShowNotificationDialog?.Invoke(NotificationSeverity.INFO,
                    AppMessages.NotificationUpdateForcedTitle,
                    AppMessages.NotificationUpdateForcedMessage,
                    false, null, false);

                _application.Shutdown(ExitCode.ERROR_FORCED_UPDATE_DECLINED);

                return;
            }

            if (_isShuttingDown) return;

            // Periodic background checks start only when no update was declined in this session;
            // with updates disabled, StartRegularUpdateCheckAsync returns at once anyway.
            if (!updateCheckResult.UpdateDeclined)
            {
                await StartRegularUpdateCheckAsync();
            }

            // When no user is active the login window is requested; if ShowLoginWindow is null,
            // nothing is shown and the engine still starts.
            var noUserAvailable = !await _userResource.HasActiveUserAsync(cToken);
            if (noUserAvailable)
            {
                Notifications.ShowLoginWindow?.Invoke();
                if (_isShuttingDown) return;
            }

            // The engine starts only after every prompt has passed, and event tracking starts only
            // once the engine has started.
            await _syncEngine.StartAsync(cToken);

            _syncEventTracker.StartTracking();
        }

        private void LoadSettings()
        {
            _settingsResource.LoadSettings();
            // Proxy settings are applied after loading so they use the loaded values.
            _settingsResource.ApplyProxySettings();
        }

        private void CleanupUpdateFilesIfNecessary(string[] args)
        {
            // Update cleanup runs only when the app was launched with the /cleanUpdate argument.
            if (args.IndexOf("/cleanUpdate") != -1)
            {
                _updateResource.CleanupUpdate();
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "There is not much we can do if app activation fails.")]
        private void ReactOnApplicationAlreadyRunning()
        {
            // A failure to open the settings window of the running instance is only logged; this
            // instance shuts down either way.
            try
            {
                _coreShellConnectionResource.ShowSettingsWindow();
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to react to application already running", ex);
            }

            // The exit code ERROR_ALREADY_RUNNING tells ShutdownApplication not to stop the
            // engine and not to release a mutex this instance never owned.
            _application.Shutdown(ExitCode.ERROR_ALREADY_RUNNING);
        }

        private Task<ClientUpdateDialogResult> CheckForUpdatesAsync()
        {
            // A DISABLE_UPDATES registry value short-circuits to an already completed NoUpdate
            // result, so the update resource is never called.
            if (_settingsResource.IsSetInRegistry(SettingKeys.DISABLE_UPDATES))
            {
                _logger.Debug("Automatic updates are disabled. Skipping update check.");
                return Task.FromResult(ClientUpdateDialogResult.NoUpdate);
            }

            return _updateResource.CheckForUpdatesAsync(_updateCheckTokenSource.Token);
        }

        private Task StartRegularUpdateCheckAsync()
        {
            // The same registry switch that skips the one-off check also keeps the periodic check
            // from starting.
            if (_settingsResource.IsSetInRegistry(SettingKeys.DISABLE_UPDATES))
            {
                return Task.CompletedTask;
            }

            return _regularUpdateCheckResource.StartRegularUpdateCheckAsync(
                _constantsResource.UpdateCheckBackgroundIntervalSeconds,
                _updateCheckTokenSource.Token);
        }

        /// <param name="e">Contains information about session end.</param>
        public void OnSessionEnding(ISessionEndingEventArgs e)
        {
            // While shutdown is already running the OS session end is not held back; otherwise it
            // is delayed until HandleSessionEnding finishes.
            if (_isShuttingDown)
            {
                _logger.Debug("Application is already shutting down. Not delaying OS session end.");
                return;
            }

            _logger.Info($"User is ending the current session. Reason: '{e.ReasonSessionEnding}'.");

            // cancel the session ending and delay it by displaying a window explaining what we are doing
            e.Cancel = true;

            HandleSessionEnding();
        }

        /// <summary>
        /// Runs the shutdown with exit code 0 while the session end is held, then always calls
        /// Exit(GRACEFUL_EXIT), even if shutdown threw or timed out. The session-end operation is
        /// disposed when the try block ends, before Exit.
        /// </summary>
        private void HandleSessionEnding()
        {
            try
            {
                using var sessionEndOperation = _sessionEndResource.BeginSessionEndOperation();
                _application.MainWindow = sessionEndOperation.HiddenSessionEndWindow; // avoid application shutdown after login window closes
                sessionEndOperation.DelaySessionEnd();

                ShutdownApplication(0);
            }
            catch (Exception ex)
            {
                _logger.Debug("App shutdown failed", ex);
            }

            _environmentResource.Exit(ExitCode.GRACEFUL_EXIT);
        }

        /// <summary>
        /// ShutdownApplication returns true when it completed or had already run; only a core stop
        /// that failed, was cancelled or timed out leads to a forced Exit with the same code.
        /// </summary>
        public void OnApplicationExit(int exitCode)
        {
            bool shutDownCompleted = ShutdownApplication(exitCode);
            if (!shutDownCompleted)
            {
                _environmentResource.Exit(exitCode);
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private bool ShutdownApplication(int exitCode)
        {
            if (_isShuttingDown) return true; // avoid multiple shut down methods

            _logger.Info($"Shutting down application with exit code '{exitCode}' ...");

            // The flag is set before any teardown so repeat calls and pending startup steps see it
            // immediately.
            _isShuttingDown = true;

            _trayIcon.MakeNonInteractable();

            // If shutdown takes to long and a force exit is triggered
            // (i.e. user wants to exit), we must cancel all long-running tasks
            _updateCheckTokenSource.CleanupSource();

            // Cancel all startup task
            _startupTokenSource.CleanupSource();
            _startupTokenSource = null;

            _syncEventTracker.StopTracking();

            var shutdownCompleted = true;

            // For a second instance only the tracker and tray teardown run, and shutdown counts as
            // completed.
            if (exitCode != (int)ExitCode.ERROR_ALREADY_RUNNING)
            {
                shutdownCompleted = StopCoreAndWaitStopped();

                // only release app mutex after core shutdown was completed
                // to ensure that the app is only shown in task manager when the core is actual stopped
                _appMutexResource.Release();
            }

            // The tray icon is disposed on every path, including a timed-out core stop.
            _trayIcon.Dispose();

            if (!shutdownCompleted)
            {
                _logger.Debug($"Shutdown was cancelled or timed out (exit code '{exitCode}'). Exiting now...");
                return false;
            }

            _logger.Debug($"Shut down completed (exit code '{exitCode}')");
            return true;
        }

        /// <summary>
        /// Runs Stop on a long-running task and blocks the caller on an event until it is signalled
        /// or the timeout token fires. It returns true only when Stop finished without throwing.
        /// For example, if Stop takes 8 seconds, Wait throws at 5 seconds and the result is false;
        /// if Stop throws, the error is logged, the event is set and coreShutdownCompleted stays
        /// false.
        /// </summary>
        private bool StopCoreAndWaitStopped()
        {
            // block until core is stopped
            // Timeout for safety in case something is not working as expected
            using (CancellationTokenSource shutdownCancellationSource = new CancellationTokenSource(TimeSpan.FromSeconds(MAX_SHUTDOWN_WAIT_TIME_SECONDS)))
            {
                CancellationToken cToken = shutdownCancellationSource.Token;
                using (ManualResetEventSlim shutDownCompleteEvent = new ManualResetEventSlim())
                {
                    var coreShutdownCompleted = false;
                    // StartNew with an async lambda returns a task that completes at the first
                    // await, so it is the event, not that task, that marks the end of Stop. If the
                    // token is already cancelled the lambda never runs, and Wait then throws,
                    // giving false.
                    Task.Factory.StartNew(async () =>
                    {
                        try
                        {
                            await _syncEngine.Stop(cToken);
                            coreShutdownCompleted = true;
                        }
                        catch (OperationCanceledException)
                        {
                            _logger.Warn("Shut-down core was cancelled or timed out.");
                        }
                        catch (Exception ex)
                        {
                            _logger.Error("Failed to gracefully shut-down core", ex);
                        }
                        finally
                        {
                            // Set on every outcome so the waiting thread is released at once
                            // instead of waiting out the timeout.
                            shutDownCompleteEvent.Set();
                        }
                    }, cToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);

                    try
                    {
                        shutDownCompleteEvent.Wait(cToken);
                    }
                    catch (OperationCanceledException)
                    {
                        return false; // cancelled but app should shut down now. Continue and exit.
                    }

                    // Read only after the event was set, so it reflects how Stop ended.
                    return coreShutdownCompleted;
                }
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public async Task HandleUnexpectedExceptionAsync(Exception e, bool isFatal)
        {
            // Path-too-long errors and cancellations are logged at debug level and otherwise
            // ignored.
            if (e is PathTooLongException || e is OperationCanceledException)
            {
                _logger.Debug(e);
                return;
            }

            _logger.Fatal($"Uncaught exception! IsFatal: {isFatal}");
            _logger.Fatal(e);

            // Every other exception is logged as fatal, but only the first one in the process sets
            // the provider's error status and goes to the uncaught exception handler; later ones
            // are only logged.
            if (Interlocked.CompareExchange(ref _uncaughtExceptionReceived, 1, 0) == 0) // only handle first exception
            {
                _torneTorSyncProvider.SetProviderStatus(Vanara.PInvoke.CldApi.CF_SYNC_PROVIDER_STATUS.CF_PROVIDER_STATUS_ERROR);
                await _uncaughtExceptionResource.HandleExceptionAsync(e, isFatal, CancellationToken.None);
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "Final handler for unhandled dispatcher exceptions. There is nothing we can do recover after having received an unknown exception.")]
        public async void HandleDispatcherException(IDispatcherUnhandledExceptionArgs e)
        {
            try
            {
                // Handled is set before the first await, because the dispatcher reads it once this
                // async void handler returns at that await.
                e.Handled = true;
                await HandleUnexpectedExceptionAsync(e.Exception, true);
            }
            catch (Exception exception)
            {
                _logger.Fatal("Error handling unexpected dispatcher exception. We cannot recover from this.",
                    exception);
            }
        }
    }
}
