/*
 * Declares exception handling that classifies each exception as an ErrorLevel, plus a cancellable
 * check that reports a previous crash.
 */
namespace TorneTor.Resource.ErrorHandling;

public enum ErrorLevel
{
    WARN,
    ERROR,
    CRITICAL,
    HANDLED
}

public interface IUncaughtExceptionResource
{
    Task<ErrorLevel> HandleExceptionAsync(Exception e, CancellationToken cToken);

    Task<ErrorLevel> HandleExceptionAsync(Exception e, bool runtimeTerminating, CancellationToken cToken);

    Task CheckForAndReportPreviousCrashAsync(CancellationToken cToken);
}
