/*
 * Drives the engine's handler for otherwise unhandled exceptions. Each test resolves
 * IUncaughtExceptionResource from a fresh TestKernel, hands it an exception, and checks the
 * ErrorLevel it returns and the dialogs it raised. The constructor points the data folder at the
 * kernel's directory through the policies registry value. It also captures fatal-error dialog
 * texts in a list. DisposeAsync resets the static flags the handler sets, so the next test in the
 * collection starts clean. The crash test spans two engine lifetimes: it writes the crash marker
 * itself and lets the restarted engine report it.
 */
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using System.Text.Json;
using TorneTor.Notification;
using TorneTor.Resource.ErrorHandling;
using TorneTor.Resource.Persistence;
using TorneTor.Rest.Exceptions;
using TorneTor.Tests.Support;
using TorneTor.Utils;
using TorneTor.Utils.Dialog;

namespace TorneTor.Tests.Services;

/// <summary>
/// Exceptions no one else handled (IUncaughtExceptionResource): the client lives with some, a
/// critical one leaves a crash marker that the next start reports. An administrator has set the
/// data folder to a folder of the test.
/// </summary>
[Collection(EngineCollection.Name)]
public sealed class UncaughtExceptionTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own engine, database and
    /// data folder.
    /// </summary>
    private readonly TestKernel _engine = new();
    /// <summary>
    /// Texts handed to the fatal-error dialog, in order; its count tells how many exceptions were
    /// treated as critical.
    /// </summary>
    private readonly List<string> _fatalDialogs = new();

    public UncaughtExceptionTests()
    {
        // Must come before DataPathUtils.Load, so the loaded paths, among them CrashDumpFilePath,
        // lie in this engine's folder.
        WindowsRegistryUtils.SetValueAtPoliciesHklmPath("DataDirPath", _engine.DataDirectory);
        DataPathUtils.Load();
        // Records the text and returns a result with both flags false, so nothing waits for a
        // user.
        Notifications.ShowFatalErrorDialogWindow = text =>
        {
            _fatalDialogs.Add(text);
            return new QuestionDialogResult(false, false);
        };
    }

    /// <summary>
    /// Creates the engine's database before any test body runs.
    /// </summary>
    public Task InitializeAsync() => _engine.Get<IPersistenceResource>().InitializeDbPersistenceAsync(_engine.DatabasePath, CancellationToken.None);

    public Task DisposeAsync()
    {
        // Static state that a critical exception sets (HasReceivedException); without clearing it,
        // it would carry into the next test of the collection.
        BackgroundThreadExceptionHandler.ClearException();
        // The invalid-key dialog is shown once per process, so this reset lets
        // TheInvalidKeyDialogIsShownOnce count from zero whatever order the tests run in.
        UncaughtExceptionResource.ResetInvalidKeyExceptionShown();
        _engine.Dispose();
        return Task.CompletedTask;
    }

    [Fact]
    public async Task ACriticalExceptionIsShownAndItsCrashReportedAtTheNextStart()
    {
        var crash = new InvalidOperationException("state 4242 cannot be");

        // The overload without runtimeTerminating; an InvalidOperationException is not one of the
        // kinds the client lives with, so it comes back CRITICAL.
        ErrorLevel level = await _engine.Get<IUncaughtExceptionResource>().HandleExceptionAsync(crash, CancellationToken.None);

        Assert.Equal(ErrorLevel.CRITICAL, level);
        Assert.Contains("state 4242 cannot be", Assert.Single(_fatalDialogs));
        Assert.True(BackgroundThreadExceptionHandler.HasReceivedException);

        // The crash marker as the crashed run leaves it. (Here the run cannot write it: its memory
        // figures come from Microsoft.VisualBasic's ComputerInfo, part of the Windows desktop runtime.)
        File.WriteAllText(DataPathUtils.CrashDumpFilePath, JsonSerializer.Serialize(new ErrorDumpInfo
        {
            ExceptionTypeName = crash.GetType().Name, ExceptionMessage = crash.Message, ExceptionStackTrace = "at Sync.Step()"
        }));
        // Models the next program start: the restarted engine reads the marker from the same data
        // folder.
        _engine.Restart();
        var asked = new List<(string Summary, string Report)>();
        // Records the summary and report the user would be asked to send, answering with a result
        // whose flags are all false.
        Notifications.ReportError = (summary, report) =>
        {
            asked.Add((summary, report));
            return new ReportErrorDialogResult(false, null, false, false);
        };
        // Called twice: the first call reports and deletes the marker, so the second finds none,
        // which Assert.Single on asked confirms.
        await _engine.Get<IUncaughtExceptionResource>().CheckForAndReportPreviousCrashAsync(CancellationToken.None);
        await _engine.Get<IUncaughtExceptionResource>().CheckForAndReportPreviousCrashAsync(CancellationToken.None);

        var (summary, report) = Assert.Single(asked);
        // The summary is type name, message and stack trace on separate lines; ReplaceLineEndings
        // keeps the check independent of the platform's newline.
        Assert.Equal("InvalidOperationException\nstate 4242 cannot be\nat Sync.Step()", summary.ReplaceLineEndings("\n"));
        Assert.Contains("state 4242 cannot be", report);
        Assert.False(File.Exists(DataPathUtils.CrashDumpFilePath));
    }

    /// <summary>
    /// Rows are exception, whether the runtime is terminating, and expected level. A locked
    /// database (SQLite code 5) and a server failure are warnings, and a full disk (code 13) is an
    /// error. The same server failure turns critical once the runtime terminates, and a
    /// CryptographicException is critical even when it does not.
    /// </summary>
    public static TheoryData<Exception, bool, ErrorLevel> Levels() => new()
    {
        { new SqliteException("database is locked", 5), false, ErrorLevel.WARN },
        { new RestClientException("the server answered 500"), false, ErrorLevel.WARN },
        { new SqliteException("database or disk is full", 13), false, ErrorLevel.ERROR },
        { new RestClientException("the server answered 500"), true, ErrorLevel.CRITICAL },
        { new CryptographicException("key not valid"), false, ErrorLevel.CRITICAL },
    };

    [Theory]
    [MemberData(nameof(Levels))]
    public async Task ExceptionsTheClientCanLiveWithAreNotCritical(Exception exception, bool runtimeTerminating, ErrorLevel expected)
    {
        ErrorLevel level = await _engine.Get<IUncaughtExceptionResource>().HandleExceptionAsync(exception, runtimeTerminating, CancellationToken.None);

        Assert.Equal(expected, level);
        // Exactly one fatal dialog for a critical level, none for the others.
        Assert.Equal(expected == ErrorLevel.CRITICAL ? 1 : 0, _fatalDialogs.Count);
    }

    [Fact]
    public async Task TheInvalidKeyDialogIsShownOnce()
    {
        int shown = 0;
        Notifications.ShowInvalidKeyDialog = () => shown++;
        var handler = _engine.Get<IUncaughtExceptionResource>();

        await handler.HandleExceptionAsync(new CryptographicException("key not valid"), CancellationToken.None);
        await handler.HandleExceptionAsync(new CryptographicException("key not valid"), CancellationToken.None);

        // Both exceptions are critical and each raises the fatal dialog, but the invalid-key
        // dialog appears for the first one only.
        Assert.Equal(1, shown);
        Assert.Equal(2, _fatalDialogs.Count);
    }
}
