/*
 * Stores one row per user account, keyed by the same id as the OAuth token table, with email,
 * tenant, default flag, sync state, last timeline id, role and status. The foreign key to
 * OAuth(UserId) with ON DELETE CASCADE ties each user row to its token row when SQLite foreign-key
 * enforcement is on. DeleteAllWithoutTokenAsync removes rows that are left without a token.
 * Several accounts can share an email, and IsDefault marks the one preferred in lookups by email
 * and in listings.
 */
using TorneTor.Persistence.Db;
using TorneTor.Persistence.OAuth;
using TorneTor.Rest.Clients.User;
using Ninject;

namespace TorneTor.Persistence.User;

[DependsOnPersistence<OAuthPersistenceDb>]
public class UserPersistenceDb : SQLitePersistence, IUserPersistence
{
	public const string USER_TABLE = "User";

	[Inject]
	public UserPersistenceDb(DbConnectionProvider connectionProvider)
		: base(connectionProvider)
	{
	}

	public override Task EnsureTableExistsAsync(CancellationToken cToken)
	{
		return NonQueryAsync(
			"CREATE TABLE IF NOT EXISTS User ( Id VARCHAR(36) PRIMARY KEY, Email VARCHAR(256), TenantId VARCHAR(36), IsDefault INTEGER, Syncing INTEGER, LastTimelineId VARCHAR(36), Role VARCHAR(36), Status VARCHAR(36),FOREIGN KEY (Id) REFERENCES OAuth(UserId) ON DELETE CASCADE )",
			cToken);
	}

	/// <summary>
	/// Among rows with this email, the row with IsDefault = 1 sorts first and wins when present;
	/// otherwise some matching row is returned.
	/// </summary>
	public Task<UserData> GetAnyUserAsync(string email, CancellationToken cToken)
	{
		return QueryFirstOrDefaultAsync<UserData>(
			"SELECT * FROM User WHERE Email = @Email ORDER BY IsDefault DESC LIMIT 1", new { Email = email }, cToken);
	}

	/// <summary>
	/// INSERT OR IGNORE leaves an existing row with the same Id unchanged. LastTimelineId is not
	/// written here, so a new row starts with it NULL.
	/// </summary>
	public Task StoreUserAsync(UserData user, CancellationToken cToken)
	{
		return NonQueryAsync(
			"INSERT OR IGNORE INTO User (Id, Email, TenantId, IsDefault, Syncing, Role, Status) VALUES (@Id, @Email, @TenantId, @IsDefault, @Syncing, @Role, @Status)",
			user, cToken);
	}

	/// <summary>
	/// Rewrites IsDefault on every row with this email. For example, with ids a and b sharing an
	/// email, calling this with b sets a to 0 and b to 1.
	/// </summary>
	public Task SetAsDefaultAsync(string id, string email, CancellationToken cToken)
	{
		return NonQueryAsync(
			"UPDATE User SET IsDefault = CASE WHEN Id = @UserId THEN 1 ELSE 0 END WHERE Email = @Email", new
			{
				UserId = id,
				Email = email
			}, cToken);
	}

	/// <summary>
	/// The Syncing &lt;&gt; 1 guard means a user that is already syncing keeps its stored
	/// LastTimelineId instead of having it replaced.
	/// </summary>
	public Task SyncUserAsync(string id, string lastEvent, CancellationToken cToken)
	{
		return NonQueryAsync(
			"UPDATE User SET Syncing = 1, LastTimelineId = @LastTimelineId WHERE Id = @UserId AND Syncing <> 1", new
			{
				UserId = id,
				LastTimelineId = lastEvent
			}, cToken);
	}

	public Task UnSyncUserAsync(string id, CancellationToken cToken)
	{
		return NonQueryAsync("UPDATE User SET Syncing = 0 WHERE Id = @UserId", new { UserId = id }, cToken);
	}

	public async Task<bool> HasDifferentUserThanForTenantAsync(string userId, string tenantId, CancellationToken cToken)
	{
		var user = await QueryFirstOrDefaultAsync<object>(
			"SELECT 1 FROM User WHERE TenantId = @TenantId AND Id != @Id LIMIT 1", new
			{
				TenantId = tenantId,
				Id = userId
			}, cToken);
		return user != null;
	}

	public Task<IEnumerable<UserData>> LoadAllUsersAsync(CancellationToken cToken)
	{
		return QueryAsync<UserData>("SELECT * FROM User ORDER BY IsDefault DESC", null, cToken);
	}

	public Task<IEnumerable<UserData>> LoadByTenantIdAsync(string tenantId, CancellationToken cToken)
	{
		return QueryAsync<UserData>("SELECT * FROM User WHERE TenantId = @TenantId", new { TenantId = tenantId },
			cToken);
	}

	public Task<IEnumerable<UserData>> LoadByEmailAsync(string email, CancellationToken cToken)
	{
		return QueryAsync<UserData>("SELECT * FROM User WHERE Email = @Email", new { Email = email }, cToken);
	}

	/// <summary>
	/// Matches users whose status is deleted or blocked, or whose role is guest. SQLite's default
	/// collation compares these literals case-sensitively.
	/// </summary>
	public Task<IEnumerable<UserData>> LoadUnSyncableUsersAsync(CancellationToken cToken)
	{
		return QueryAsync<UserData>("SELECT * FROM User WHERE Status = @Deleted OR Status = @Blocked OR Role = @Guest",
			new { Deleted = "deleted", Blocked = "blocked", Guest = "guest" }, cToken);
	}

	public Task DeleteAsync(string id, CancellationToken cToken)
	{
		return NonQueryAsync("DELETE FROM User WHERE Id = @ID", new { ID = id }, cToken);
	}

	/// <summary>
	/// Id is the primary key, so the update touches zero or one row, and true means the user
	/// existed.
	/// </summary>
	public async Task<bool> UpdateLastTimelineIdAsync(string userId, string timelineId, CancellationToken cToken)
	{
		var affected = await NonQueryAsync(
			"UPDATE User SET LastTimelineId = @LastTimelineId WHERE Id = @Id", new
			{
				Id = userId,
				LastTimelineId = timelineId
			}, cToken);
		return affected == 1;
	}

	public Task<UserData> LoadUserAsync(string id, CancellationToken cToken)
	{
		return QueryFirstOrDefaultAsync<UserData>("SELECT * FROM User WHERE Id = @Id", new { Id = id }, cToken);
	}

	public Task SetStatusAsync(string userId, string status, CancellationToken cToken)
	{
		return NonQueryAsync("UPDATE User SET Status = @Status WHERE Id = @Id", new
		{
			Id = userId,
			Status = status
		}, cToken);
	}

	public Task SetRoleAsync(string userId, string role, CancellationToken cToken)
	{
		return NonQueryAsync("UPDATE User SET Role = @Role WHERE Id = @Id", new
		{
			Id = userId,
			Role = role
		}, cToken);
	}

	public Task UpdateRoleAndStatusAsync(string userId, string role, string status, CancellationToken cToken)
	{
		return NonQueryAsync("UPDATE User SET Role = @Role, Status = @Status WHERE Id = @Id", new
		{
			Id = userId,
			Role = role,
			Status = status
		}, cToken);
	}

	public Task<long> CountAsync(CancellationToken cToken)
	{
		return QuerySingleAsync<long>("SELECT COUNT(*) FROM User", null, cToken);
	}

	public Task DeleteAllAsync(CancellationToken cToken)
	{
		return NonQueryAsync("DELETE FROM User", cToken);
	}

	public Task DeleteForUserAsync(string userId, CancellationToken cToken)
	{
		return NonQueryAsync("DELETE FROM User WHERE Id=@UserId", new
		{
			UserId = userId
		}, cToken);
	}

	/// <summary>
	/// The id array is bound to the IN list, so all listed users are removed in one statement.
	/// </summary>
	public Task DeleteForUsersAsync(string[] userIds, CancellationToken cToken)
	{
		return NonQueryAsync("DELETE FROM User WHERE Id IN @UserIds", new
		{
			UserIds = userIds
		}, cToken);
	}

	/// <summary>
	/// Deletes all entries of users that don't have a token assigned 
	/// </summary>
	public Task<int> DeleteAllWithoutTokenAsync(CancellationToken cToken)
	{
		return NonQueryAsync("DELETE FROM User WHERE Id NOT IN (SELECT UserId FROM OAuth)",
			cToken);
	}
}
