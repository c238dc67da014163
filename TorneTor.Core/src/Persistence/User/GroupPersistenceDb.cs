/*
 * Keeps groups (id, name, colour) in a "Groups" table whose rows are referenced by
 * UserGroupPersistenceDb's membership rows, with ON DELETE CASCADE. Storing a group is an upsert
 * that keeps the existing row, and DeleteDanglingGroupsAsync prunes groups that no membership row
 * names.
 */
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Persistence.Db;
using TorneTor.Rest.Clients.Groups;
using Ninject;

namespace TorneTor.Persistence.User
{
    public class GroupPersistenceDb : SQLitePersistence, IGroupPersistence
    {
        public const string GROUP_TABLE = "Groups";

        [Inject]
        public GroupPersistenceDb(DbConnectionProvider connectionProvider)
            : base(connectionProvider)
        {
        }

        public override Task EnsureTableExistsAsync(CancellationToken cToken)
        {
            // Id is VARCHAR(46), the same width as GroupId in the membership table.
            return NonQueryAsync(
                $"CREATE TABLE IF NOT EXISTS \"{GROUP_TABLE}\" (Id VARCHAR(46) PRIMARY KEY, Name TEXT, Color INTEGER)",
                cToken);
        }

        /// <inheritdoc />
        public async Task StoreGroupAsync(Group group, CancellationToken cToken)
        {
            // The existing row is updated in place rather than replaced, since deleting it would
            // cascade to remove every membership of that group.
            await NonQueryAsync($"INSERT OR IGNORE INTO {GROUP_TABLE} VALUES (@Id, @Name, @Color)",
                group, cToken);
            // After the insert the row is sure to exist, so this always applies the current Name
            // and Color; for a new row it rewrites the values just inserted.
            await NonQueryAsync($"UPDATE {GROUP_TABLE} SET Name = @Name, Color = @Color WHERE Id = @Id",
                group, cToken);
        }

        /// <inheritdoc />
        public Task<bool> GroupExistsAsync(string groupId, CancellationToken cToken)
        {
            // QueryExistsAsync gets a single row with value 1 when the id is stored and no row
            // otherwise.
            return QueryExistsAsync($"SELECT 1 FROM {GROUP_TABLE} WHERE Id = @groupId", new { groupId }, cToken);
        }

        /// <inheritdoc />
        public Task DeleteGroupAsync(string groupId, CancellationToken cToken)
        {
            return NonQueryAsync($"DELETE FROM {GROUP_TABLE} WHERE Id = @groupId", new { groupId }, cToken);
        }

        /// <inheritdoc />
        public Task DeleteDanglingGroupsAsync(CancellationToken cToken)
        {
            // For example, a group "g2" with no UserGroup row is deleted. The UserGroup table has
            // to exist for the subquery to run.
            return NonQueryAsync(
                $"DELETE FROM {GROUP_TABLE} WHERE Id NOT IN (SELECT GroupId FROM {UserGroupPersistenceDb.USER_GROUP_TABLE})", cToken);
        }

        /// <inheritdoc />
        public Task<long> CountAsync(CancellationToken cToken)
        {
            return QuerySingleAsync<long>($"SELECT COUNT(*) FROM {GROUP_TABLE}", cToken: cToken);
        }

        /// <inheritdoc />
        public Task DeleteAllAsync(CancellationToken cToken)
        {
            return NonQueryAsync($"DELETE FROM {GROUP_TABLE}", cToken: cToken);
        }
    }
}
