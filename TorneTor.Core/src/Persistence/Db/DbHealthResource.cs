using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Config;
using TorneTor.FileSystem.Util;
using TorneTor.Utils;
using log4net;
using Microsoft.Data.Sqlite;

namespace TorneTor.Persistence.Db
{
    public class DbHealthResource : IDbHealthResource
    {
        private readonly IFileUtils _fileUtils;
        private readonly IDbConnectionFactory _connectionFactory;
        private readonly ILog _logger = LogManager.GetLogger(typeof(DbHealthResource));

        public DbHealthResource(IFileUtils fileUtils, IDbConnectionFactory connectionFactory)
        {
            _fileUtils = fileUtils;
            _connectionFactory = connectionFactory;
        }

        /// <summary>
        /// Returns true when the database is healthy or was repaired, and false when it is corrupt
        /// beyond repair; any other exception, including cancellation, propagates to the caller.
        /// </summary>
        public async Task<bool> HealthCheckDatabaseAsync(string dbFile, CancellationToken cToken)
        {
            try
            {
                _logger.Debug("Checking database health...");

                IntegrityCheckResult integrityCheckResult = await PerformIntegrityCheckAsync(dbFile, cToken);

                if (integrityCheckResult.IsOk)
                {
                    _logger.Debug("Database OK");

                    return true;
                }

                // Reaching the true below means the repair succeeded, because this call throws a
                // SQLITE_CORRUPT SqliteException whenever it cannot produce a passing copy.
                await TryFixDatabaseAutomaticallyAsync(dbFile, integrityCheckResult.Result, cToken);

                return true;
            }
            catch (SqliteException exception) when (exception.SqliteErrorCode == SQLitePCL.raw.SQLITE_CORRUPT)
            {
                // Reached both for corruption that SQLite raises during the checks and for the
                // exception thrown when automatic repair gives up.
                _logger.Error($"Database '{Obfuscator.Path(dbFile)}' is corrupt and cannot be repaired.", exception);

                return false;
            }
        }

        /// <summary>
        /// integrityCheckResult holds the error rows from the first check and decides whether a
        /// reindex is tried.
        /// </summary>
        private async Task TryFixDatabaseAutomaticallyAsync(string dbFilePath, string[] integrityCheckResult, CancellationToken cToken)
        {
            // Example: a database at /data/app.db gets its working copy at
            // /data/app.db.tmp.corrupt, beside the original.
            string temporaryDbFilePath = Path.Combine(Path.GetDirectoryName(dbFilePath)!, $"{Path.GetFileName(dbFilePath)}.tmp.corrupt");

            try
            {
                // 1. Vacuum db
                await TryVacuumDatabaseAsync(dbFilePath, temporaryDbFilePath, cToken);

                // 2. Vacuum may not fix the issue, vacuume + reanalyze may.
                await TryAnalyzeAndOptimizeDatabaseAsync(temporaryDbFilePath, cToken);

                // 3. Vacuum and analyze did not help, check if it's an index issue
                IntegrityCheckResult checkResult = await PerformIntegrityCheckAsync(temporaryDbFilePath, cToken);

                if (checkResult.IsOk)
                {
                    _logger.Warn($"We managed to recover the database from corruption with vacuum and stats rebuild only.");

                    _fileUtils.MoveAndReplaceFile(temporaryDbFilePath, dbFilePath);

                    return;
                }

                // The index decision uses the errors from the original check, not from the
                // vacuumed copy. An empty list, as when only the table-count test failed, skips
                // the reindex and leads straight to the exception.
                if (integrityCheckResult.Any(o => o.Contains("index", StringComparison.OrdinalIgnoreCase)))
                {
                    // Index issue
                    await TryReindexDatabaseAsync(temporaryDbFilePath, cToken);

                    _logger.Debug("Reevaluating database integrity after repair...");

                    checkResult = await PerformIntegrityCheckAsync(temporaryDbFilePath, cToken);

                    if (checkResult.IsOk)
                    {
                        _logger.Warn($"We managed to recover the database from index corruption.");

                        _fileUtils.MoveAndReplaceFile(temporaryDbFilePath, dbFilePath);

                        return;
                    }

                    // The exception below then reports the errors left after reindexing rather
                    // than the original ones.
                    integrityCheckResult = checkResult.Result;
                }

                // The SQLITE_CORRUPT code makes the caller's exception filter match, so this
                // becomes a false result.
                throw new SqliteException($"Database is corrupted. We cannot recover from this. Integrity check returned\n{string.Join("\n", integrityCheckResult)}", SQLitePCL.raw.SQLITE_CORRUPT);
            }
            finally
            {
                // Runs on success and failure alike; the existence check covers a vacuum that
                // never created the copy.
                if (_fileUtils.FileExists(temporaryDbFilePath))
                {
                    _fileUtils.DeleteFile(temporaryDbFilePath);
                }
            }
        }

        /// <summary>
        /// Counts as OK only if integrity_check reports ok and every user table can be counted.
        /// Result is null when OK; otherwise it holds the error rows, which are empty when
        /// integrity_check passed but the table scan hit corruption.
        /// </summary>
        private async Task<IntegrityCheckResult> PerformIntegrityCheckAsync(string dbFile, CancellationToken cToken)
        {
            SqliteConnection connection = await _connectionFactory.CreateAsync(SqliteOpenMode.ReadWrite, cToken, dbFile, true);

            List<string> resultRows = new();
            bool failed = false;

            try
            {
                await using (SqliteCommand integrityCheckCommand = new("PRAGMA integrity_check;", connection))
                {
                    await using (SqliteDataReader resultReader = await integrityCheckCommand.ExecuteReaderAsync(cToken))
                    {
                        while (await resultReader.ReadAsync(cToken))
                        {
                            string resultRow = resultReader.GetString(0);

                            // integrity_check yields a single ok row for a sound database and one
                            // row per problem otherwise.
                            if (resultRow == "ok")
                            {
                                break;
                            }

                            failed = true;

                            resultRows.Add(resultRow);

                            _logger.Debug(resultRow);
                        }
                    }
                }

                if (!failed)
                {
                    // The table scan runs only when integrity_check found nothing, on the same
                    // connection before it is disposed.
                    if (await TryDataAccess(connection, cToken))
                    {
                        return new IntegrityCheckResult(true, null);
                    }
                }
            }
            finally
            {
                await connection.DisposeAsync();
            }

            _logger.Debug("Integrity check returned errors. See list of errors above.");

            return new IntegrityCheckResult(false, [.. resultRows]);
        }

        private async Task TryVacuumDatabaseAsync(string dbFile, string newDbFilePath, CancellationToken cToken)
        {
            // The final true disables pooling, so disposing the connection closes it instead of
            // returning it to a pool.
            SqliteConnection connection = await _connectionFactory.CreateAsync(SqliteOpenMode.ReadWrite, cToken, dbFile, true);

            try
            {
                _logger.Debug($"Vacuum database to '{Obfuscator.Path(newDbFilePath)}'...");

                // VACUUM INTO writes a rebuilt copy to the parameterised path and leaves the
                // source file as it was.
                await using SqliteCommand vacuumCommand = new("VACUUM INTO $path;", connection);
                vacuumCommand.Parameters.AddWithValue("$path", newDbFilePath);

                await vacuumCommand.ExecuteNonQueryAsync(cToken);
            }
            finally
            {
                await connection.DisposeAsync();
            }

            _logger.Debug("Vacuum complete.");
        }

        private async Task TryAnalyzeAndOptimizeDatabaseAsync(string dbFile, CancellationToken cToken)
        {
            SqliteConnection connection = await _connectionFactory.CreateAsync(SqliteOpenMode.ReadWrite, cToken, dbFile, true);

            try
            {
                _logger.Debug("Analyzing database...");

                await using SqliteCommand analyzeCommand = new("ANALYZE;", connection);

                await analyzeCommand.ExecuteNonQueryAsync(cToken);

                _logger.Debug("Analyze complete.");
                _logger.Debug("Optimizing database...");

                await using SqliteCommand optimizeCommand = new("PRAGMA OPTIMIZE;", connection);

                await optimizeCommand.ExecuteNonQueryAsync(cToken);

                _logger.Debug("Optimize complete.");
            }
            finally
            {
                await connection.DisposeAsync();
            }
        }

        private async Task TryReindexDatabaseAsync(string dbFile, CancellationToken cToken)
        {
            SqliteConnection connection = await _connectionFactory.CreateAsync(SqliteOpenMode.ReadWrite, cToken, dbFile, true);

            try
            {
                _logger.Debug("We detected corrupt indices. Trying to reindex the database.");

                // REINDEX with no argument rebuilds every index in the database from its table
                // data.
                await using SqliteCommand reindexCommand = new("REINDEX;", connection);

                await reindexCommand.ExecuteNonQueryAsync(cToken);
            }
            finally
            {
                await connection.DisposeAsync();
            }

            _logger.Debug("Reindex complete.");
        }

        /// <summary>
        /// Makes SQLite read each user table by counting its rows, and discards the counts. Returns
        /// false only for SQLITE_CORRUPT; any other error escapes to the caller.
        /// </summary>
        private async Task<bool> TryDataAccess(SqliteConnection connection, CancellationToken cToken)
        {
            try
            {
                List<string> tableNames = new();

                await using (SqliteCommand tablesCommand = new("SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%'", connection))
                {
                    await using (SqliteDataReader tablesReader = await tablesCommand.ExecuteReaderAsync(cToken))
                    {
                        while (await tablesReader.ReadAsync(cToken))
                        {
                            tableNames.Add(tablesReader.GetString(0));
                        }
                    }
                }

                await using SqliteCommand countCommand = connection.CreateCommand();

                foreach (string table in tableNames)
                {
                    // Embedded double quotes are doubled so the name stays one quoted identifier,
                    // e.g. a table named my"t is queried as "my""t".
                    countCommand.CommandText = $"SELECT COUNT(*) FROM \"{table.Replace("\"", "\"\"")}\"";

                    await countCommand.ExecuteScalarAsync(cToken);
                }
            }
            catch (SqliteException exception) when (exception.SqliteErrorCode == SQLitePCL.raw.SQLITE_CORRUPT)
            {
                _logger.Warn($"Data access test failed: {exception.Message}");
                return false;
            }

            return true;
        }

        private record struct IntegrityCheckResult(bool IsOk, string[] Result);
    }
}
