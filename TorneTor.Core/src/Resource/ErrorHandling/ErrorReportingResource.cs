/*
 * Drives the user-facing error report flow: it builds a text report from an error dump and the
 * stored user IDs, shows it in the Notifications.ReportError dialog and, if the user confirms,
 * uploads it by HTTP POST to the distributor's report URL. When the user opts in to logs or the
 * database, ErrorReportDataPack first builds an archive, which is uploaded as a separate multipart
 * request and then deleted, and the text report follows. Both uploaded file names share one
 * timestamp-based report name. Uploads report progress and honour cancellation through a
 * ProgressBeacon window. The public report methods catch failures and log them, and during sending
 * also show a toast, instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.CommunicationService.Model;
using TorneTor.Config;
using TorneTor.Localization;
using TorneTor.Notification;
using TorneTor.Persistence.User;
using TorneTor.Resource.Persistence;
using TorneTor.Resources.Common.Config;
using TorneTor.Rest.Clients;
using TorneTor.Rest.Clients.User;
using TorneTor.Utils;
using TorneTor.Utils.Dialog;
using log4net;
using Ninject;

namespace TorneTor.Resource.ErrorHandling;

public class ErrorReportingResource : IErrorReportingResource
{
    private readonly ILog _logger = LogManager.GetLogger(typeof(ErrorReportingResource));

    private readonly IUserPersistence _userPersistence;
    private readonly IDistributorInfoResource _distributorInfoResource;
    private readonly ErrorDumpResource _errorDumpResource;
    private readonly IPersistenceResource _persistenceResource;


    [Inject]
    public ErrorReportingResource(IUserPersistence userPersistence, IDistributorInfoResource distributorInfoResource, ErrorDumpResource errorDumpResource, IPersistenceResource persistenceResource)
    {
        _userPersistence = userPersistence;
        _distributorInfoResource = distributorInfoResource;
        _errorDumpResource = errorDumpResource;
        _persistenceResource = persistenceResource;
    }


    /// <summary>
    /// Looked up anew on each upload rather than cached in this class.
    /// </summary>
    private string UploadUrl => _distributorInfoResource.ReportUploadUrl;


    public Task ReportErrorAsync(ErrorReportTag tag, string summary, CancellationToken cToken)
    {
        return ReportErrorAsync(tag, summary, null, cToken);
    }


    public Task ReportExceptionAsync(ErrorReportTag tag, ErrorDumpInfo errorInfo, CancellationToken cToken)
    {
        // Without dump info the dialog summary falls back to a fixed text and the dump is passed
        // on as null.
        return ReportErrorAsync(tag, errorInfo?.ErrorString ?? "No exception info", errorInfo, cToken);
    }


    /// <summary>
    /// Creates a report, shows it to the user and sends it afterwards (interactive).
    /// </summary>
    private async Task ReportErrorAsync(ErrorReportTag tag, string summary, ErrorDumpInfo errorInfo, CancellationToken cToken)
    {
        // Any failure, whether in building, the dialog or the upload, is only logged here, so this
        // method never throws to its caller.
        try
        {
            string report = await CreateReportAsync(tag, cToken, errorInfo);
            await ReportInteractively(tag, summary, report);
        }
        catch (OperationCanceledException)
        {
            _logger.Warn("Error report has been canceled");
        }
        catch (Exception ex)
        {
            _logger.Error("Unable to send error report.", ex);
        }
    }


    /// <summary>
    /// Creates a report including the information about the occured exception.
    /// </summary>
    public async Task<string> CreateReportAsync(ErrorReportTag tag, CancellationToken cToken, ErrorDumpInfo errorInfo = null)
    {
        // On failure it returns the dump's error string, or else the text of the failure itself,
        // so callers always get some report text to show.
        try
        {
            IEnumerable<string> userIds = await GetUserIdsAsync(cToken);
            return await _errorDumpResource.CreateErrorReportAsync(tag, userIds, cToken, errorInfo);
        }
        catch (Exception ex)
        {
            _logger.Error("Unable to generate report.", ex);
            return errorInfo?.ErrorString ?? ex.ToString();
        }
    }


    private async Task<IEnumerable<string>> GetUserIdsAsync(CancellationToken cToken)
    {
        // Any failure while loading users yields an empty list, so the report is still created
        // without user IDs.
        try
        {
            var allUsers = await _userPersistence.LoadAllUsersAsync(cToken);
            return allUsers.Select(u => u.Id);
        }
        catch
        {
            return Array.Empty<string>();
        }
    }


    private Task ReportInteractively(ErrorReportTag tag, string summary, string report)
    {
        // The dialog is an optional delegate; with no handler registered, or a result that isn't
        // confirmed, nothing is sent.
        ReportErrorDialogResult dialogResult = Notifications.ReportError?.Invoke(summary, report);

        return dialogResult?.UserConfirmed == true
            ? SendReportAsync(tag, dialogResult, report)
            : Task.CompletedTask;
    }


    /// <summary>
    /// Sends the report which includes error dump and additional user message.
    /// </summary>
    public async Task SendReportAsync(ErrorReportTag tag, ReportErrorDialogResult dialogResult, string report)
    {
        try
        {
            _logger.Debug($"Creating user report of type '{tag}' (IncludeAllLogs: {dialogResult.IncludeAllLogs} IncludeDatabase: {dialogResult.IncludeDatabase})");

            // The progress window may be null; if present, it is disposed when this block ends,
            // whether the uploads succeed or throw.
            using (var beacon = Notifications.ShowProgressWindow?.Invoke(Messages.SendReportProgressTitle, Messages.SendReportProgressStartDescription, 0, 1))
            {
                // One name ties both uploads together: the archive goes up as Data_<name>.tar.gz
                // and the text as Report_<name>.log.
                string reportName = $"{DateTime.UtcNow:yyyyMMddhhmmss}";

                if (dialogResult.IncludeAllLogs || dialogResult.IncludeDatabase)
                    await CreateAndUploadDataPackAsync(dialogResult, reportName, beacon);

                beacon?.Indeterminate(Messages.SendReportProgressUploadDescription, true);
                var formData = CreateBasicReportFormData(reportName, dialogResult.UserMessage, report);

                await UploadFormDataAsync(formData, beacon);
            }

            _logger.Debug($"Error report of type '{tag}' sent (IncludeAllLogs: {dialogResult.IncludeAllLogs} IncludeDatabase: {dialogResult.IncludeDatabase}).");
            // The success toast appears only after every upload has returned without error.
            Notifications.ShowToast?.Invoke(ToastSettings.Info(Messages.ReportSentNotification, "user_report"));
        }
        catch (OperationCanceledException)
        {
            // Cancelling through the progress window's token ends here, without an error toast.
            _logger.Warn("Uploading the error report has been cancelled by the user.");
        }
        catch (Exception ex)
        {
            Notifications.ShowToast?.Invoke(ToastSettings.Error(Messages.FailedToSendReportNotification, "user_report"));
            _logger.Error("Unable to upload report.", ex);
        }
    }


    private async Task CreateAndUploadDataPackAsync(ReportErrorDialogResult dialogResult, string reportName, ProgressBeacon beacon)
    {
        // A null path tells ErrorReportDataPack to skip that source.
        string logDirectory = dialogResult.IncludeAllLogs ? Path.Combine(Constants.LocalDataPath, "log") : null;
        string databasePath = dialogResult.IncludeDatabase ? DataPathUtils.DatabasePath : null;
        // The archive is written into the local data folder itself, and its scratch folder sits
        // next to it while packing.
        string dataPackPath = Path.Combine(Constants.LocalDataPath, reportName + ".tar.gz");

        try
        {
            if (dialogResult.IncludeDatabase)
            {
                // Collect pages from WAL and move it to database
                await _persistenceResource.CheckpointAsync(beacon?.Token ?? CancellationToken.None);
            }

            var reportDataPack = new ErrorReportDataPack(dataPackPath, logDirectory, databasePath, beacon);

            await reportDataPack.CreateAsync();

            // No archive means neither source existed on disk; this is not an error, and the text
            // report is still uploaded afterwards.
            if (!File.Exists(dataPackPath))
                return;

            beacon?.Indeterminate(Messages.SendReportProgressUploadAdditionalDataDescription, true);

            // The stream stays open until the upload has read it, then closes before the finally
            // deletes the file.
            await using FileStream dataPackFileStream = File.OpenRead(dataPackPath);
            var formData = CreateDataFormData(reportName, dataPackFileStream);
            await UploadFormDataAsync(formData, beacon);
        }
        finally
        {
            // Also runs after failures and cancellation, so no archive stays behind in the local
            // data folder.
            if (File.Exists(dataPackPath))
                File.Delete(dataPackPath);
        }
    }


    private static MultipartFormDataContent CreateBasicReportFormData(string reportName, string optionalDescription, string report)
    {
        string reportDocumentName = "Report_" + reportName + ".log";
        // The form has one part named "document"; only its file name tells a text report from a
        // data archive.
        return new MultipartFormDataContent
        {
            { new StringContent(MergeOptionalDescriptionAndReport(optionalDescription, report)), "document", reportDocumentName }
        };
    }


    private static MultipartFormDataContent CreateDataFormData(string reportName, Stream dataFileStream)
    {
        string reportDocumentName = "Data_" + reportName + ".tar.gz";

        return new MultipartFormDataContent
        {
            { new StreamContent(dataFileStream), "document", reportDocumentName }
        };
    }


    private async Task UploadFormDataAsync(MultipartFormDataContent formData, ProgressBeacon beacon)
    {
        using var httpClient = new SendReportHttpClient();
        // With no client timeout, long archive uploads can be stopped only through the beacon
        // token.
        httpClient.Timeout = Timeout.InfiniteTimeSpan;

        // Wrapping the form lets upload progress drive the beacon while keeping the form's
        // headers, including its multipart Content-Type.
        HttpContent progressHttpContent = new HttpContentWithProgress(formData, progress =>
        {
            beacon?.ReportProgress(progress);
        });

        HttpResponseMessage response = await httpClient.PostAsync(UploadUrl, progressHttpContent, beacon?.Token ?? CancellationToken.None);

        // A non-success status becomes an ErrorReportException, which SendReportAsync turns into a
        // failure toast and a log entry.
        if (!response.IsSuccessStatusCode)
        {
            _logger.ErrorFormat($"Unable to upload report. Got status code '{response.StatusCode}'.");
            throw new ErrorReportException($"Unable to upload report. Got status code '{response.StatusCode}'");
        }
    }


    private static string MergeOptionalDescriptionAndReport(string optionalDescription, string report)
    {
        // A blank or whitespace-only message is dropped; otherwise it heads the report, e.g.
        // "Crashed on save", an empty line, then the report text.
        if (string.IsNullOrWhiteSpace(optionalDescription))
            return report;

        return optionalDescription + Environment.NewLine + Environment.NewLine + report;
    }


    /// <summary>
    /// Carries the HTTP failure message; SendReportAsync handles it in its general catch like any
    /// other error.
    /// </summary>
    private class ErrorReportException : Exception
    {
        public ErrorReportException(string message) : base(message)
        {
        }
    }


    /// <summary>
    /// Writes out the wrapped content while reporting the fraction sent so far, and acts as its own
    /// IProgress target.
    /// </summary>
    private class HttpContentWithProgress : HttpContent, IProgress<double>
    {
        private const int BUFFER_SIZE = 81920;
        private const int REPORT_PROGRESS_INTERVAL_MS = 100;

        private readonly HttpContent _innerContent;
        private readonly Action<double> _onProgress;
        private DateTime _lastProgressReportTime;


        public HttpContentWithProgress(HttpContent innerContent, Action<double> onProgress)
        {
            _innerContent = innerContent;
            _onProgress = onProgress;
            // Headers are copied once at construction, so the wrapper is sent with the same
            // Content-Type as the wrapped form.
            CopyHeaders();
        }


        private void CopyHeaders()
        {
            foreach (var header in _innerContent.Headers)
            {
                Headers.Add(header.Key, header.Value);
            }
        }


        protected override async Task SerializeToStreamAsync(Stream stream, System.Net.TransportContext context)
        {
            // Reads the whole inner content as a stream and copies it out in 81920-byte chunks,
            // passing that stream's Length as the total the progress fractions are based on.
            Stream outStream = await _innerContent.ReadAsStreamAsync();
            await outStream.CopyToWithProgressAsync(stream, BUFFER_SIZE, outStream.Length, this);
        }


        protected override bool TryComputeLength(out long length)
        {
            // If the inner content has no known length, this returns false with length 0;
            // otherwise it reports that same length.
            if (_innerContent.Headers is not { ContentLength: not null })
            {
                length = 0;
                return false;
            }

            // Overridden to prevent inefficient buffering in HttpClient (https://learn.microsoft.com/en-us/dotnet/api/system.net.http.httpcontent.trycomputelength?view=net-9.0#system-net-http-httpcontent-trycomputelength(system-int64@))
            length = _innerContent.Headers.ContentLength.Value;
            return true;
        }


        public void Report(double value)
        {
            // Throttles updates to one per 100 ms: the first call always passes because the
            // last-report time starts at DateTime.MinValue, and values arriving sooner are dropped
            // rather than queued.
            if ((DateTime.UtcNow - _lastProgressReportTime).TotalMilliseconds < REPORT_PROGRESS_INTERVAL_MS)
                return;

            _onProgress?.Invoke(value);
            _lastProgressReportTime = DateTime.UtcNow;
        }
    }
}
