/*
 * Builds a gzip-compressed tar archive at a given path from an optional database file and the log
 * files of an optional directory, for attaching to an error report. CreateAsync first probes which
 * sources exist. It then copies them into a scratch folder next to the target file, the database
 * first and then the logs under a "log" subfolder, and finally packs every file of that folder
 * into the archive. Copies are retried on I/O errors, and an optional ProgressBeacon supplies
 * status text, progress and the cancellation token. The scratch folder is removed before and after
 * each run, and when no source exists nothing is written at all.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Localization;
using TorneTor.Utils;
using log4net;
using SharpCompress.Archives.Tar;
using SharpCompress.Common;
using SharpCompress.Writers;
using SharpCompress.Writers.Tar;

namespace TorneTor.Resource.ErrorHandling;

public class ErrorReportDataPack
{
    private const string LOG_DIRECTORY_NAME = "log";
    private const string LOG_FILE_PATTERN = "*.log*";
    /// <summary>
    /// Total copy tries per file, counting the first one, before an IOException is passed on.
    /// </summary>
    private const int COPY_DATA_FILE_MAX_ATTEMPTS = 5;

    private static readonly ILog _logger = LogManager.GetLogger(typeof(ErrorReportDataPack));

    private readonly string _dataPackPath;
    private readonly string _logDirectory;
    private readonly string _databasePath;
    /// <summary>
    /// May be null; every use goes through ?. or falls back to CancellationToken.None, so the pack
    /// also works without a progress window.
    /// </summary>
    private readonly ProgressBeacon _beacon;
    private readonly string _tmpDataDirectory;


    public ErrorReportDataPack(string dataPackPath, string logDirectory = null, string databasePath = null, ProgressBeacon beacon = null)
    {
        _dataPackPath = dataPackPath;
        _logDirectory = logDirectory;
        _databasePath = databasePath;
        _beacon = beacon;
        // Scratch folder beside the archive, named after it without its last extension:
        // "D:\x\report.tar.gz" gives "D:\x\report.tar".
        _tmpDataDirectory = Path.Combine(Path.GetDirectoryName(_dataPackPath)!, Path.GetFileNameWithoutExtension(_dataPackPath));
    }


    public async Task CreateAsync()
    {
        // With neither source given, or neither present on disk, the method returns before
        // touching the file system and no archive exists afterwards; callers check for the file,
        // since there is no return value.
        if (_logDirectory == null && _databasePath == null)
            return;

        bool databaseExists = ProbeDatabase();
        bool logfilesExist = ProbeLogData();

        if (!databaseExists && !logfilesExist)
            return;

        try
        {
            // Clears leftovers from an earlier interrupted run so they don't end up in the
            // archive.
            if (Directory.Exists(_tmpDataDirectory))
                Directory.Delete(_tmpDataDirectory, true);

            Directory.CreateDirectory(_tmpDataDirectory);

            if (_databasePath != null && databaseExists)
            {
                _beacon?.Indeterminate("Collecting database...", true);
                await CollectDatabaseAsync();
            }

            if (_logDirectory != null && logfilesExist)
            {
                _beacon?.Indeterminate("Collecting log files...", true);
                await CollectLogsAsync();
            }

            _beacon?.Indeterminate("Packing report data...", true);
            await PackReportAsync();
        }
        catch (Exception ex)
        {
            _logger.Error("Failed to create error data pack", ex);
            // Logged here, then rethrown to the caller; the finally below removes the scratch
            // folder on success, failure and cancellation alike.
            throw;
        }
        finally
        {
            if (Directory.Exists(_tmpDataDirectory))
                Directory.Delete(_tmpDataDirectory, true);
        }
    }


    private async Task PackReportAsync()
    {
        // File.Create truncates any existing archive at this path; the writer below is disposed
        // before this stream (reverse declaration order), so it can finish the archive before the
        // file closes.
        await using FileStream fileStream = File.Create(_dataPackPath);
        await using var writer = await WriterFactory.OpenAsyncWriter(fileStream, ArchiveType.Tar, new WriterOptions(CompressionType.GZip) { ArchiveEncoding = new ArchiveEncoding { Default = System.Text.Encoding.UTF8 } });

        // Entries come only from the scratch folder, subfolders such as log included.
        string[] filePaths = Directory.GetFiles(_tmpDataDirectory, "*", SearchOption.AllDirectories);

        for (int i = 0; i < filePaths.Length; i++)
        {
            string sourceFilePath = filePaths[i];
            _beacon?.Token.ThrowIfCancellationRequested();

            await using var sourceFileStream = File.OpenRead(sourceFilePath);
            // Entry names are relative to the scratch folder and use forward slashes, e.g.
            // "<tmp>\log\app.log" becomes "log/app.log".
            string entryPath = sourceFilePath[(_tmpDataDirectory.Length + 1)..].Replace("\\", "/");

            await writer.WriteAsync(entryPath, sourceFileStream, _beacon?.Token ?? CancellationToken.None);
            // Progress after writing file i is i divided by the file count: with 4 files it
            // reports 0, 0.25, 0.5 and 0.75.
            _beacon?.ReportProgress(string.Format(Messages.ErrorReportProgressPacking, Path.GetFileName(entryPath)), (double)i / filePaths.Length, true);
            await Task.Delay(50, _beacon?.Token ?? CancellationToken.None);
        }
    }


    private static async Task CopyFileWithRetryAsync(string srcPath, string dstPath, CancellationToken cToken = default)
    {
        int currentAttempt = 0;

        // If the token is already cancelled, the loop ends without copying and without an
        // exception; a cancellation during the wait below surfaces as an exception from
        // Task.Delay.
        while (!cToken.IsCancellationRequested)
        {
            try
            {
                File.Copy(srcPath, dstPath);
                break;
            }
            catch (DirectoryNotFoundException)
            {
                throw;
            }
            catch (FileNotFoundException)
            {
                throw;
            }
            catch (IOException ex)
            {
                // The pre-increment counts this failure: the fifth IOException is rethrown, giving
                // at most five copy attempts with a one-second wait after each of the first four.
                if (++currentAttempt >= COPY_DATA_FILE_MAX_ATTEMPTS)
                    throw;

                _logger.Error($"Unable to copy file from {srcPath} to {dstPath} (Attempt {currentAttempt + 1}/{COPY_DATA_FILE_MAX_ATTEMPTS})", ex);
                await Task.Delay(1000, cToken);
            }
        }
    }


    private async Task CollectLogsAsync()
    {
        string tmpLogDirectory = Path.Combine(_tmpDataDirectory, LOG_DIRECTORY_NAME);
        Directory.CreateDirectory(tmpLogDirectory);

        // Only files directly inside the log folder that match LOG_FILE_PATTERN are copied, and
        // they keep their names.
        string[] logFilePaths = Directory.GetFiles(_logDirectory, LOG_FILE_PATTERN, SearchOption.TopDirectoryOnly);

        foreach (string sourceLogFilePath in logFilePaths)
        {
            _beacon?.Token.ThrowIfCancellationRequested();

            string destLogFilePath = Path.Combine(tmpLogDirectory, Path.GetFileName(sourceLogFilePath));
            await CopyFileWithRetryAsync(sourceLogFilePath, destLogFilePath, _beacon?.Token ?? CancellationToken.None);
        }
    }


    private async Task CollectDatabaseAsync()
    {
        string tmpDestinationPath = Path.Combine(_tmpDataDirectory, Path.GetFileName(_databasePath));
        await CopyFileWithRetryAsync(_databasePath, tmpDestinationPath, _beacon?.Token ?? CancellationToken.None);
    }


    private bool ProbeLogData()
    {
        if (_logDirectory == null)
            return false;

        // Any file in the folder counts here, whatever its name, while CollectLogsAsync filters by
        // LOG_FILE_PATTERN.
        return Directory.Exists(_logDirectory) && Directory.GetFiles(_logDirectory).Length != 0;
    }

    private bool ProbeDatabase()
    {
        if (_databasePath == null)
            return false;

        return File.Exists(_databasePath);
    }
}
