/*
 * Wraps file and directory operations on top of System.IO, retrying transient IO failures.
 * Whenever a change lands inside the sync directory, it registers the filesystem events that
 * change will cause with the injected expected-events registry. Mutating members follow the same
 * sequence: clear the read-only flag where something is deleted, run the operation through
 * PerformIOOpWithRetry, then register events via ExpectEventIfInSyncDir or
 * ExpectMoveEventCheckingSyncDir. Move and copy members turn access-denied IOExceptions into
 * FileSystemEntryAccessDeniedException. The remaining members are queries: existence, enumeration,
 * free space, drive format, attributes, and lock and accessibility probes.
 */
using System.Collections;
using System.IO;
using TorneTor.FileSystem.Local;
using TorneTor.FileSystem.Exceptions;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Registry;
using TorneTor.Utils;
using log4net;
using Vanara.PInvoke;
using Microsoft.VisualBasic.FileIO;

namespace TorneTor.FileSystem.Util
{
    public class FileUtils : IFileUtils
    {
        /// <summary>
        /// Sentinel returned by the free-space methods when no value could be read;
        /// GetTotalFreeSpaceInGb passes it through unchanged as -1.
        /// </summary>
        private const int ERROR_FREE_SPACE = -1;
        private const string NTFS_DRIVE_FORMAT = "NTFS";
        /// <summary>
        /// Compared with IOException.HResult in the move and copy methods to map access-denied
        /// failures to FileSystemEntryAccessDeniedException; other IOExceptions propagate
        /// unchanged.
        /// </summary>
        private const int ACCESS_DENIED_HRESULT = unchecked((int)0x80070005);
        /// <summary>
        /// Receives advance notice of the events this class itself causes. Only paths found inside
        /// the sync directory are registered, and ExpectMoveEventCheckingSyncDir's branches perform
        /// that check before calling it directly.
        /// </summary>
        private readonly IExpectedFileSystemEvents _expectedFileSystemEvents;
        private readonly ILog _logger = log4net.LogManager.GetLogger(typeof(FileUtils));

        /// <summary>
        /// Defaults for the overloads without explicit retry arguments: with these values a
        /// persistently failing transient operation is attempted 5 times, 1000 ms apart.
        /// </summary>
        private const int IO_RETRY_DELAY_MS = 1000;
        private const int IO_RETRY_COUNT = 5;

        public FileUtils(IExpectedFileSystemEvents expectedFileSystemEvents)
        {
            _expectedFileSystemEvents = expectedFileSystemEvents;
        }

        public bool PathExists(string filePath)
        {
            return Path.Exists(filePath);
        }

        public bool Exists(RegistryEntry entry)
        {
            // Relative registry paths are made absolute first; every type other than Document is
            // tested as a directory, so only Documents go through File.Exists.
            var path = DataPathUtils.EnsureIsAbsolutePath(entry.FilePath);

            return entry.FileType != RegistryType.Document ? DirectoryExists(path) : FileExists(path);
        }

        public bool DirectoryExists(string filePath)
        {
            return Directory.Exists(filePath);
        }

        public bool FileExists(string filePath)
        {
            return File.Exists(filePath);
        }

        public Task<string> FileReadAllTextAsync(string filePath, CancellationToken cToken)
        {
            return File.ReadAllTextAsync(filePath, cToken);
        }

        public void FileWriteAllText(string filePath, string fileContents)
        {
            File.WriteAllText(filePath, fileContents);
        }

        public void SetFileTime(string filePath, DateTime? creationDate, DateTime? lastWrite)
        {
            // Each timestamp is set in its own retried call, so a null argument leaves that
            // timestamp untouched; the ATTRIBUTE_CHANGED expectation is registered even when both
            // are null.
            if (creationDate != null)
            {
                PerformIOOpWithRetry(() => File.SetCreationTimeUtc(filePath, creationDate.Value));
            }

            if (lastWrite != null)
            {
                PerformIOOpWithRetry(() => File.SetLastWriteTimeUtc(filePath, lastWrite.Value));
            }

            ExpectEventIfInSyncDir(FileSystemEventType.ATTRIBUTE_CHANGED, filePath);
        }

        public string[] GetFiles(string directoryPath, string searchPattern)
        {
            return Directory.GetFiles(directoryPath, searchPattern);
        }

        public string[] GetDirectories(string directoryPath, string searchPattern)
        {
            return Directory.GetDirectories(directoryPath, searchPattern);
        }

        public long GetFileSize(string filePath)
        {
            FileInfo fileInfo = new FileInfo(filePath);

            // A missing file yields 0, the same value an empty file gives.
            return fileInfo.Exists ? fileInfo.Length : 0;
        }

        public void CreateDirectory(string directoryPath)
        {
            // Returning early means no CREATED expectation is registered for a directory that
            // already exists, since creating it again raises no event.
            if (DirectoryExists(directoryPath))
            {
                return;
            }

            Directory.CreateDirectory(directoryPath);

            ExpectEventIfInSyncDir(FileSystemEventType.CREATED, directoryPath);
        }

        public void DeleteDirectory(string directoryPath, bool recursive, CancellationToken cToken)
        {
            if (!DirectoryExists(directoryPath))
            {
                return;
            }

            // With recursive set, files and then subdirectories are removed one at a time, each
            // with its read-only flag cleared and its own DELETED expectation. The top directory
            // is deleted last. Without recursive, the private overload still calls
            // Directory.Delete with recursion in one step and registers a single DELETED event.
            if (recursive)
            {
                RecursiveDeleteDirectoryContents(directoryPath, cToken);
            }

            DeleteDirectory(directoryPath, cToken);
        }

        /// <summary>
        /// First tries one recursive Directory.Delete. On any failure other than cancellation, it
        /// falls back to deleting the contents entry by entry and then deletes the top directory
        /// again. Cancellation is rethrown so that the fallback is skipped.
        /// </summary>
        public void AutoDeleteDirectory(string directoryPath, CancellationToken cToken)
        {
            try
            {
                DeleteDirectory(directoryPath, cToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception e)
            {
                _logger.Warn($"Top-Level directory deletion failed ({e.GetType().Name}): \"{e.Message}\". Will try with recursive deletion...");

                RecursiveDeleteDirectoryContents(directoryPath, cToken);
                DeleteDirectory(directoryPath, cToken);
            }
        }

        private void RecursiveDeleteDirectoryContents(string directoryPath, CancellationToken cToken)
        {
            // Files at every depth are deleted before any directory, so each directory is empty
            // when its own non-recursive delete runs.
            string[] files = Directory.GetFiles(directoryPath, "*", System.IO.SearchOption.AllDirectories);
            foreach (string file in files)
            {
                cToken.ThrowIfCancellationRequested();

                // Entries that vanished after the listing was taken are skipped rather than passed
                // to the delete and event registration.
                if (File.Exists(file))
                {
                    TryClearReadOnlyFlag(file);
                    PerformIOOpWithRetry(() => File.Delete(file), cToken);
                    ExpectEventIfInSyncDir(FileSystemEventType.DELETED, file);
                }
            }

            // Sort the list of directories to delete the innermost directory first and work outwards.
            IEnumerable<string> dirs = Directory.GetDirectories(directoryPath, "*", System.IO.SearchOption.AllDirectories);
            // A child's full path is always longer than its parent's, so descending length orders
            // children first. For example, C:\d\a\b (8 chars) is deleted before C:\d\a (6 chars),
            // and the non-recursive Directory.Delete below finds each directory already empty.
            dirs = dirs.OrderByDescending(o => o.Length);

            foreach (var subDir in dirs)
            {
                cToken.ThrowIfCancellationRequested();
                if (Directory.Exists(subDir))
                {
                    TryClearReadOnlyFlag(subDir);
                    PerformIOOpWithRetry(() => Directory.Delete(subDir), cToken);
                    ExpectEventIfInSyncDir(FileSystemEventType.DELETED, subDir);
                }
            }
        }

        private void DeleteDirectory(string directoryPath, CancellationToken cToken)
        {
            // Only the top directory's read-only flag is cleared; Directory.Delete with recursion
            // removes the contents, and a single DELETED event is expected for the root path
            // alone.
            TryClearReadOnlyFlag(directoryPath);
            PerformIOOpWithRetry(() => Directory.Delete(directoryPath, true), cToken);
            ExpectEventIfInSyncDir(FileSystemEventType.DELETED, directoryPath);
        }

        public virtual void MoveDirectory(string src, string dst)
        {
            try
            {
                // If exactly one of the two paths carries the extended-length prefix, the other
                // gets it too, so both reach Directory.Move and the sync-directory checks in the
                // same form.
                if (DataPathUtils.HasExtendedPathPrefix(src) && !DataPathUtils.HasExtendedPathPrefix(dst))
                {
                    dst = DataPathUtils.PrependExtendedPathPrefix(dst);
                }
                else if (DataPathUtils.HasExtendedPathPrefix(dst) && !DataPathUtils.HasExtendedPathPrefix(src))
                {
                    src = DataPathUtils.PrependExtendedPathPrefix(src);
                }

                // Read before the move, because afterwards dst always exists; ExpectMoveToSyncDir
                // uses this value to choose between DELETED plus CREATED and a plain CREATED.
                var targetExists = PathExists(dst);

                PerformIOOpWithRetry(() => Directory.Move(src, dst));

                ExpectMoveEventCheckingSyncDir(src, dst, targetExists, true);
            }
            catch (IOException io) when (io.HResult == ACCESS_DENIED_HRESULT)
            {
                throw new FileSystemEntryAccessDeniedException($"Cannot move directory right now as the access to '{Obfuscator.Path(src)}' is denied.");
            }
        }

        /// <summary>
        /// Async counterpart used by the rename methods. It always passes false for targetExists,
        /// so a move into the sync directory from outside registers CREATED for the target and all
        /// of its children.
        /// </summary>
        private async Task MoveDirectoryAsync(string src, string dst, CancellationToken cToken)
        {
            try
            {
                if (DataPathUtils.HasExtendedPathPrefix(src) && !DataPathUtils.HasExtendedPathPrefix(dst))
                {
                    dst = DataPathUtils.PrependExtendedPathPrefix(dst);
                }
                else if (DataPathUtils.HasExtendedPathPrefix(dst) && !DataPathUtils.HasExtendedPathPrefix(src))
                {
                    src = DataPathUtils.PrependExtendedPathPrefix(src);
                }

                // Only transient IOExceptions are retried; cToken is observed during the wait
                // between attempts, not by Directory.Move itself.
                await PerformIOOpWithRetryAsync(() => Directory.Move(src, dst), cToken);

                ExpectMoveEventCheckingSyncDir(src, dst, false, true);
            }
            catch (IOException io) when (io.HResult == ACCESS_DENIED_HRESULT)
            {
                throw new FileSystemEntryAccessDeniedException($"Cannot move directory right now as the access to '{Obfuscator.Path(src)}' is denied.");
            }
        }

        /// <summary>
        /// Applies the renames in dictionary enumeration order and records only those that
        /// completed. On the first failure, each completed rename is moved back from destination to
        /// source, revert failures are logged, and the original exception is rethrown. Example: for
        /// A→A2 and B→B2 where B fails, A2 is moved back to A, then B's exception surfaces.
        /// </summary>
        public async Task RenameDirectoriesAtomicallyAsync(Dictionary<string, string> directoryRenames, CancellationToken cToken)
        {
            Dictionary<string, string> renamedDirectories = new();

            try
            {
                foreach (var rename in directoryRenames)
                {
                    await MoveDirectoryAsync(rename.Key, rename.Value, cToken);
                    renamedDirectories.Add(rename.Key, rename.Value);
                }
            }
            catch (Exception e)
            {
                _logger.Warn("Failed to rename directory atomically, reverting changes.", e);

                foreach (var rename in renamedDirectories)
                {
                    try
                    {
                        // Reverts go through MoveDirectoryAsync as well, so they register expected
                        // events for the reverse move and are subject to the same cToken.
                        await MoveDirectoryAsync(rename.Value, rename.Key, cToken);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error($"Failed to revert directory rename. We might be left with an orphaned directory @ '{Obfuscator.Path(rename.Value)}'", ex);
                    }
                }

                throw;
            }
        }

        public async Task RenameDirectoryAtomicallyAsync(string srcPath, string dstPath, CancellationToken cToken)
        {
            // A missing source fails here with DirectoryNotFoundException, before any move or
            // revert is attempted.
            if (!DirectoryExists(srcPath))
            {
                throw new DirectoryNotFoundException($"Directory {Obfuscator.Path(srcPath)} does not exist.");
            }

            try
            {
                await MoveDirectoryAsync(srcPath, dstPath, cToken);
            }
            catch (Exception e)
            {
                _logger.Warn($"Failed to rename directory '{Obfuscator.Path(srcPath)}' to '{Obfuscator.Path(dstPath)}' atomically. Reverting rename.", e);

                try
                {
                    // Moves destination back to source. If the forward move never took place, this
                    // reverse move fails too and is only logged; the original exception is
                    // rethrown in either case.
                    await MoveDirectoryAsync(dstPath, srcPath, cToken);
                }
                catch (Exception ex)
                {
                    _logger.Error($"Failed to revert directory rename. We might be left with an orphaned directory @ '{Obfuscator.Path(dstPath)}'", ex);
                }

                throw;
            }
        }

        public void DeleteFile(string filePath)
        {
            if (!FileExists(filePath))
            {
                return;
            }

            // The flag is cleared first because File.Delete refuses read-only files.
            TryClearReadOnlyFlag(filePath);
            PerformIOOpWithRetry(() => File.Delete(filePath));

            ExpectEventIfInSyncDir(FileSystemEventType.DELETED, filePath);
        }

        public void MoveFileToRecycleBin(string filePath)
        {
            if (!File.Exists(filePath))
            {
                return;
            }

            TryClearReadOnlyFlag(filePath);
            // System.IO has no recycle-bin delete, so the Visual Basic FileSystem API is used;
            // OnlyErrorDialogs suppresses progress UI but still allows error dialogs to appear.
            PerformIOOpWithRetry(() => Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(
                filePath, UIOption.OnlyErrorDialogs,
                RecycleOption.SendToRecycleBin));

            ExpectEventIfInSyncDir(FileSystemEventType.DELETED, filePath);
        }

        public void MoveFile(string src, string dst)
        {
            try
            {
                // Without overwrite the target cannot already exist, so false is passed as
                // targetExists and a move into the sync directory expects only CREATED.
                PerformIOOpWithRetry(() => File.Move(src, dst));

                ExpectMoveEventCheckingSyncDir(src, dst, false, false);
            }
            catch (IOException io) when (io.HResult == ACCESS_DENIED_HRESULT)
            {
                throw new FileSystemEntryAccessDeniedException($"Cannot move file right now as the access to '{Obfuscator.Path(src)}' is denied.");
            }
        }

        public void CopyFileAndReplace(string src, string dst)
        {
            try
            {
                // Overwrites dst; one CREATED expectation is registered for dst whether or not an
                // existing file was replaced.
                PerformIOOpWithRetry(() => File.Copy(src, dst, true));

                ExpectEventIfInSyncDir(FileSystemEventType.CREATED, dst);
            }
            catch (IOException io) when (io.HResult == ACCESS_DENIED_HRESULT)
            {
                throw new FileSystemEntryAccessDeniedException($"Cannot copy file right now as the access to '{Obfuscator.Path(src)}' is denied.");
            }
        }

        public void MoveAndReplaceFile(string src, string dst)
        {
            try
            {
                // Read before the overwriting move, since afterwards dst exists regardless.
                var targetExists = PathExists(dst);

                PerformIOOpWithRetry(() => File.Move(src, dst, true));

                ExpectMoveEventCheckingSyncDir(src, dst, targetExists, false);
            }
            catch (IOException io) when (io.HResult == ACCESS_DENIED_HRESULT)
            {
                throw new FileSystemEntryAccessDeniedException($"Cannot move file right now as the access to '{Obfuscator.Path(src)}' is denied.");
            }
        }


        public bool IsDocumentLocked(string filePath)
        {
            try
            {
                // Opening for read/write with FileShare.None succeeds only when no other handle is
                // open and the file is writable; disposing at once releases the probe's handle.
                // Because of OpenOrCreate, a missing file is created by the probe instead of being
                // reported as missing.
                using (FileStream stream = File.Open(filePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                {
                    // do nothing
                }
            }
            // In some cases Autodesk might save the file in the background creating it again within a high short interval
            // so this condition got added
            // Additionally Autodesk will close the fileStream quite delayed
            catch (DirectoryNotFoundException)
            {
                return false;
            }
            catch (Exception)
            {
                // Every other failure, such as a sharing violation or access denied on a read-only
                // file, is reported as locked.
                return true;
            }

            return false;
        }

        private void ExpectEventIfInSyncDir(FileSystemEventType eventType, string path)
        {
            if (!DataPathUtils.IsPathInSyncDir(path))
            {
                return;
            }

            _expectedFileSystemEvents.Expect(eventType, path);
        }

        private void ExpectMoveEventCheckingSyncDir(string srcPath, string dstPath, bool targetExists, bool isDirectory)
        {
            // Four cases: both paths inside the sync directory means a rename or a delete plus
            // create; only the source inside means the entry leaves the watched tree (DELETED);
            // only the destination inside means an arrival (CREATED); neither registers nothing.
            bool srcPathIsInSyncDir = DataPathUtils.IsPathInSyncDir(srcPath);
            bool dstPathIsInSyncDir = DataPathUtils.IsPathInSyncDir(dstPath);
            if (srcPathIsInSyncDir && dstPathIsInSyncDir)
            {
                ExpectMoveWithinSyncDir(srcPath, dstPath, isDirectory);
            }
            else if (srcPathIsInSyncDir)
            {
                _expectedFileSystemEvents.Expect(FileSystemEventType.DELETED, srcPath);
            }
            else if (dstPathIsInSyncDir)
            {
                ExpectMoveToSyncDir(dstPath, targetExists, isDirectory);
            }
        }

        private void ExpectMoveToSyncDir(string dstPath, bool targetExists, bool isDirectory)
        {
            if (targetExists)
            {
                // Deleting a file into a syncfolder will result in a creation event of a conflict file
                // instead of overwriting and deleting the actual file. To work around this, we expect
                // a DELETED and a CREATED event
                _expectedFileSystemEvents.Expect(FileSystemEventType.DELETED, dstPath);
                _expectedFileSystemEvents.Expect(FileSystemEventType.CREATED, dstPath);
            }
            else
            {
                // A moved-in directory appears under the watched tree with its whole content, so
                // every descendant is expected as CREATED too.
                _expectedFileSystemEvents.Expect(FileSystemEventType.CREATED, dstPath);
                if (isDirectory)
                {
                    ExpectCreationForAllDirectoryChildren(dstPath);
                }
            }
        }

        private void ExpectMoveWithinSyncDir(string srcPath, string dstPath, bool isDirectory)
        {
            var srcDirectory = Path.GetDirectoryName(srcPath);
            var dstDirectory = Path.GetDirectoryName(dstPath);
            // If the file is only renamed, expect a rename event
            if (srcDirectory.Equals(dstDirectory, StringComparison.OrdinalIgnoreCase))
            {
                ExpectRename(srcPath, dstPath);
            }
            // Files that are moved are treated by the filewatcher
            // as file that are deleted and a new file created
            else
            {
                _expectedFileSystemEvents.Expect(FileSystemEventType.DELETED, srcPath);
                _expectedFileSystemEvents.Expect(FileSystemEventType.CREATED, dstPath);
                if (isDirectory)
                {
                    ExpectCreationForAllDirectoryChildren(dstPath);
                }
            }
        }

        private void ExpectRename(string srcPath, string dstPath)
        {
            var srcFileName = Path.GetFileName(srcPath);
            var dstFileName = Path.GetFileName(dstPath);
            // Case-only rename, e.g. Report.txt → report.txt: the names match ignoring case but
            // differ ordinally, so DELETED for the source is expected in addition to RENAMED. Any
            // other rename expects RENAMED alone.
            if (srcFileName.Equals(dstFileName, StringComparison.OrdinalIgnoreCase)
                && srcFileName != dstFileName)
            {
                _expectedFileSystemEvents.Expect(FileSystemEventType.DELETED, srcPath);
            }

            _expectedFileSystemEvents.Expect(FileSystemEventType.RENAMED, srcPath, dstPath);
        }

        /// <summary>
        /// Iterator method: the existence check and enumeration run on the first MoveNext, not at
        /// the call, so DirectoryNotFoundException surfaces while enumerating. All directories are
        /// yielded before any file.
        /// </summary>
        public IEnumerable<FileSystemInfo> EnumerateAllFileSystemInfos(string directoryPath)
        {
            if (!Directory.Exists(directoryPath))
            {
                throw new DirectoryNotFoundException(directoryPath);
            }

            var directories = Directory.EnumerateDirectories(directoryPath, "*", System.IO.SearchOption.AllDirectories);
            foreach (var fileSystemEntry in directories)
            {
                yield return new DirectoryInfo(fileSystemEntry);
            }

            var files = Directory.EnumerateFiles(directoryPath, "*", System.IO.SearchOption.AllDirectories);
            foreach (var fileSystemEntry in files)
            {
                yield return new FileInfo(fileSystemEntry);
            }
        }

        /// <summary>
        /// Also an iterator, so a missing directory throws only once enumeration starts.
        /// </summary>
        public IEnumerable<string> EnumerateFiles(string directoryPath)
        {
            if (!Directory.Exists(directoryPath))
            {
                throw new DirectoryNotFoundException(directoryPath);
            }

            var files = Directory.EnumerateFiles(directoryPath, "*", System.IO.SearchOption.AllDirectories);
            foreach (var fileSystemEntry in files)
            {
                yield return fileSystemEntry;
            }
        }

        public string[] GetAllFileSystemEntries(string directoryPath)
        {
            // Evaluated eagerly: a missing directory throws at the call, and all depths are
            // returned.
            return !Directory.Exists(directoryPath)
                ? throw new DirectoryNotFoundException(directoryPath)
                : Directory.GetFileSystemEntries(directoryPath, "*", System.IO.SearchOption.AllDirectories);
        }

        public string[] GetFileSystemEntries(string directoryPath)
        {
            // Unlike GetAllFileSystemEntries, a missing directory yields an empty array, and only
            // top-level entries are listed.
            return !Directory.Exists(directoryPath)
                ? Array.Empty<string>()
                : Directory.GetFileSystemEntries(directoryPath, "*", System.IO.SearchOption.TopDirectoryOnly);
        }

        public string[] GetDirectories(string directoryPath, string searchPattern, EnumerationOptions searchOptions)
        {
            return !Directory.Exists(directoryPath)
                ? throw new DirectoryNotFoundException(directoryPath)
                : Directory.GetDirectories(directoryPath, searchPattern, searchOptions);
        }

        /// <summary>
        /// numRetries bounds the total attempts: each transient failure increments currentRetry and
        /// rethrows once it reaches numRetries. So 5 gives at most 5 attempts with 4 sleeps, and 0
        /// gives a single attempt. Non-transient exceptions escape on the first attempt.
        /// </summary>
        public void PerformIOOpWithRetry(Action operation, int numRetries, int delayBetweenRetriesMs, CancellationToken cToken)
        {
            ArgumentNullException.ThrowIfNull(operation, nameof(operation));

            if (delayBetweenRetriesMs < 0)
            {
                throw new ArgumentException("delayBetweenRetriesMs must be greater or equal to 0.", nameof(delayBetweenRetriesMs));
            }

            if (numRetries < 0)
            {
                throw new ArgumentException("numRetries must be greater or equal to 0.", nameof(numRetries));
            }

            int currentRetry = 0;
            while (currentRetry <= numRetries)
            {
                try
                {
                    // Checked before every attempt; if cancellation arrives during a failure, the
                    // sleep is skipped and this check throws OperationCanceledException on the
                    // next pass.
                    cToken.ThrowIfCancellationRequested();
                    
                    operation();
                    break;
                }
                catch (Exception e) when (ExceptionUtils.IsTransientIOError(e))
                {
                    currentRetry++;
                    _logger.Warn($"Failed to perform IO operation due to a transient error, retrying in {delayBetweenRetriesMs}ms. Attempt {currentRetry} of {numRetries}.");
                    if (currentRetry >= numRetries)
                    {
                        throw;
                    }

                    if (!cToken.IsCancellationRequested)
                    {
                        // Blocks the calling thread for the full delay; a cancellation requested
                        // during the sleep is noticed only at the next attempt.
                        Thread.Sleep(delayBetweenRetriesMs);
                    }
                }
            }
        }

        private void PerformIOOpWithRetry(Action operation)
        {
            PerformIOOpWithRetry(operation, IO_RETRY_COUNT, IO_RETRY_DELAY_MS, CancellationToken.None);
        }

        private void PerformIOOpWithRetry(Action operation, CancellationToken cToken)
        {
            PerformIOOpWithRetry(operation, IO_RETRY_COUNT, IO_RETRY_DELAY_MS, cToken);
        }

        /// <summary>
        /// Same attempt counting as the synchronous version, but only IOExceptions are considered
        /// and there is no cancellation check before an attempt. Cancellation takes effect when
        /// Task.Delay throws during the wait, and the action itself runs synchronously.
        /// </summary>
        public async Task PerformIOOpWithRetryAsync(Action operation, int numRetries, int delayBetweenRetriesMs, CancellationToken cToken)
        {
            ArgumentNullException.ThrowIfNull(operation, nameof(operation));

            if (delayBetweenRetriesMs < 0)
            {
                throw new ArgumentException("delayBetweenRetriesMs must be greater or equal to 0.", nameof(delayBetweenRetriesMs));
            }

            if (numRetries < 0)
            {
                throw new ArgumentException("numRetries must be greater or equal to 0.", nameof(numRetries));
            }

            int currentRetry = 0;
            while (currentRetry <= numRetries)
            {
                try
                {
                    operation();
                    break;
                }
                catch (IOException e) when (ExceptionUtils.IsTransientIOError(e))
                {
                    currentRetry++;
                    _logger.Warn($"Failed to perform IO operation due to a transient error, retrying in {delayBetweenRetriesMs}ms. Attempt {currentRetry} of {numRetries}.");
                    if (currentRetry >= numRetries)
                    {
                        throw;
                    }
                
                    await Task.Delay(delayBetweenRetriesMs, cToken);
                }
            }
        }

        /// <summary>
        /// The token is passed to the operation and the loop ends only by break after an assignment
        /// or by a throw, so the returned result always comes from a successful attempt, never from
        /// the default initial value.
        /// </summary>
        public async Task<T> PerformIOOpWithRetryAsync<T>(Func<CancellationToken, Task<T>> operation, int numRetries, int delayBetweenRetriesMs, CancellationToken cToken)
        {
            ArgumentNullException.ThrowIfNull(operation, nameof(operation));

            if (delayBetweenRetriesMs < 0)
            {
                throw new ArgumentException("delayBetweenRetriesMs must be greater or equal to 0.", nameof(delayBetweenRetriesMs));
            }

            if (numRetries < 0)
            {
                throw new ArgumentException("numRetries must be greater or equal to 0.", nameof(numRetries));
            }

            T result = default;
            int currentRetry = 0;
            while (currentRetry <= numRetries)
            {
                try
                {
                    result = await operation(cToken);
                    break;
                }
                catch (IOException e) when (ExceptionUtils.IsTransientIOError(e))
                {
                    currentRetry++;
                    _logger.Warn($"Failed to perform IO operation due to a transient error, retrying in {delayBetweenRetriesMs}ms. Attempt {currentRetry} of {numRetries}.");
                    if (currentRetry >= numRetries)
                    {
                        throw;
                    }
                
                    await Task.Delay(delayBetweenRetriesMs, cToken);
                }
            }
            
            return result;
        }

        public Task PerformIOOpWithRetryAsync(Action operation, CancellationToken cToken)
        {
            return PerformIOOpWithRetryAsync(operation, IO_RETRY_COUNT, IO_RETRY_DELAY_MS, cToken);
        }

        public Task<T> PerformIOOpWithRetryAsync<T>(Func<CancellationToken, Task<T>> operation, CancellationToken cToken)
        {
            return PerformIOOpWithRetryAsync(operation, IO_RETRY_COUNT, IO_RETRY_DELAY_MS, cToken);
        }

        /// <summary>
        /// Removes the 'Read-Only' flag from the given <paramref name="path"/> if it exists.
        /// </summary>
        /// <remarks>
        /// This method requires two independent IO operations: first, we need to check whether the flag is set, and
        /// if so, we need to remove it.
        /// Logically, one operation requires the functionality of the other. To make sure that if either of them fails
        /// we don't crash or don't get into an unexpected IO state, we also have to enclose them in try-catch blocks.
        /// </remarks>
        /// <param name="path">The path whose 'Read-Only' flag to remove (if required or possible).</param>
        private void TryClearReadOnlyFlag(string path)
        {
            if (!PathExists(path))
            {
                return;
            }

            // Reading and rewriting the attributes are retried together. Only the ReadOnly bit is
            // removed: ReadOnly|Hidden becomes Hidden. File.GetAttributes also works on
            // directories, which is why the directory-deletion paths use this too.
            PerformIOOpWithRetry(() =>
            {
                var attributes = File.GetAttributes(path);
                if (attributes.HasFlag(FileAttributes.ReadOnly))
                {
                    File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
                }
            });
        }

        /// <returns> the amount of free disk space at the given <paramref name="path"/> in bytes
        /// or -1 if the available free disk space could not be determined.</returns>
        public long FreeDiskSpaceAtPath(string path)
        {
            // Null or empty input throws ArgumentException before any lookup.
            ArgumentException.ThrowIfNullOrEmpty(path, nameof(path));
            var trimmedPath = DataPathUtils.RemoveExtendedPathPrefixIfNecessary(path);
            // With the extended-length prefix removed, a path like D:\data yields root D:\, whose
            // free space available to the current user is returned. A relative path yields an
            // empty root, DriveInfo rejects it, and -1 is returned.
            var pathRoot = Path.GetPathRoot(trimmedPath);
            try
            {
                DriveInfo driveInfo = new(pathRoot);
                return driveInfo.AvailableFreeSpace;
            }
            catch (ArgumentException)
            {
                _logger.Warn($"Path '{Obfuscator.Path(path)}' path root '{pathRoot}' is invalid. No drive found.");
            }

            return ERROR_FREE_SPACE;
        }

        public void DeleteConflictFiles(RegistryEntry registryEntry)
        {
            var conflictDirectory = DataPathUtils.GetDocumentConflictDirectory(registryEntry);

            if (!Directory.Exists(conflictDirectory))
            {
                return;
            }

            // Each file has ReadOnly cleared before deletion so that no read-only file blocks the
            // final recursive delete. These deletes are not retried and register no expected
            // events.
            var files = Directory.GetFiles(conflictDirectory, "*", System.IO.SearchOption.AllDirectories);

            foreach (var filePath in files)
            {
                FileInfo fileInfo = new(filePath)
                {
                    IsReadOnly = false
                };
                fileInfo.Delete();
            }

            Directory.Delete(conflictDirectory, true);
        }

        private void ExpectCreationForAllDirectoryChildren(string directoryPath)
        {
            if (!Directory.Exists(directoryPath))
            {
                // This can happen when a directory is moved within a watched directory, e.g. /base/The/Thing to /base/Thing/The
                // Now directly calling "The" children will throw an exception as the directory does not exist (it's moved to Thing)
                return;
            }
            
            try
            {
                // Enumeration is lazy; if a directory disappears mid-walk, the catch below ends it
                // and the CREATED expectations registered so far remain.
                var fileSystemEntries = Directory.EnumerateFileSystemEntries(directoryPath, "*", System.IO.SearchOption.AllDirectories);
                foreach (var fileSystemEntry in fileSystemEntries)
                {
                    _expectedFileSystemEvents.Expect(FileSystemEventType.CREATED, fileSystemEntry);
                }
            }
            catch (DirectoryNotFoundException)
            {
                // No need to handle this here, as there is no expected event to handle.
                // Either the directory was deleted already or the only expected event is
                // the rename of the directory.
            }
        }

        /// <summary>
        /// Probes write access. It creates the directory if missing, then creates a randomly named
        /// file with a 1-byte buffer and DeleteOnClose, so disposing removes it. Any exception
        /// yields false. The finally block deletes the directory only if this call created it; the
        /// non-recursive delete succeeds because the probe file is already gone. An existing
        /// directory is left as found.
        /// </summary>
        public bool IsDirectoryAccessible(string directoryPath)
        {
            bool isAccessible;
            bool isCreatedNewDir = false;
            try
            {
                if (!Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);

                    isCreatedNewDir = true;
                }

                using (var fileStream = File.Create(Path.Combine(directoryPath, Path.GetRandomFileName()), 1, FileOptions.DeleteOnClose))
                {
                    // File is immediately deleted upon closure of fileStream
                }

                isAccessible = true;
            }
            catch
            {
                isAccessible = false;
            }
            finally
            {
                if (isCreatedNewDir)
                {
                    Directory.Delete(directoryPath);
                }
            }

            return isAccessible;
        }

        public bool IsNtfs(string path)
        {
            // A drive matches when its name starts with the path's root, ignoring case, and its
            // format reads exactly NTFS; e.g. C:\x has root C:\, which matches drive C:\.
            return DriveInfo.GetDrives().Any(driveInfo => driveInfo.Name.StartsWith(Path.GetPathRoot(DataPathUtils.RemoveExtendedPathPrefixIfNecessary(path)), StringComparison.OrdinalIgnoreCase) &&
                driveInfo.DriveFormat == NTFS_DRIVE_FORMAT);
        }

        public bool IsNetworkDrive(string directoryPath)
        {
            // The path is given straight to DriveInfo, which takes its drive from it; only
            // DriveType.Network returns true.
            DriveInfo drive = new(directoryPath);
            return drive.DriveType == DriveType.Network;
        }

        public double GetTotalFreeSpaceInGb(string path)
        {
            // Bytes are divided by 1024^3 and rounded to two decimals: 53687091200 bytes gives
            // 50.0. The free space is read twice on success, and -1 passes through unchanged.
            return GetTotalFreeSpace(path) == ERROR_FREE_SPACE ? ERROR_FREE_SPACE : Math.Round(GetTotalFreeSpace(path) / Math.Pow(1024, 3), 2);
        }

        private long GetTotalFreeSpace(string path)
        {
            try
            {
                var pathRoot = Path.GetPathRoot(DataPathUtils.RemoveExtendedPathPrefixIfNecessary(path));
                var allDrives = DriveInfo.GetDrives();
                foreach (DriveInfo d in allDrives)
                {
                    // Drive names must equal the root exactly (ordinal, unlike IsNtfs), and drives
                    // that are not ready are skipped. TotalFreeSpace counts all free space on the
                    // drive, whereas FreeDiskSpaceAtPath reports AvailableFreeSpace for the
                    // current user.
                    if (d.IsReady && d.Name == pathRoot)
                    {
                        return d.TotalFreeSpace;
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Warn("Failed to calculate free space for '" + Obfuscator.Path(path) + "'", e);
            }

            return ERROR_FREE_SPACE;
        }

        public Vanara.PInvoke.FileFlagsAndAttributes GetAttributes(string path)
        {
            if (!PathExists(path))
            {
                throw new PathNotFoundException(path);
            }

            // Returns the raw Win32 attribute flags through Vanara; a missing path has already
            // thrown PathNotFoundException above.
            return Kernel32.GetFileAttributes(path);
        }

        public System.IO.FileAttributes GetDirectoryAttributes(string directoryPath)
        {
            var info = new DirectoryInfo(directoryPath);
            // A missing directory yields FileAttributes.None rather than an exception.
            return !info.Exists ? FileAttributes.None : info.Attributes;
        }

        public void HideDirectory(string directory)
        {
            PerformIOOpWithRetry(() =>
            {
                var dirInfo = new DirectoryInfo(directory);
                // |= adds Hidden while keeping the directory's existing flags; the
                // read-modify-write is retried as a whole.
                dirInfo.Attributes |= FileAttributes.Hidden;
            });
        }

        /// <summary>
        /// Returns the deepest existing directory in a given path. A path is broken down into individual 
        /// path segments (such as /a/b/ç where a, b and c are segments).
        /// 
        /// This method will then recursively check if directories along each individual path segment exist,
        /// starting with the full path given.
        /// </summary>
        /// <param name="directoryPath">The full path to check</param>
        /// <returns>Existing directory along given path or <c>null</c> if none exist.</returns>
        public string GetFirstExistingDirectoryPathSegment(string directoryPath)
        {
            // Walks up one parent at a time. For C:\a\b\c where only C:\a exists: C:\a\b\c, then
            // C:\a\b, then C:\a is returned. Once past the root, GetDirectoryName returns null and
            // so does this method.
            var path = directoryPath;

            while (!DirectoryExists(path))
            {
                path = Path.GetDirectoryName(path);
                if (path == null)
                {
                    return null;
                }
            }

            return path;
        }
    }
}
