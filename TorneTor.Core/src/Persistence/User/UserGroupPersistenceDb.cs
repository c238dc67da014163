/*
 * Stores user–group memberships as (UserId, GroupId) pairs. The pair is the composite primary key,
 * with foreign keys to the User table and to the Groups table, both ON DELETE CASCADE. The
 * DependsOnPersistence attributes name the two persistences whose tables those keys reference.
 * Users' memberships are removed through the IUserSQLitePersistence members, and
 * DeleteAllWithoutUserAsync clears pairs whose user row is gone.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Persistence.Db;
using Dapper;
using Ninject;

namespace TorneTor.Persistence.User
{
    /// <summary>
    /// Names UserPersistenceDb and GroupPersistenceDb, the owners of the User and Groups tables
    /// that the foreign keys below point to.
    /// </summary>
    [DependsOnPersistence<UserPersistenceDb>]
    [DependsOnPersistence<GroupPersistenceDb>]
    public class UserGroupPersistenceDb : SQLitePersistence, IUserGroupPersistence, IUserSQLitePersistence
    {
        public const string USER_GROUP_TABLE = "UserGroup";

        [Inject]
        public UserGroupPersistenceDb(DbConnectionProvider connectionProvider)
            : base(connectionProvider)
        {
        }

        public override Task EnsureTableExistsAsync(CancellationToken cToken)
        {
            // The composite key allows each user–group pair only once. "User" is written unquoted
            // here, while the group table comes from GroupPersistenceDb's constant.
            return NonQueryAsync($"CREATE TABLE IF NOT EXISTS {USER_GROUP_TABLE} ( " +
                "UserId VARCHAR(36), GroupId VARCHAR(46), PRIMARY KEY (UserId, GroupId), " +
                "FOREIGN KEY (UserId) REFERENCES User(Id) ON DELETE CASCADE, " +
                $"FOREIGN KEY (GroupId) REFERENCES {GroupPersistenceDb.GROUP_TABLE}(Id) ON DELETE CASCADE)", cToken);
        }

        /// <inheritdoc />
        public Task StoreGroupForUserAsync(string userId, string groupId, CancellationToken cToken)
        {
            // A pair that is already stored is kept, since storing a group keeps its memberships.
            return NonQueryAsync($"INSERT OR IGNORE INTO {USER_GROUP_TABLE} Values(@userId, @groupId)",
                new { userId, groupId }, cToken);
        }

        /// <inheritdoc />
        public Task RemoveUserFromGroupAsync(string userId, string groupId, CancellationToken cToken)
        {
            // Removes only this pair; the group row stays, and DeleteDanglingGroupsAsync can drop
            // it later if no other member is left.
            return NonQueryAsync($"DELETE FROM {USER_GROUP_TABLE} WHERE UserId = @userId AND GroupId = @groupId",
                new { userId, groupId }, cToken);
        }

        /// <inheritdoc />
        public Task<bool> IsUserGroupMemberAsync(string userId, string groupId, CancellationToken cToken)
        {
            // True when exactly this pair is stored; membership in other groups does not count.
            return QueryExistsAsync(
                $"SELECT 1 FROM {USER_GROUP_TABLE} WHERE UserId = @userId AND GroupId = @groupId",
                new { userId, groupId }, cToken);
        }

        /// <inheritdoc />
        public Task<IEnumerable<string>> GetGroupsForUserAsync(string userId, CancellationToken cToken)
        {
            // Returns one GroupId per stored pair; the key prevents duplicates, and the result is
            // empty for an unknown user.
            return QueryAsync<string>($"SELECT GroupId FROM {USER_GROUP_TABLE} WHERE UserId = @userId", new { userId }, cToken);
        }

        /// <inheritdoc />
        public Task<long> CountAsync(CancellationToken cToken)
        {
            return QuerySingleAsync<long>($"SELECT COUNT(*) FROM {USER_GROUP_TABLE}", cToken: cToken);
        }

        /// <inheritdoc />
        public Task DeleteAllAsync(CancellationToken cToken)
        {
            return NonQueryAsync($"DELETE FROM {USER_GROUP_TABLE}", cToken: cToken);
        }

        /// <inheritdoc />
        public Task DeleteForUserAsync(string userId, CancellationToken cToken)
        {
            // Removes every membership of this user while leaving the group rows in place.
            return NonQueryAsync($"DELETE FROM {USER_GROUP_TABLE} WHERE UserId=@UserId", new {UserId = userId}, cToken);
        }

        /// <inheritdoc />
        public Task DeleteForUsersAsync(string[] userIds, CancellationToken cToken)
        {
            // Dapper expands the array into one parameter per user id.
            return NonQueryAsync($"DELETE FROM {USER_GROUP_TABLE} WHERE UserId IN @UserIds", new { UserIds = userIds }, cToken);
        }

        /// <inheritdoc />
        public Task<int> DeleteAllWithoutUserAsync(CancellationToken cToken)
        {
            // For example, a pair ("u1", "g1") is deleted when the User table has no row with Id
            // "u1". The int from NonQueryAsync is passed back to the caller.
            return NonQueryAsync($"DELETE FROM {USER_GROUP_TABLE} WHERE UserId NOT IN (SELECT Id FROM User)",
                cToken: cToken);
        }

    }
}
