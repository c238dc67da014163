/*
 * Brings an existing SQLite database file up to the version the app targets. It checks that the
 * file exists, reads its user_version, and rejects a version that is zero, above the target or
 * below the minimum. A lower supported version is migrated by running the update context's scripts
 * in one transaction and then writing the target version. Exceptions accepted by
 * DbErrorHandler.IsDbError go to the error handler, and the process exits with an invalid-database
 * code. A migration failure is rethrown as UnsupportedDatabaseVersionException.
 */
using TorneTor.Resource;
using TorneTor.Utils;
using Dapper;
using log4net;
using Microsoft.Data.Sqlite;
using System.Runtime.CompilerServices;

namespace TorneTor.Persistence.Db.Update
{
    public class DbUpdater : IDbUpdater
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(DbUpdater));

        private readonly IDbConnectionFactory _dbConnectionFactory;
        private readonly IDbVersion _dbVersion;
        private readonly IDbErrorHandler _dbErrorHandler;
        private readonly IEnvironmentResource _environmentResource;
        private readonly IDbUpdateContext _updateContext;
        private string _dbFile;

        public DbUpdater(IDbConnectionFactory dbConnectionFactory, IDbVersion dbVersion, IDbErrorHandler dbErrorHandler, IEnvironmentResource environmentResource,
            IDbUpdateContext updateContext)
        {
            _dbConnectionFactory = dbConnectionFactory;
            _dbVersion = dbVersion;
            _dbErrorHandler = dbErrorHandler;
            _environmentResource = environmentResource;
            _updateContext = updateContext;
        }


        /// <summary>
        /// Synchronized locks on the instance, so two threads cannot migrate at the same time
        /// through the same updater.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void EnsureDbUpToDate(string dbFile)
        {
            if (!File.Exists(dbFile))
            {
                throw new FileNotFoundException("Database file not found", dbFile);
            }

            try
            {
                TestExistingDatabase(dbFile);
            }
            catch (Exception e) when (DbErrorHandler.IsDbError(e))
            {
                _logger.Warn("Error while checking database version", e);
                _dbErrorHandler.HandleDbError();
                _environmentResource.Exit(ExitCode.ERROR_INVALID_DATABASE_FORMAT);
            }
        }

        private void TestExistingDatabase(string dbFile)
        {
            // This call throws outside the migration try block, so its exceptions reach
            // EnsureDbUpToDate without being wrapped.
            var currentVersion = TryGetCurrentVersionOrThrowIfInvalid(dbFile);

            if (currentVersion >= _dbVersion.TargetDbVersion)
            {
                _logger.Debug($"Database version {currentVersion} is up-to-date.");
                return;
            }

            try
            {
                _logger.Debug($"Migrating current db version {currentVersion} -> {_dbVersion.TargetDbVersion}...");
                // Validation failures from the update context land in the catch below and are
                // wrapped the same way as script failures.
                var updates = _updateContext.GetUpdates(currentVersion, _dbVersion.TargetDbVersion);
                // Stored before UpdateExistingDb runs, because that method reads the file path
                // from this field.
                _dbFile = dbFile;
                UpdateExistingDb(updates);
                _logger.Debug($"Database migration to version {_dbVersion.TargetDbVersion} complete.");
            }
            catch (Exception e)
            {
                _logger.Fatal("Error while migrating database", e);
                throw new UnsupportedDatabaseVersionException($"Failed to migrate existing database with version {currentVersion} to version {_dbVersion.TargetDbVersion}", e);
            }
        }

        private long TryGetCurrentVersionOrThrowIfInvalid(string dbFile)
        {
            using var connection = _dbConnectionFactory.Create(SqliteOpenMode.ReadWriteCreate, dbFile);
            var userVersion = _dbVersion.GetExistingDatabaseUserVersion(connection);
            // Zero is also the value of a new SQLite file and DbVersion's fallback, so it is
            // treated as unreadable.
            if (userVersion == 0)
            {
                throw new CorruptedDatabaseException("Failed to read proper database version from '" + dbFile + "'. Your database might be corrupted.");
            }

            if (userVersion > _dbVersion.TargetDbVersion)
            {
                throw new InvalidDbVersionException($"Your database is version {userVersion} but app requires <= {_dbVersion.TargetDbVersion}");
            }

            // Example: with DbVersion's 17 and 21, version 16 is rejected, 17 to 20 are migrated,
            // and 21 is already current.
            if (userVersion < _dbVersion.MinimumDbVersion)
            {
                throw new UnsupportedDatabaseVersionException($"Your database is version {userVersion} but app requires >= {_dbVersion.MinimumDbVersion}");
            }

            return userVersion;
        }

        private void UpdateExistingDb(IEnumerable<DbUpdate> updates)
        {
            // Any enumerates the deferred sequence once, and the loop below enumerates it again.
            if (!updates.Any())
            {
                _logger.Warn("No updates found for database migration.");
                return;
            }

            // Opened with the same file path as the version check, so the checked file is the one
            // migrated.
            using (var connection = _dbConnectionFactory.Create(SqliteOpenMode.ReadWrite, _dbFile))
            {
                using (var transaction = connection.BeginTransaction())
                {
                    try
                    {
                        foreach (var update in updates)
                        {
                            // Every script shares this connection and transaction, so all of their
                            // SQL becomes part of the single commit.
                            update.LoadTransaction(connection, transaction);
                            update.Run();
                        }

                        transaction.Commit();
                    }
                    catch
                    {
                        // A failing script undoes every earlier script of this run, and the
                        // exception then reaches TestExistingDatabase.
                        transaction.Rollback();
                        throw;
                    }
                }

                // This is reached only after the commit, so the version is raised only when all
                // scripts have succeeded.
                _dbVersion.SetDatabaseUserVersion(connection, _dbVersion.TargetDbVersion);
            }
        }
    }
}
