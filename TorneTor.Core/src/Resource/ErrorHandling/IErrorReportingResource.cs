/*
 * Declares error reporting by tag: reporting a summary or an exception dump, building a report
 * string, and sending a report with a dialog result.
 */
using TorneTor.CommunicationService.Model;
using TorneTor.Utils.Dialog;

namespace TorneTor.Resource.ErrorHandling;

public interface IErrorReportingResource
{
    Task ReportErrorAsync(ErrorReportTag tag, string summary, CancellationToken cToken);

    Task ReportExceptionAsync(ErrorReportTag tag, ErrorDumpInfo errorInfo, CancellationToken cToken);

    /// <summary>
    /// Unlike the other members, this one takes no cancellation token.
    /// </summary>
    Task SendReportAsync(ErrorReportTag tag, ReportErrorDialogResult dialogResult, string report);

    Task<string> CreateReportAsync(ErrorReportTag tag, CancellationToken cToken, ErrorDumpInfo? errorInfo = null);
}
