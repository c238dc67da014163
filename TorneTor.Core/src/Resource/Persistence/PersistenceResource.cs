/*
 * Opens, checks, repairs and prepares the application's SQLite database file, then hands one
 * shared connection to every SQLite persistence found in the dependency container.
 * InitializeDbPersistenceAsync runs the steps in a fixed order: probe and create or validate the
 * file with retries, set the journal mode, then let each persistence create its tables. A file
 * that is missing is built fresh; a file with a bad header, too small a size or a failed health
 * check is moved aside or deleted and rebuilt; a healthy file may be vacuumed, then upgraded and
 * checked for integrity. Optimize, checkpoint, vacuum and size queries are also offered for use
 * once the database is running.
 */
using Dapper;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Db.Update;
using TorneTor.Persistence.Utils;
using TorneTor.Resource.Settings;
using Ninject;
using Ninject.Modules;
using TorneTor.FileSystem.Util;
using TorneTor.Utils.Dialog;
using Microsoft.Data.Sqlite;
using TorneTor.Common.Utils;
using TorneTor.Utils;
using TorneTor.Notification;
using TorneTor.Resource;
using TorneTor.Resource.Integrity;
using System.Diagnostics;
using System.Data.Common;
using System.Runtime.ExceptionServices;
using TorneTor.Persistence;
using TorneTor.Localization.Features.Persistence;
using System.Threading.Tasks;

namespace TorneTor.Resource.Persistence
{
    public class PersistenceResource : IPersistenceResource
    {
        /// <summary>
        /// Suffix for a corrupt file moved aside, giving names such as
        /// "app.db.&lt;filetime&gt;.corrupt" beside the original.
        /// </summary>
        public const string CORRUPT_DB_EXTENSION = ".corrupt";
        /// <summary>
        /// Upper bound on passes through the retry loop in CreateOrTestDatabaseWithRetryAsync; only
        /// transient SQLite IO errors and IOExceptions use up an attempt.
        /// </summary>
        public const int SQLITE_LOAD_MAX_ATTEMPTS = 5;

        /// <summary>
        /// Free pages as a fraction of all pages at or above which a vacuum runs: 300 free of 1000
        /// pages gives 0.3 and triggers it, 299 does not.
        /// </summary>
        public const double SHOULD_VACUUM_FREE_LIST_PERCENTAGE = 0.3;

        /// <summary>
        /// Read by GetAllPersistences to find every binding whose service is an ISQLitePersistence.
        /// </summary>
        private readonly IKernel _kernel;

        private readonly IDbConnectionFactory _connectionFactory;
        private readonly DbConnectionProvider _dbConnectionProvider;

        private readonly IDbUpdater _dbUpdater;
        private readonly IConstantsResource _constantsResource;
        private readonly IFileUtils _fileUtils;

        private readonly IEnvironmentResource _environmentResource;
        private readonly IDbHealthResource _dbHealthResource;

        private readonly IDbVersion _dbVersion;
        private readonly IPersistenceIntegrityResource _persistenceIntegrity;
        private readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(PersistenceResource));

        public PersistenceResource(IKernel kernel, IDbConnectionFactory connectionFactory, DbConnectionProvider dbConnectionProvider, IDbUpdater dbUpdater, IConstantsResource constantsResource, IFileUtils fileUtils, IEnvironmentResource environmentResource, IDbHealthResource dbHealthResource, IDbVersion dbVersion, IPersistenceIntegrityResource persistenceIntegrity)
        {
            _kernel = kernel;

            _connectionFactory = connectionFactory;
            _dbConnectionProvider = dbConnectionProvider;

            _dbUpdater = dbUpdater;
            _constantsResource = constantsResource;
            _fileUtils = fileUtils;
            _environmentResource = environmentResource;
            _dbHealthResource = dbHealthResource;
            _dbVersion = dbVersion;
            _persistenceIntegrity = persistenceIntegrity;
        }

        public async Task InitializeDbPersistenceAsync(string dbFile, CancellationToken cToken)
        {
            await CreateOrTestDatabaseWithRetryAsync(dbFile, cToken);

            var driveInfoString = PathUtils.GetDriveInfoStringForPath(dbFile);
            _logger.Debug("Db dir drive information: " + driveInfoString);

            // Runs on its own short-lived connection before the persistences receive their shared
            // connection.
            ApplyPragmas(dbFile);
            await InitializePersistencesAsync(dbFile, cToken);
        }

        private async Task CreateOrTestDatabaseWithRetryAsync(string dbFile, CancellationToken cToken)
        {
            // The wait doubles after each failed attempt, capped at 4000 ms; a start of 500 gives
            // waits of 500, 1000, 2000, 4000 and 4000.
            var retryIntervalMS = _constantsResource.DbInitRetryIntervalMillis;
            Exception? thrown = null;
            // Any exception other than the two caught below, including an ArgumentException from
            // the probe or a non-transient SQLite error, leaves the loop at once and reaches the
            // caller unchanged.
            for (var attempt = 1; attempt <= SQLITE_LOAD_MAX_ATTEMPTS; attempt++)
            {
                cToken.ThrowIfCancellationRequested();
                try
                {
                    ProbeDbDirectory(dbFile);
                    await CreateOrTestDatabaseAsync(dbFile, cToken);
                    // Success ends the method here, so the code after the loop runs only when
                    // every attempt failed.
                    return;
                }
                catch (SqliteException e) when (ExceptionUtils.IsTransientSqliteIoError(e))
                {
                    thrown = e;
                    _logger.Warn($"SQLite IO error (attempt {attempt}/{SQLITE_LOAD_MAX_ATTEMPTS}) on '{Obfuscator.Path(dbFile)}': {(SqliteErrorCode)e.SqliteErrorCode} (Extended: {(SqliteExtendedErrorCode)e.SqliteExtendedErrorCode}). Retrying in {retryIntervalMS}ms.");
                }
                catch (IOException e)
                {
                    thrown = e;
                    _logger.Warn($"IO exception (attempt {attempt}/{SQLITE_LOAD_MAX_ATTEMPTS}) on '{Obfuscator.Path(dbFile)}': {e.Message}. Retrying in {retryIntervalMS}ms.");
                }

                // Passing the token lets cancellation end the wait with an exception instead of
                // sleeping out the interval.
                await Task.Delay(retryIntervalMS, cToken);
                retryIntervalMS = Math.Min(retryIntervalMS * 2, 4000);
            }

            // After five failed attempts this holds the last caught exception, which is logged and
            // rethrown to the caller.
            if (thrown is not null)
            {
                _logger.Error("Failed to create or load current database @ '" + Obfuscator.Path(dbFile) + "'", thrown);
                throw thrown;
            }
        }

        /// <summary>
        /// Confirms the database directory exists and can be written to, before SQLite touches the
        /// file.
        /// </summary>
        private void ProbeDbDirectory(string dbFilePath)
        {
            var dir = Path.GetDirectoryName(dbFilePath);
            // A bare file name or a root path gives no usable directory; the ArgumentException is
            // not one the retry loop catches.
            if (string.IsNullOrWhiteSpace(dir))
            {
                throw new ArgumentException($"'{dbFilePath}' is not a valid db file path");
            }

            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            var probe = Path.Combine(dir, Path.GetRandomFileName());
            // DeleteOnClose removes the probe file when the using scope disposes the stream, so a
            // successful probe leaves nothing behind, and a failed write surfaces as an
            // IOException that is retried.
            using var _ = File.Create(probe, 1, FileOptions.DeleteOnClose);
        }

        private Task CreateOrTestDatabaseAsync(string dbFile, CancellationToken cToken)
        {
            // A missing file is created directly; there is no health check, update or integrity
            // pass on this path.
            if (!_fileUtils.FileExists(dbFile))
            {
                _logger.Info("Database file '" + Obfuscator.Path(dbFile) + "' does not exist. Creating a new database.");
                CreateDatabase(dbFile);
                return Task.CompletedTask;
            }

            if (ValidateExistingDbFile(dbFile))
            {
                return PerformHealthCheckAndUpdateAsync(dbFile, cToken);
            }
            else
            {
                // A false result means the user declined recovery and the process was told to
                // exit, so no new database is built.
                if (!BackupOrDeleteCorruptDb(dbFile))
                {
                    return Task.CompletedTask;
                }
                CreateDatabase(dbFile);
                return Task.CompletedTask;
            }
        }

        /// <summary>
        /// A cheap structural check: a file passes only if its SQLite header is valid and it is at
        /// least one page long, so a 2048-byte file with a 4096-byte page size fails.
        /// </summary>
        private bool ValidateExistingDbFile(string dbFilePath)
        {
            if (!SqliteDbUtils.HasValidSqliteFormatHeader(dbFilePath))
            {
                _logger.Warn($"Database file @ '{Obfuscator.Path(dbFilePath)}' is not a valid database file.");
                return false;
            }

            var pageSize = SqliteDbUtils.ReadPageSize(dbFilePath);
            var fileInfo = new FileInfo(dbFilePath);
            if (fileInfo.Length < pageSize)
            {
                _logger.Warn($"Existing database file @ '{Obfuscator.Path(dbFilePath)}' is too small. It is likely corrupted. Expected minimum size: {pageSize}. Actual size: {fileInfo.Length}");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns false only when the user declines; a failed move followed by a failed delete is
        /// logged and still returns true.
        /// </summary>
        private bool BackupOrDeleteCorruptDb(string dbFile)
        {
            try
            {
                var questionDialogResult = Notifications.ShowQuestionWindow?.Invoke(
                    PersistenceResourceMessages.DatabaseCorruptionQuestionTitle,
                    PersistenceResourceMessages.DatabaseCorruptionQuestionMessage,
                    PersistenceResourceMessages.DatabaseCorruptionQuestionDescription
                );
                // With no question handler registered, or no dialog result, recovery goes ahead as
                // if the user had agreed.
                var userConfirmed = questionDialogResult?.UserConfirmed ?? true;
                if (!userConfirmed)
                {
                    _environmentResource.Exit(ExitCode.ERROR_INVALID_DATABASE_FORMAT);
                    return false;
                }
                // The UTC file time in the name keeps each backup distinct, so earlier corrupt
                // copies are not overwritten.
                var now = DateTime.UtcNow.ToFileTimeUtc();
                var backup = Path.Combine(Path.GetDirectoryName(dbFile), (Path.GetFileName(dbFile) + "." + (now) + CORRUPT_DB_EXTENSION));
                _fileUtils.MoveFile(dbFile, backup);
                _logger.Info($"Old database was moved to '{Obfuscator.Path(backup)}'.");
            }
            catch (Exception e)
            {
                // Deleting is the fallback when the move fails, so that CreateDatabase can still
                // put a fresh file in place.
                _logger.Warn("Failed to backup corrupted db file. Will try to delete.", e);
                try
                {
                    _fileUtils.DeleteFile(dbFile);
                }
                catch (Exception e1)
                {
                    _logger.Warn("Failed to delete corrupted db file", e1);
                }
            }
            return true;
        }

        private async Task PerformHealthCheckAndUpdateAsync(string dbFile, CancellationToken cToken)
        {
            // A failed health check leads to the same backup-and-recreate path as a bad header; a
            // passed check allows a vacuum if enough pages are free.
            if (!await _dbHealthResource.HealthCheckDatabaseAsync(dbFile, cToken))
            {
                if (!BackupOrDeleteCorruptDb(dbFile))
                {
                    // The user declined and exit was requested, so the update and integrity steps
                    // below are skipped.
                    return;
                }
                CreateDatabase(dbFile);
            }
            else
            {
                await VacuumAsync(cToken);
            }

            // ensure current persistence has the latest version
            _dbUpdater.EnsureDbUpToDate(dbFile);

            // update user data integrity records
            await _persistenceIntegrity.EnsureUserDataIntegrity(dbFile, cToken);
        }

        private async Task InitializePersistencesAsync(string dbFilePath, CancellationToken cToken)
        {
            // A single connection is given to every persistence in turn and is disposed when this
            // method returns.
            await using var connection = await _connectionFactory.CreateAsync(SqliteOpenMode.ReadWrite, cToken, dbFilePath);
            foreach (var instance in GetAllPersistences())
            {
                try
                {
                    instance.ApplySharedConnection(connection);
                    await instance.EnsureTableExistsAsync(cToken);
                }
                catch (Exception e)
                {
                    _logger.Error($"Failed to prepare table for persistence '{instance.GetType().Name}'", e);
                    // Rethrown, so one persistence that fails to create its table stops the rest
                    // and fails initialization.
                    throw;
                }
            }
        }

        /// <summary>
        /// Builds the new database under a "~"-prefixed name in the same directory and only then
        /// moves it onto the real path, so the real path never holds a half-written file.
        /// </summary>
        public void CreateDatabase(string dbFile)
        {
            var tempDbFilePath = CreateTempDbPath(dbFile);
            // Clears a temp file left by an earlier run that was interrupted.
            _fileUtils.DeleteFile(tempDbFilePath);
            {
                using var connection = _connectionFactory.Create(
                    SqliteOpenMode.ReadWriteCreate,
                    tempDbFilePath
                );
                // Writing the target version into the new file lets later update checks treat it
                // as current.
                _dbVersion.SetDatabaseUserVersion(connection, _dbVersion.TargetDbVersion);
            }
            // The inner block has already disposed the connection, so the temp file is closed
            // before it is moved.
            _fileUtils.MoveFile(tempDbFilePath, dbFile);
        }

        public async Task<DbInfo> GetDbInfoAsync(CancellationToken cToken)
        {
            await using var connection = await _dbConnectionProvider.GetConnectionAsync(cToken);
            // Get page size, page count, and freelist count
            long pageSize = await connection.QueryFirstOrDefaultAsync<long>("PRAGMA page_size");
            long pageCount = await connection.QueryFirstOrDefaultAsync<long>("PRAGMA page_count");
            long freelistCount = await connection.QueryFirstOrDefaultAsync<long>("PRAGMA freelist_count");
            
            return new DbInfo(pageSize, pageCount, freelistCount);
        }

        /// <summary>
        /// Walks every loaded Ninject module's bindings and resolves each one whose service type is
        /// assignable to ISQLitePersistence. Two bindings for the same service produce two entries,
        /// and a module that is not a NinjectModule makes Cast throw.
        /// </summary>
        public ISQLitePersistence[] GetAllPersistences()
        {
            return _kernel.GetModules()
                .Cast<NinjectModule>()
                .SelectMany(o => o.Bindings)
                .Where(o => o.Service.IsAssignableTo(typeof(ISQLitePersistence)))
                .Select(o => _kernel.SafeGet(o.Service) as ISQLitePersistence)
                .ToArray();
        }


        /// <summary>
        /// NOT thread safe! Make sure there are no database connections in other threads.
        /// Will checkpoint database
        /// </summary>
        public async Task OptimizeAsync(CancellationToken cToken)
        {
            // Always run a statistics update and a WAL checkpoint
            try
            {
                // Errors, including cancellation, are logged and swallowed, so callers are never
                // failed by this maintenance step.
                await using var connection = await _dbConnectionProvider.GetConnectionAsync(cToken, SqliteOpenMode.ReadWrite, disablePooling: false);
                await connection.ExecuteAsync(new CommandDefinition("PRAGMA optimize;", flags: CommandFlags.Buffered, cancellationToken: cToken));
                // TRUNCATE copies the write-ahead log back into the main file and then cuts the
                // log file to zero bytes.
                await connection.ExecuteAsync(new CommandDefinition("PRAGMA wal_checkpoint(TRUNCATE);", flags: CommandFlags.Buffered, cancellationToken: cToken));
            }
            catch (Exception e)
            {
                _logger.Warn("Failed to optimize database", e);
            }
        }

        /// <summary>
        /// NOT thread safe! Make sure there are no database connections in other threads.
        /// </summary>
        public async Task CheckpointAsync(CancellationToken cToken)
        {
            try
            {
                await using var connection = await _dbConnectionProvider.GetConnectionAsync(cToken, SqliteOpenMode.ReadWrite, disablePooling: false);
                // FULL copies the log back and waits for readers to finish, but leaves the log
                // file at its current size.
                await connection.ExecuteAsync(new CommandDefinition("PRAGMA wal_checkpoint(FULL)", flags: CommandFlags.Buffered, cancellationToken: cToken));
            }
            catch (Exception e)
            {
                _logger.Warn("Failed to checkpoint database", e);
            }
        }

        /// <summary>
        /// NOT thread safe! Make sure there are no database connections in other threads.
        /// </summary>
        public async Task VacuumAsync(CancellationToken cToken)
        {
            try
            {
                await using var connection = await _dbConnectionProvider.GetConnectionAsync(cToken, SqliteOpenMode.ReadWrite, disablePooling: false);
                // The ratio check uses the same connection, so both the check and the VACUUM see
                // the same database state.
                if (!await ShouldVacuumAsync(connection, cToken))
                {
                    return;
                }
                var ts = Stopwatch.GetTimestamp();
                _logger.Debug("Vacuum database to reclaim free space and defragment database...");
                // VACUUM rebuilds the whole file to drop free pages, and that is why the method is
                // gated on the free-list ratio.
                await connection.ExecuteAsync(new CommandDefinition("VACUUM;", flags: CommandFlags.Buffered, cancellationToken: cToken));
                _logger.Debug($"Finished vacuum database in {Stopwatch.GetElapsedTime(ts)}");
            }
            catch (Exception e)
            {
                _logger.Warn("Failed to vacuum database", e);
            }
        }

        private async Task<bool> ShouldVacuumAsync(SqliteConnection connection, CancellationToken cToken)
        {
            var freeListCommand = new CommandDefinition("PRAGMA freelist_count;", flags: CommandFlags.Buffered, cancellationToken: cToken);
            long freeListCount = await connection.ExecuteScalarAsync<long>(freeListCommand);
            var totalPageCommand = new CommandDefinition("PRAGMA page_count;", flags: CommandFlags.Buffered, cancellationToken: cToken);
            long totalPageCount = await connection.ExecuteScalarAsync<long>(totalPageCommand);
            // For an empty database the division is 0 / 0.0, giving NaN; NaN >= 0.3 is false, so
            // no vacuum is run.
            var freelistRatio = (freeListCount / (double)totalPageCount);
            var vacuumRequired = freelistRatio >= SHOULD_VACUUM_FREE_LIST_PERCENTAGE;
            _logger.Debug($"Vacuum check found {freeListCount} free list pages and {totalPageCount} total pages ({freelistRatio * 100:0.0}%) Vacuum required? {vacuumRequired}");
            return vacuumRequired;
        }

        private static string CreateTempDbPath(string dbFilePath)
        {
            // "data/app.db" becomes "data/~app.db", which keeps the temp file on the same volume
            // as the target for the move.
            return Path.Combine(Path.GetDirectoryName(dbFilePath), "~" + Path.GetFileName(dbFilePath));
        }

        private void ApplyPragmas(string dbFilePath)
        {
            // The journal mode is set once per startup from configuration; WAL mode is stored in
            // the database file and stays in force for later connections.
            var option = _constantsResource.DbUseWAL ? "PRAGMA journal_mode=WAL;" : "PRAGMA journal_mode=DELETE;";
            using var connection = _connectionFactory.Create(SqliteOpenMode.ReadWrite, dbFilePath);
            using var cmd = new SqliteCommand(option, connection);
            cmd.ExecuteNonQuery();
        }
    }
}
