/*
 * Drives the engine's error reporting end to end: a log line is written, a report is built and
 * sent with or without a data pack, and what the fixture server recorded is read back. The
 * constructor roots the local data path in the engine's data directory and points the distributor
 * configuration at the server. It records the ids of reports already on the shared server and
 * replaces the toast hook so shown notifications are collected. DisposeAsync releases the
 * distributor scope, the settings scope and the engine in the reverse of their creation order.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Text;
using TorneTor.CommunicationService.Model;
using TorneTor.Config;
using TorneTor.Notification;
using TorneTor.Resource.ErrorHandling;
using TorneTor.Resource.Persistence;
using TorneTor.Server;
using TorneTor.Tests.Support;
using TorneTor.Utils.Dialog;

namespace TorneTor.Tests.Services;

/// <summary>
/// Error reports (IErrorReportingResource with ErrorReportDataPack) as the settings' feedback
/// button sends them, received by the server at the distributor's reportUploadUrl. The local data
/// folder, where the logs are and the data pack is made, is a folder of the test.
/// </summary>
[Collection(EngineCollection.Name)]
public sealed class ErrorReportTests : IAsyncLifetime
{
    private readonly ServerFixture _server;
    private readonly TestKernel _engine = new();
    private readonly AppSettingsScope _settings = new();
    private readonly DistributorConfigurationScope _distributor;
    private readonly List<IToastSettings> _toasts = new();
    /// <summary>
    /// Report ids present at construction; the server is shared by the test collection, so other
    /// tests' reports stay out of NewReports.
    /// </summary>
    private readonly HashSet<string> _earlierReports;

    public ErrorReportTests(ServerFixture server)
    {
        _server = server;
        _settings.Set("localDataPathFormat", Path.Combine(_engine.DataDirectory, "{0}"));
        _distributor = DistributorConfigurationScope.PointAt(server);
        _earlierReports = [.. server.Reports().Select(o => o.Id)];
        // The static toast hook is replaced so each notification lands in _toasts instead of being
        // shown.
        Notifications.ShowToast = toast => _toasts.Add(toast);
    }

    public Task InitializeAsync() => _engine.Get<IPersistenceResource>().InitializeDbPersistenceAsync(_engine.DatabasePath, CancellationToken.None);

    public Task DisposeAsync()
    {
        _distributor.Dispose();
        _settings.Dispose();
        _engine.Dispose();
        return Task.CompletedTask;
    }

    private List<Report> NewReports() => [.. _server.Reports().Where(o => !_earlierReports.Contains(o.Id))];

    private static void WriteLog(string line)
    {
        Directory.CreateDirectory(Constants.LogDirPath);
        // WriteAllText overwrites the file, so the log holds only this one line.
        File.WriteAllText(Constants.LogFilePath, line + Environment.NewLine);
    }

    private static List<string> TarEntries(byte[] tarGz)
    {
        // The bytes are gzip-decompressed and the tar entries are read in order; GetNextEntry
        // returns null after the last entry.
        using var reader = new TarReader(new GZipStream(new MemoryStream(tarGz), CompressionMode.Decompress));
        List<string> names = [];
        while (reader.GetNextEntry() is { } entry)
        {
            names.Add(entry.Name);
        }
        return names;
    }

    [Fact]
    public async Task AFeedbackReportWithLogsAndDatabaseIsReceivedByTheServer()
    {
        WriteLog("log line 4711");
        var reporting = _engine.Get<IErrorReportingResource>();

        string report = await reporting.CreateReportAsync(ErrorReportTag.USER_FEEDBACK, CancellationToken.None);
        // This result differs from the one in WithNothingToPackOnlyTheReportIsSent only in its
        // last two arguments, and here a data pack goes out with the report.
        await reporting.SendReportAsync(ErrorReportTag.USER_FEEDBACK, new ReportErrorDialogResult(true, "It stopped syncing.", true, true), report);

        var received = NewReports();
        // One upload is the text report, the other the packed data.
        Assert.Equal(2, received.Count);
        Report text = Assert.Single(received, o => o.FileName.StartsWith("Report_") && o.FileName.EndsWith(".log"));
        Report data = Assert.Single(received, o => o.FileName.StartsWith("Data_") && o.FileName.EndsWith(".tar.gz"));
        // The middle parts of both names must match: for Report_X.log and Data_X.tar.gz both
        // slices give X, which ties the pair together.
        Assert.Equal(text.FileName["Report_".Length..^".log".Length], data.FileName["Data_".Length..^".tar.gz".Length]);
        string content = Encoding.UTF8.GetString(text.Data);
        Assert.StartsWith("It stopped syncing.", content);
        Assert.Contains("Tag: USER_FEEDBACK", content);
        Assert.Contains("log line 4711", content);
        // Ordinal order puts "TorneTor.sqlite" first because 'T' sorts before 'l'.
        Assert.Equal(["TorneTor.sqlite", "log/client.log"], TarEntries(data.Data).Order(StringComparer.Ordinal));
        // Slicing off "Data_" gives the local pack's file name, which must be gone after sending.
        Assert.False(File.Exists(Path.Combine(Constants.LocalDataPath, data.FileName["Data_".Length..])));
        Assert.Contains(_toasts, o => o.Message == TorneTor.Localization.Messages.ReportSentNotification);
    }

    [Fact]
    public async Task WithNothingToPackOnlyTheReportIsSent()
    {
        var reporting = _engine.Get<IErrorReportingResource>();

        await reporting.SendReportAsync(ErrorReportTag.USER_FEEDBACK, new ReportErrorDialogResult(true, null, true, false), "the report");

        Report text = Assert.Single(NewReports());
        Assert.Equal("the report", Encoding.UTF8.GetString(text.Data));
    }

    [Fact]
    public async Task AReportTheServerRefusesIsToldAsNotSent()
    {
        // This nested scope sends reports to a path the server does not accept and is disposed
        // when the test ends.
        using var wrongAddress = new DistributorConfigurationScope(new Dictionary<string, string> { ["reportUploadUrl"] = _server.BaseUrl + "/no-reports-here" });

        await _engine.Get<IErrorReportingResource>().SendReportAsync(ErrorReportTag.EXCEPTION, new ReportErrorDialogResult(true, null, false, false), "the report");

        Assert.Empty(NewReports());
        // A refused upload shows the failure toast.
        Assert.Contains(_toasts, o => o.Message == TorneTor.Localization.Messages.FailedToSendReportNotification);
    }

    [Fact]
    public async Task AnErrorIsReportedOnlyWhenTheUserConfirmsTheReport()
    {
        WriteLog("declined 1");
        // The first dialog is declined and the second confirmed.
        var answers = new Queue<bool>([false, true]);
        var asked = new List<(string Summary, string Report)>();
        // The dialog hook records the summary and report text it was shown and answers from the
        // queue.
        Notifications.ReportError = (summary, report) =>
        {
            asked.Add((summary, report));
            return new ReportErrorDialogResult(answers.Dequeue(), null, false, false);
        };
        var reporting = _engine.Get<IErrorReportingResource>();

        await reporting.ReportErrorAsync(ErrorReportTag.INCORRECT_SHUTDOWN, "not stopped correctly", CancellationToken.None);
        Assert.Empty(NewReports());
        await reporting.ReportErrorAsync(ErrorReportTag.INCORRECT_SHUTDOWN, "not stopped correctly", CancellationToken.None);

        Assert.Equal(["not stopped correctly", "not stopped correctly"], asked.Select(o => o.Summary));
        Assert.Contains("Tag: INCORRECT_SHUTDOWN", asked[0].Report);
        Report sent = Assert.Single(NewReports());
        // What the server received is exactly the report text shown in the confirmed dialog.
        Assert.Equal(asked[1].Report, Encoding.UTF8.GetString(sent.Data));
    }
}
