/*
 * Removes orphaned rows from one SQLite database file over a single read-write connection. Six
 * cleanup steps run in a fixed order. Each step goes through the DB executor with its persistence
 * object bound to the shared connection. Users without a valid token are deleted first, so that
 * the tenants, timeline events, user groups, settings and registry entries that lose their user
 * are deleted in the same pass. Each step catches and logs its own failure, so later steps still
 * run. The outer catch only sees connection failures.
 */
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.Timeline;
using TorneTor.Persistence.User;
using TorneTor.Persistence.Tenant;
using TorneTor.Utils;
using log4net;
using Microsoft.Data.Sqlite;

namespace TorneTor.Resource.Integrity;

public class PersistenceIntegrityResource(
    IDbConnectionFactory connectionFactory,
    IDbExecutor dbExecutor)
    : IPersistenceIntegrityResource
{
    private readonly ILog _logger = LogManager.GetLogger(typeof(PersistenceIntegrityResource));
    private readonly IDbConnectionFactory _connectionFactory = connectionFactory;
    private readonly IDbExecutor _dbExecutor = dbExecutor;

    /// <summary>
    /// Never throws to the caller. Failures are only logged, at warning level for the connection
    /// and at error level for individual steps.
    /// </summary>
    public async Task EnsureUserDataIntegrity(string dbFile, CancellationToken cToken)
    {
        try
        {
            // The connection is disposed by await using only after all six steps have finished,
            // because every step borrows it.
            await using var connection = await _connectionFactory.CreateAsync(
                SqliteOpenMode.ReadWrite,
                cToken,
                dbFile,
                true,
                false);
            // The order matters. Deleting users first creates the orphans that the next five steps
            // look for. For example, a user without a token who owns three timeline events gives a
            // deleted count of 1 here and then 3 in the timeline step.
            await DeleteOrphanedUsersAsync(connection, cToken);
            await DeleteOrphanedTenantsAsync(connection, cToken);
            await DeleteOrphanedTimelineEventsAsync(connection, cToken);
            await DeleteOrphanedUserGroupsAsync(connection, cToken);
            await DeleteOrphanedUserSettingsAsync(connection, cToken);
            await DeleteOrphanedRegistryEntries(connection, cToken);
        }
        catch (Exception ex)
        {
            _logger.Warn("Persistence integrity check failed", ex);
        }
    }

    private async Task DeleteOrphanedUsersAsync(SqliteConnection connection, CancellationToken cToken)
    {
        try
        {
            var deleted = await _dbExecutor.InvokeAsync<IUserPersistence, int>(
                (userPersistence, token) =>
                {
                    // Binds the persistence instance to the connection opened above, so the delete
                    // runs against dbFile.
                    userPersistence.ApplySharedConnection(connection);
                    return userPersistence.DeleteAllWithoutTokenAsync(token);
                },
                cToken);
            // Only a non-zero count is logged, so a clean database produces no output from this
            // step.
            if (deleted > 0)
            {
                _logger.Debug(
                    $"{deleted} user(s) were deleted because they did not have a valid auth token.");
            }
        }
        catch (Exception ex)
        {
            // The error is logged and swallowed, so the tenant step and the ones after it still
            // run.
            _logger.Error("Failed to delete orphaned users during persistence integrity check.", ex);
        }
    }

    /// <summary>
    /// Runs after the user cleanup, so tenants of users deleted a moment ago are also counted as
    /// orphans.
    /// </summary>
    private async Task DeleteOrphanedTenantsAsync(SqliteConnection connection, CancellationToken cToken)
    {
        try
        {
            var deleted = await _dbExecutor.InvokeAsync<ITenantPersistence, int>(
                (tenantPersistence, token) =>
                {
                    // This step uses the same shared connection, so it sees the user deletions
                    // made earlier in this run.
                    tenantPersistence.ApplySharedConnection(connection);
                    return tenantPersistence.DeleteAllWithoutUserAsync(token);
                },
                cToken);
            if (deleted > 0)
            {
                _logger.Debug(
                    $"{deleted} tenant(s) were deleted because they did not have a valid user record.");
            }
        }
        catch (Exception ex)
        {
            _logger.Error("Failed to delete orphaned tenants during persistence integrity check.", ex);
        }
    }

    /// <summary>
    /// Removes timeline events whose user record no longer exists, including users removed in the
    /// first step.
    /// </summary>
    private async Task DeleteOrphanedTimelineEventsAsync(SqliteConnection connection, CancellationToken cToken)
    {
        try
        {
            var deleted = await _dbExecutor.InvokeAsync<ITimelinePersistence, int>(
                (timelinePersistence, token) =>
                {
                    timelinePersistence.ApplySharedConnection(connection);
                    return timelinePersistence.DeleteAllWithoutUserAsync(token);
                },
                cToken);
            if (deleted > 0)
            {
                _logger.Debug(
                    $"{deleted} timeline event(s) were deleted because they did not have a valid user record.");
            }
        }
        catch (Exception ex)
        {
            _logger.Error("Failed to delete orphaned timeline events during persistence integrity check.", ex);
        }
    }

    /// <summary>
    /// Removes user groups left without a user. It follows the same bind, delete and
    /// log-if-non-zero pattern as the steps before it.
    /// </summary>
    private async Task DeleteOrphanedUserGroupsAsync(SqliteConnection connection, CancellationToken cToken)
    {
        try
        {
            var deleted = await _dbExecutor.InvokeAsync<IUserGroupPersistence, int>(
                (userGroupPersistence, token) =>
                {
                    userGroupPersistence.ApplySharedConnection(connection);
                    return userGroupPersistence.DeleteAllWithoutUserAsync(token);
                },
                cToken);
            if (deleted > 0)
            {
                _logger.Debug(
                    $"{deleted} user group(s) were deleted because they did not have a valid user record.");
            }
        }
        catch (Exception ex)
        {
            _logger.Error("Failed to delete orphaned user groups during persistence integrity check.", ex);
        }
    }

    /// <summary>
    /// Removes user settings left without a user. A failure is logged here and does not block the
    /// registry step.
    /// </summary>
    private async Task DeleteOrphanedUserSettingsAsync(SqliteConnection connection, CancellationToken cToken)
    {
        try
        {
            var deleted = await _dbExecutor.InvokeAsync<IUserSettingsPersistence, int>(
                (userSettingsPersistence, token) =>
                {
                    userSettingsPersistence.ApplySharedConnection(connection);
                    return userSettingsPersistence.DeleteAllWithoutUserAsync(token);
                },
                cToken);
            if (deleted > 0)
            {
                _logger.Debug(
                    $"{deleted} user setting(s) were deleted because they did not have a valid user record.");
            }
        }
        catch (Exception ex)
        {
            _logger.Error("Failed to delete orphaned user settings during persistence integrity check.", ex);
        }
    }

    /// <summary>
    /// This is the last step. It removes registry entries whose user is gone. Being last, it also
    /// catches entries of users deleted earlier in the same run.
    /// </summary>
    private async Task DeleteOrphanedRegistryEntries(SqliteConnection connection, CancellationToken cToken)
    {
        try
        {
            var deleted = await _dbExecutor.InvokeAsync<IRegistryPersistence, int>(
                (registryPersistence, token) =>
                {
                    registryPersistence.ApplySharedConnection(connection);
                    return registryPersistence.DeleteAllWithoutUserAsync(token);
                },
                cToken);
            if (deleted > 0)
            {
                _logger.Debug(
                    $"{deleted} registry entries were deleted because they did not have a valid user record.");
            }
        }
        catch (Exception ex)
        {
            _logger.Error("Failed to delete user-orphaned registry entries during persistence integrity check.", ex);
        }
    }
}
