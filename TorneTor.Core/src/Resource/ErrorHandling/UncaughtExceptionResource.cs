/*
 * Classifies unhandled exceptions, reacts to them, and reports a crash left by an earlier run.
 * HandleExceptionAsync first tries the non-critical rules, which map transient, connectivity,
 * credential and disk-space errors to WARN or ERROR, with side effects such as dialogs or marking
 * the connection lost. Anything unmatched, or anything raised while the runtime is terminating,
 * takes the critical path. That path writes a JSON crash marker, shows the fatal dialog, may
 * restart the client and may kill the process. On a later start
 * CheckForAndReportPreviousCrashAsync reads that marker, deletes it and sends it to error
 * reporting.
 */
using TorneTor.Service;
using TorneTor.Utils;
using log4net;
using Ninject;
using TorneTor.Rest.Exceptions;
using Microsoft.Data.Sqlite;
using System;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.CommunicationService.Model;
using TorneTor.FileSystem.Util;
using TorneTor.Localization;
using TorneTor.Notification;
using TorneTor.Resource.Settings;
using System.IO;
using System.Text.Json;

namespace TorneTor.Resource.ErrorHandling;

public class UncaughtExceptionResource : IUncaughtExceptionResource
{
    private readonly ILog _logger = LogManager.GetLogger(typeof(UncaughtExceptionResource));
    private readonly IErrorReportingResource _errorReportingResource;
    private readonly IConnectivityTracker _connectivityTracker;
    private readonly IEnvironmentResource _environmentResource;
    private readonly IProcessUtils _processUtils;
    private readonly IFileUtils _fileUtils;
    private readonly IConstantsResource _constantsResource;

    /// <summary>
    /// Process-wide flag shared by all instances: 0 means the invalid-key dialog may be shown, 1
    /// means it already was. It is changed only through Interlocked.
    /// </summary>
    private static int _invalidKeyExceptionShown = 0;

    [Inject]
    public UncaughtExceptionResource(
        IErrorReportingResource errorReportingResource,
        IConnectivityTracker connectivityTracker,
        IEnvironmentResource environmentResource,
        IProcessUtils processUtils,
        IFileUtils fileUtils,
        IConstantsResource constantsResource)
    {
        _errorReportingResource = errorReportingResource;
        _connectivityTracker = connectivityTracker;
        _environmentResource = environmentResource;
        _processUtils = processUtils;
        _fileUtils = fileUtils;
        _constantsResource = constantsResource;
    }

    /// <summary>
    /// Treats the exception as raised while the runtime keeps running, so the non-critical rules
    /// are tried.
    /// </summary>
    public Task<ErrorLevel> HandleExceptionAsync(Exception e, CancellationToken cToken)
    {
        return HandleExceptionAsync(e, runtimeTerminating: false, cToken);
    }

    public async Task<ErrorLevel> HandleExceptionAsync(Exception e, bool runtimeTerminating, CancellationToken cToken)
    {
        // When the runtime is terminating, classification is skipped and every exception is
        // handled as critical.
        if (!runtimeTerminating)
        {
            var nonCriticalResult = await HandleNonCriticalErrorAsync(e, cToken);
            if (nonCriticalResult.HasValue)
            {
                return nonCriticalResult.Value;
            }
        }

        BackgroundThreadExceptionHandler.Throws(e);
        HandleCriticalError(e);
        return ErrorLevel.CRITICAL;
    }

    public async Task CheckForAndReportPreviousCrashAsync(CancellationToken cToken)
    {
        try
        {
            var crashMarkerPath = DataPathUtils.CrashDumpFilePath;
            if (!_fileUtils.FileExists(crashMarkerPath))
            {
                return;
            }

            // The marker is deleted after loading but before reporting, so if the report fails or
            // is cancelled it is not sent again on a later start. An empty file is reported with a
            // null dump.
            var errorDump = await TryLoadCrashMarkerAsync(crashMarkerPath, cToken);
            _fileUtils.DeleteFile(crashMarkerPath);

            await _errorReportingResource.ReportExceptionAsync(ErrorReportTag.EXCEPTION, errorDump, cToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is intentional - no log needed
        }
        catch (Exception e)
        {
            _logger.Fatal("Failed to read previous exception dump file", e);
        }
    }

    private async Task<ErrorDumpInfo?> TryLoadCrashMarkerAsync(string crashMarkerPath, CancellationToken cToken)
    {
        var content = await _fileUtils.FileReadAllTextAsync(crashMarkerPath, cToken);

        // Empty content yields null without attempting a JSON parse.
        if (content.IsNullOrEmpty())
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<ErrorDumpInfo>(content);
        }
        catch (JsonException jsonException)
        {
            _logger.Warn("Failed to deserialize crash marker", jsonException);
            return new ErrorDumpInfo { ExceptionMessage = content }; // Best effort: keep raw content as exception message
        }
    }

    /// <summary>
    /// Rules are checked in order and the first match decides; the returned task is always already
    /// completed. A CryptographicException is not classified: it may show the invalid-key dialog,
    /// then null is returned and the caller handles it as critical.
    /// </summary>
    private Task<ErrorLevel?> HandleNonCriticalErrorAsync(Exception e, CancellationToken cToken)
    {
        if (ExceptionUtils.IsTransientIOError(e))
        {
            return Task.FromResult<ErrorLevel?>(ErrorLevel.WARN);
        }

        // Disk-full is checked on the exception itself and on its innermost base exception, so a
        // wrapped SQLITE_FULL is also caught.
        if (IsDbOutOfDiskSpaceException(e) || IsDbOutOfDiskSpaceException(e.GetBaseException()))
        {
            Notifications.ShowOutOfDiskspaceDialog?.Invoke(DataPathUtils.DatabasePath);
            return Task.FromResult<ErrorLevel?>(ErrorLevel.ERROR);
        }

        if (ExceptionUtils.IsConnectionError(e))
        {
            _connectivityTracker.SetDisconnected();
            return Task.FromResult<ErrorLevel?>(ErrorLevel.WARN);
        }

        if (e is DecryptCredentialsException decryptCredentialsException)
        {
            Notifications.TryRecoverTokens?.Invoke(decryptCredentialsException.UserId, cToken);
            return Task.FromResult<ErrorLevel?>(ErrorLevel.WARN);
        }

        if (e is SqliteException { SqliteErrorCode: SQLitePCL.raw.SQLITE_BUSY or SQLitePCL.raw.SQLITE_LOCKED } or TooManyRequestsException or TemporaryException or RestClientException)
        {
            return Task.FromResult<ErrorLevel?>(ErrorLevel.WARN);
        }

        if (e is System.Security.Cryptography.CryptographicException)
        {
            // Only the caller that swaps 0 to 1 gets 0 back, so concurrent failures show the
            // dialog once until ResetInvalidKeyExceptionShown runs.
            if (Interlocked.CompareExchange(ref _invalidKeyExceptionShown, 1, 0) == 0)
            {
                Notifications.ShowInvalidKeyDialog?.Invoke();
            }
        }

        return Task.FromResult<ErrorLevel?>(null);
    }

    /// <summary>
    /// The crash marker is written first, so it exists before the dialog blocks or the process is
    /// killed. The dialog result is null when no handler is registered, which skips the restart.
    /// </summary>
    private void HandleCriticalError(Exception e)
    {
        WriteCrashMarker(e);

        var result = Notifications.ShowFatalErrorDialogWindow?.Invoke(e.ToString());

        // A restart with /crashRecovery is attempted only when the user confirmed, and a null from
        // StartProcess is treated as failure and only logged.
        if (result?.UserConfirmed == true && _processUtils.StartProcess(Environment.ProcessPath, "/crashRecovery") is null)
        {
            _logger.Warn("Failed to restart client during crash recovery.");
        }

        // The process is killed only when ExitOnCritical is set; otherwise control returns and the
        // caller gets CRITICAL.
        if (_constantsResource.ExitOnCritical)
        {
            _environmentResource.Kill(ExitCode.ERROR_UNEXPECTED_SHUTDOWN);
        }
    }

    /// <summary>
    /// Any failure here is caught and logged so the dialog and restart steps still run. An existing
    /// marker is deleted and replaced rather than kept.
    /// </summary>
    private void WriteCrashMarker(Exception e)
    {
        try
        {
            var crashMarkerPath = DataPathUtils.CrashDumpFilePath;
            var directory = Path.GetDirectoryName(crashMarkerPath);
            if (directory is null)
            {
                _logger.Fatal($"Cannot write crash marker! The marker file path '{crashMarkerPath}' is not valid. This crash might get lost.");
                return;
            }

            if (!_fileUtils.DirectoryExists(directory))
            {
                _fileUtils.CreateDirectory(directory);
            }

            if (_fileUtils.FileExists(crashMarkerPath))
            {
                _logger.Warn("Crash marker file already exists. This is unusual. Deleting previous marker.");
                _fileUtils.DeleteFile(crashMarkerPath);
            }

            var errorDump = ErrorDumpInfo.FromException(e);
            _fileUtils.FileWriteAllText(crashMarkerPath, JsonSerializer.Serialize(errorDump));
        }
        catch (Exception exception)
        {
            _logger.Fatal("Failure to write crash dump. This crash might get lost as we will not prompt the user to send it", exception);
        }
    }

    private static bool IsDbOutOfDiskSpaceException(Exception e)
    {
        // SQLITE_FULL is SQLite's result code for a full database or disk.
        return e is SqliteException { SqliteErrorCode: SQLitePCL.raw.SQLITE_FULL };
    }

    /// <summary>
    /// Setting the flag back to 0 lets the next CryptographicException in any instance show the
    /// dialog again.
    /// </summary>
    public static void ResetInvalidKeyExceptionShown()
    {
        Interlocked.Exchange(ref _invalidKeyExceptionShown, 0);
    }
}
