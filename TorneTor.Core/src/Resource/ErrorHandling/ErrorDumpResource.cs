/*
 * Builds a plain-text error report by appending titled sections to one StringBuilder in a fixed
 * order: outline, app, settings, database, OS, system, an optional exception block and the tail of
 * the log file. StartSection and EndSection frame each section. Most data gathering sits in its
 * own try/catch, so a failing source writes a placeholder line and a log warning instead of
 * aborting the report. The log tail is found by scanning the file backwards in fixed-size chunks
 * and counting newline bytes. The decoded text is then trimmed to an exact line count.
 */
using TorneTor.CloudFileSystem;
using TorneTor.CommunicationService.Model;
using TorneTor.Common.Utils;
using TorneTor.Config;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Db.Update;
using TorneTor.Persistence.FileSystemEvents;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.Timeline;
using TorneTor.Resources;
using TorneTor.Resource.Persistence;
using TorneTor.Resource.Settings;
using TorneTor.Utils;
using log4net;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DriveInfo = System.IO.DriveInfo;
using FileUtils = TorneTor.FileSystem.Util.IFileUtils;

namespace TorneTor.Resource.ErrorHandling
{
    /// <summary>
    /// Holds only the readonly dependencies set in the constructor, so calls share no mutable
    /// state.
    /// </summary>
    public class ErrorDumpResource
    {
        /// <summary>
        /// Bytes read per backward step in ReadEndLinesAsync, and the size of the scan buffer that
        /// is reused across steps.
        /// </summary>
        private const int READ_END_LINES_CHUNK_SIZE = 64 * 1024; // 64 [kb]

        private readonly ILog _logger = LogManager.GetLogger(typeof(ErrorDumpResource));

        private readonly ISettingsResource _settingsResource;
        private readonly ITorneTorCloudFileSystem _cloudFileSystem;
        private readonly IDbExecutor _dbExecutor;
        private readonly IDbVersion _dbVersion;
        private readonly FileUtils _fileUtils;
        private readonly IPersistenceResource _persistenceResource;

        public ErrorDumpResource(
            ISettingsResource settingsResource, 
            ITorneTorCloudFileSystem cloudFileSystem,
            IDbExecutor dbExecutor,
            IDbVersion dbVersion,
            FileUtils fileUtils,
            IPersistenceResource persistenceResource)
        {
            _settingsResource = settingsResource;
            _cloudFileSystem = cloudFileSystem;
            _dbExecutor = dbExecutor;
            _dbVersion = dbVersion;
            _fileUtils = fileUtils;
            _persistenceResource = persistenceResource;
        }

        /// <summary>
        /// Sections are appended in call order, each awaited before the next, so the layout is
        /// fixed. When errorInfo is null, the exception section is skipped and the system section
        /// collects memory and thread figures at report time. A cancelled cToken does not throw out
        /// of the database or log steps: they catch every exception and write a failure line, so a
        /// report is still returned.
        /// </summary>
        public async Task<string> CreateErrorReportAsync(ErrorReportTag tag, IEnumerable<string> userIds, CancellationToken cToken, ErrorDumpInfo errorInfo = null)
        {
            var builder = new StringBuilder();

            AppendOutlineSection(builder, tag);
            AppendAppSection(builder, userIds);
            AppendAppSettingsSection(builder);
            await AppendDbSectionAsync(builder, cToken);
            AppendOsSection(builder);
            AppendSystemSection(builder, errorInfo);
            if (errorInfo != null)
            {
                AppendExceptionSection(builder, errorInfo);
            }
            await AppendLogSectionAsync(builder, cToken);

            return builder.ToString();
        }

        private void AppendOutlineSection(StringBuilder builder, ErrorReportTag tag)
        {
            StartSection(builder, "Outline");
            builder.AppendLine($"Tag: {tag}");
            builder.AppendLine($"Report time: {DateTime.Now}");
            EndSection(builder);
        }

        private async Task AppendLogSectionAsync(StringBuilder builder, CancellationToken cToken)
        {
            StartSection(builder, "Log file");
            try
            {
                // Any read failure, cancellation included, becomes an inline message instead of
                // propagating.
                builder.AppendLine(await ReadLogFileEndAsync(cToken));
            }
            catch (Exception e)
            {
                builder.AppendLine($"Unable to read log file: {e.Message}");
            }
            EndSection(builder);
        }

        private void AppendExceptionSection(StringBuilder builder, ErrorDumpInfo errorInfo)
        {
            StartSection(builder, "Exception");
            builder.AppendLine(errorInfo.ErrorString);
            EndSection(builder);
        }

        private void AppendAppSection(StringBuilder builder, IEnumerable<string> userIds)
        {
            StartSection(builder, "App Details");
            builder.AppendLine($"Name: {Assets.ApplicationName}");
            builder.AppendLine($"Version: {Constants.ApplicationVersion}");
            builder.AppendLine($"Users: {string.Join(", ", userIds)}");
            builder.AppendLine($"UI Culture: {CultureInfo.CurrentUICulture.DisplayName}");
            AddPackageInfo(builder);
            EndSection(builder);
        }

        private async Task AppendDbSectionAsync(StringBuilder builder, CancellationToken cToken)
        {
            StartSection(builder, "Database Details");
            try
            {
                // A missing database file skips every query below.
                if (!_fileUtils.FileExists(DataPathUtils.DatabasePath))
                {
                    builder.AppendLine("Database file not found");
                }
                else
                {
                    var dbSize = _fileUtils.GetFileSize(DataPathUtils.DatabasePath);
                    // Printed as the raw GetFileSize value, without the readable-size formatting
                    // used for the other sizes.
                    builder.AppendLine($"Size: {dbSize}");

                    // Each helper catches its own exceptions and writes a "<Failed to load>" line,
                    // so one failing query does not hide the others; the outer catch is left for
                    // the file existence and size calls.
                    await AddDbVersionAsync(builder, cToken);
                    await AddDbTotalRegistryEntriesAsync(builder, cToken);
                    await AddDbSizeHydratedDocumentsAsync(builder, cToken);
                    await AddDbPendingTimelineEventsAsync(builder, cToken);
                    await AddDbPendingFileSystemEventsAsync(builder, cToken);
                    await AddFreeListInfoAsync(builder, cToken);
                }
            }
            catch (Exception e)
            {
                builder.AppendLine("Failed to load database information");
                _logger.Warn("Failed to load database information", e);
            }
            EndSection(builder);
        }

        private void AppendAppSettingsSection(StringBuilder builder)
        {
            StartSection(builder, "App Settings");
            builder.AppendLine(_settingsResource.GetSettingsDumpString());
            EndSection(builder);
        }

        private void AppendSystemSection(StringBuilder builder, ErrorDumpInfo errorInfo)
        {
            StartSection(builder, "System Details");
            // Each Get*Section helper returns a placeholder string on failure, so this section
            // always gets three entries.
            builder.AppendLine(GetDriveInfoSection());
            builder.AppendLine(GetMemoryInfoSection(errorInfo));
            builder.AppendLine(GetThreadInfoSection(errorInfo));
            EndSection(builder);
        }

        private void AppendOsSection(StringBuilder builder)
        {
            StartSection(builder, "OS Details");
            builder.AppendLine($"Name: {AppEnvironmentUtils.WinProductName}");
            builder.AppendLine($"Version: {AppEnvironmentUtils.OSVersion}");
            builder.AppendLine($"64bit: {Environment.Is64BitOperatingSystem}");
            builder.AppendLine($"Architecture: {System.Runtime.InteropServices.RuntimeInformation.OSArchitecture}");
            builder.AppendLine($"Type: {AppEnvironmentUtils.WinProductType}");
            builder.AppendLine($"CLR Version: {Environment.Version}");
            builder.AppendLine($"CF-API Version: {_cloudFileSystem.CldAPIVersion}");
            builder.AppendLine($"User SID: {AppEnvironmentUtils.CurrentUserSID}");
            builder.AppendLine($"Session Info: ID={AppEnvironmentUtils.ProcessSessionId}, IsRemote={AppEnvironmentUtils.IsRemoteDesktopSession}, Interactive={AppEnvironmentUtils.IsUserInteractiveSession}");
            builder.AppendLine($"Machine Info: Name-Hash={Obfuscator.String(AppEnvironmentUtils.MachineName)}, GUID-Hash={Obfuscator.String(AppEnvironmentUtils.MachineGUID)}");
            // The FSLogix line appears only when a version string is present.
            if (!string.IsNullOrEmpty(AppEnvironmentUtils.FSLogixVersion))
            {
                builder.AppendLine($"FSLogix: {AppEnvironmentUtils.FSLogixVersion}");
            }
            EndSection(builder);
        }

        /// <summary>
        /// A header is the name plus a fixed rule line; EndSection adds one blank line to separate
        /// sections.
        /// </summary>
        private void StartSection(StringBuilder builder, string name)
        {
            builder.AppendLine($"{name}:");
            builder.AppendLine($"==================================================");
        }

        private void EndSection(StringBuilder builder)
        {
            builder.AppendLine($"");
        }

        private async Task<string> ReadLogFileEndAsync(CancellationToken cToken)
        {
            // A missing log file gives an empty section body rather than an error.
            if (!_fileUtils.FileExists(Constants.LogFilePath))
            {
                // log file does not exist
                return string.Empty;
            }

            // The same encoding is used both to find the newline byte and to decode the tail.
            return await ReadEndLinesAsync(Constants.LogFilePath, Constants.ErrorReportLogLines, Encoding.Default, cToken);
        }

        /// <summary>
        /// FileShare.ReadWrite lets the file be read while another handle still has it open for
        /// writing. It works in two passes. First, a backward scan only counts newline bytes to
        /// pick a start offset. Then one forward read runs from that offset to the end, and
        /// TrimToLastLines cuts the result down to maxLines.
        /// </summary>
        public async Task<string> ReadEndLinesAsync(string path, int maxLines, Encoding encoding, CancellationToken cToken)
        {
            await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            {
                // readStart moves from the end toward 0 and marks where the final forward read
                // begins.
                var readStart = fs.Length;

                if (readStart == 0)
                {
                    // empty file
                    return string.Empty;
                }

                // Only the first byte of the encoded newline is compared, so chunks are searched
                // as raw bytes without being decoded.
                var newLineBytes = encoding.GetBytes("\n");
                var newLineByte = newLineBytes[0];

                var buffer = new byte[READ_END_LINES_CHUNK_SIZE];
                var lineCount = 0;
                // backwards until new line is found the required number of times
                while (readStart > 0 && lineCount < maxLines)
                {
                    // Example: a 150 KB file gives a 64 KB read at offset 86 KB, then 64 KB at 22
                    // KB, then the last 22 KB at 0; Math.Min keeps the final step from passing the
                    // file start.
                    var bytesToRead = (int) Math.Min(READ_END_LINES_CHUNK_SIZE, readStart);
                    readStart -= bytesToRead;
                    fs.Seek(readStart, SeekOrigin.Begin);
                    await fs.ReadAsync(buffer, 0, bytesToRead, cToken);
                    // backwards counting of lines in chunk
                    for (var i = bytesToRead - 1; i >= 0; i--)
                    {
                        // Every newline in a chunk is counted, even after maxLines is reached, so
                        // the tail usually holds surplus lines that TrimToLastLines removes.
                        if (buffer[i] == newLineByte)
                        {
                            lineCount += 1;
                        }
                    }
                }

                // read to end
                byte[] tailBuffer = new byte[fs.Length - readStart];
                fs.Seek(readStart, SeekOrigin.Begin);
                await fs.ReadAsync(tailBuffer, 0, tailBuffer.Length, cToken);

                // convert to string
                var tail = encoding.GetString(tailBuffer);
                // Trimming happens on the decoded text because lines there are split on
                // Environment.NewLine, not on the single byte counted above.
                return TrimToLastLines(tail, maxLines);
            }
        }

        /// <summary>
        /// Returns the last numberOfLines lines, keeping the trailing newline if there is one; with
        /// fewer lines, the whole content comes back. Example where Environment.NewLine is "\r\n":
        /// for "a\r\nb\r\nc\r\n" and 2 lines, endPos starts at 7, the search finds breaks at 4 then
        /// 1, and Substring(3) gives "b\r\nc\r\n".
        /// </summary>
        private string TrimToLastLines(string content, int numberOfLines)
        {
            // A trailing newline is stepped over so it does not count as the end of an empty last
            // line.
            var endPos = content.EndsWith(Environment.NewLine, StringComparison.Ordinal)
                ? content.Length - Environment.NewLine.Length
                : content.Length;

            // Directly track the position while searching backwards
            for (int i = 0; i < numberOfLines && endPos > 0; i++)
            {
                // The search starts just before endPos, so each pass finds the break in front of
                // the line already counted.
                int lastLineBreak = content.LastIndexOf(Environment.NewLine, endPos - 1, StringComparison.Ordinal);
                if (lastLineBreak < 0)
                {
                    // Not enough lines, return the entire content
                    return content;
                }
                endPos = lastLineBreak;
            }

            // endPos sits on the break before the first wanted line; adding the newline length
            // starts the result on that line.
            return content.Substring(endPos + Environment.NewLine.Length);
        }

        private string GetDriveInfoSection()
        {
            try
            {
                // Reports the drive holding DataPathUtils.SyncBaseDir; a failure such as an
                // unready drive falls back to a placeholder line.
                var driveInfo = new DriveInfo(DataPathUtils.SyncBaseDir);
                var driveSize = StringUtils.GetReadableFileSize(driveInfo.TotalSize);
                var driveFree = StringUtils.GetReadableFileSize(driveInfo.AvailableFreeSpace);
                return
                $"""
                ### Drive Info (SyncDir) ###
                    Name: {driveInfo.Name}
                    Type: {driveInfo.DriveType}
                    Format: {driveInfo.DriveFormat}
                    Size: {driveSize}
                    Free: {driveFree}
                """;
            }
            catch (Exception e)
            {
                _logger.Warn("Failed to fetch drive info for error report", e);
                return "### No drive info";
            }
        }

        private string GetMemoryInfoSection(ErrorDumpInfo errorInfo)
        {
            try
            {
                // Prefers the crash-time snapshot carried in errorInfo. When errorInfo or its
                // MemoryInfo is null, a fresh snapshot is collected now, and the "Collected at"
                // line shows which source was used.
                var memoryDumpInfo = errorInfo?.MemoryInfo ?? MemoryDumpInfo.Collect();
                // Covers the case where neither source produced a snapshot.
                if (memoryDumpInfo == null)
                {
                    return "### No memory info";
                }

                return
                $"""
                ### Memory Info ###
                    Total: {StringUtils.GetReadableFileSize(memoryDumpInfo.TotalMemoryInB)}
                    Available (total): {StringUtils.GetReadableFileSize(memoryDumpInfo.AvailableMemoryInB)}
                    Used (total): {StringUtils.GetReadableFileSize(memoryDumpInfo.UsedMemoryTotalInB)}
                    Used (app): {StringUtils.GetReadableFileSize(memoryDumpInfo.UsedMemoryAppInB)}
                    Peak (app): {StringUtils.GetReadableFileSize(memoryDumpInfo.PeakMemoryAppInB)}
                    Collected at: {(errorInfo?.MemoryInfo != null ? "Crash time" : "Report time")}
                """;
            }
            catch (Exception e)
            {
                _logger.Warn("Failed to fetch memory info for error report", e);
                return "### No memory info";
            }
        }

        private string GetThreadInfoSection(ErrorDumpInfo errorInfo)
        {
            try
            {
                // Uses the same source rule as the memory section: the crash-time snapshot if
                // present, otherwise one collected at report time.
                var threadDump = errorInfo?.ThreadInfo ?? ThreadDumpInfo.Collect();
                if (threadDump == null)
                {
                    return "### No thread info";
                }

                return
                $"""
                ### Thread Info ###
                    Process threads: {threadDump.ProcessThreadCount}
                    Process handles: {threadDump.ProcessHandleCount}
                    Busy worker threads: {threadDump.BusyWorkerThreads}
                    Max worker threads: {threadDump.MaxWorkerThreads}
                    Pending work items: {threadDump.PendingWorkItemCount}
                    Collected at: {(errorInfo?.ThreadInfo != null ? "Crash time" : "Report time")}
                """;
            }
            catch (Exception e)
            {
                _logger.Warn("Failed to fetch thread info for error report", e);
                return "### No thread info";
            }
        }

        private void AddPackageInfo(StringBuilder builder)
        {
            try
            {
                var packageId = Utils.AppEnvironmentUtils.PackageId;
                // A null PackageId is logged and shown as "Not available", distinct from the
                // "Failed to load" line written when reading it throws.
                if (packageId == null)
                {
                    _logger.Warn("No package information available");
                    builder.AppendLine("Package information: Not available");
                    return;
                }

                var version = packageId.Version;
                var versionString = $"{version.Major}.{version.Minor}.{version.Build}.{version.Revision}";

                builder.AppendLine($"{"Package information:"} Name=\"{packageId.Name}\", PubID=\"{packageId.PublisherId}\", Arch={packageId.Architecture}, Ver={versionString}");
            }
            catch (Exception e)
            {
                _logger.Warn("Failed to add package information", e);
                builder.AppendLine("Package information: Failed to load");
            }
        }

        private async Task AddDbVersionAsync(StringBuilder builder, CancellationToken cToken)
        {
            try
            {
                var dbVersion = await _dbVersion.GetExistingDatabaseUserVersionAsync(cToken);
                builder.AppendLine($"Version: {dbVersion}");
            }
            catch (Exception e)
            {
                builder.AppendLine($"Version: <Failed to load>");
                _logger.Warn("Failed to determine db version", e);
            }
        }

        private async Task AddDbTotalRegistryEntriesAsync(StringBuilder builder, CancellationToken cToken)
        {
            try
            {
                // The persistence type in the lambda's parameter selects which store is queried;
                // the size, timeline and file-system counts below use the same pattern.
                var count = await _dbExecutor.InvokeAsync(async (IRegistryPersistence p, CancellationToken token) =>
                {
                    return await p.CountAsync(token);
                }, cToken);
                builder.AppendLine($"Registry count: {count}");
            }
            catch (Exception e)
            {
                builder.AppendLine($"Registry count: <Failed to load>");
                _logger.Warn("Failed to determine registry count", e);
            }
        }

        private async Task AddDbSizeHydratedDocumentsAsync(StringBuilder builder, CancellationToken cToken)
        {
            try
            {
                var totalDiskSpaceUsed = await _dbExecutor.InvokeAsync(async (IRegistryPersistence p, CancellationToken token) =>
                {
                    return await p.TotalDiskSpaceUsedAsync(token);
                }, cToken);
                builder.AppendLine($"Hydrated documents size: {StringUtils.GetReadableFileSize(totalDiskSpaceUsed)}");
            }
            catch (Exception e)
            {
                builder.AppendLine($"Hydrated documents size: <Failed to load>");
                _logger.Warn("Failed to determine hydrated documents size", e);
            }
        }

        private async Task AddDbPendingFileSystemEventsAsync(StringBuilder builder, CancellationToken cToken)
        {
            try
            {
                var fsEventCount = await _dbExecutor.InvokeAsync(async (IFileSystemEventPersistence p, CancellationToken token) =>
                {
                    return await p.CountAsync(token);
                }, cToken);
                builder.AppendLine($"Pending FS: {fsEventCount}");
            }
            catch (Exception e)
            {
                builder.AppendLine($"Pending FS: <Failed to load>");
                _logger.Warn("Failed to determine pending fs events", e);
            }
        }

        private async Task AddDbPendingTimelineEventsAsync(StringBuilder builder, CancellationToken cToken)
        {
            try
            {
                // Counts only pending timeline events through CountPendingAsync, unlike the plain
                // CountAsync used for file-system events.
                var tlEventCount = await _dbExecutor.InvokeAsync(async (ITimelinePersistence p, CancellationToken token) =>
                {
                    return await p.CountPendingAsync(token);
                }, cToken);
                builder.AppendLine($"Pending TL: {tlEventCount}");
            }
            catch (Exception e)
            {
                builder.AppendLine($"Pending TL: <Failed to load>");
                _logger.Warn("Failed to determine pending timeline events", e);
            }
        }

        private async Task AddFreeListInfoAsync(StringBuilder builder, CancellationToken cToken)
        {
            try
            {
                var dbInfo = await _persistenceResource.GetDbInfoAsync(cToken);
                // Free space is page size times free-list page count; e.g. 4096-byte pages with
                // 250 free pages gives 1,024,000 bytes before readable formatting.
                builder.AppendLine($"Free list: {StringUtils.GetReadableFileSize(dbInfo.PageSize * dbInfo.FreeListCount)} ({GetDbFreeListRatio(dbInfo)}% of all pages)");
            }
            catch (Exception e)
            {
                builder.AppendLine($"Free list: <Failed to load>");
                _logger.Warn("Failed to determine free list info", e);
            }
        }

        /// <summary>
        /// Returns the free-list share of all pages as a one-decimal percentage in the current
        /// culture; e.g. 25 free of 200 pages gives 12.5. A zero PageCount returns 0.0 rather than
        /// the NaN or infinity a double division by zero would produce.
        /// </summary>
        private string GetDbFreeListRatio(Persistence.DbInfo dbInfo)
        {
            if (dbInfo.PageCount == 0)
            {
                return $"{0:0.0}";
            }
            return $"{(((double) dbInfo.FreeListCount) / (double) dbInfo.PageCount) * 100.0:0.0}";
        }
    }
}
