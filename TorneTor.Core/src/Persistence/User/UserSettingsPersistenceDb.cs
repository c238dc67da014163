/*
 * Keeps named on/off settings per user in UserTenantSettings, one row per setting name and user,
 * tied to the OAuth table by a cascading foreign key. The table has no unique key, so the
 * check-then-write in InsertOrUpdate is what keeps a single row per name and user pair.
 */
using TorneTor.Persistence.Db;
using TorneTor.Persistence.OAuth;
using Ninject;

namespace TorneTor.Persistence.User;

public class UserSettingsConstants
{
	public const string UNARCHIVING = "unarchiving";
	public const string DOCUMENT_DELETION = "document-deletion";
}

[DependsOnPersistence<OAuthPersistenceDb>]
public class UserSettingsPersistenceDb : SQLitePersistence, IUserSettingsPersistence
{
	private const string USER_TENANT_SETTINGS_TABLE = "UserTenantSettings";

	[Inject]
	public UserSettingsPersistenceDb(DbConnectionProvider connectionProvider) : base(connectionProvider)
	{
	}

	public override Task EnsureTableExistsAsync(CancellationToken cToken)
	{
		return NonQueryAsync(
			"CREATE TABLE IF NOT EXISTS UserTenantSettings (Name VARCHAR (255), User VARCHAR (36), Enabled INTEGER, FOREIGN KEY(User) REFERENCES OAuth(UserId) ON DELETE CASCADE)",
			cToken);
	}

	/// <summary>
	/// Disables every setting of the user instead of deleting rows. IS also matches when both the
	/// column and the argument are NULL, so a null user clears the rows stored without a user.
	/// </summary>
	public Task ClearSettingsAsync(string user, CancellationToken cToken)
	{
		return NonQueryAsync(
			"UPDATE UserTenantSettings SET Enabled = 0 WHERE User IS @User ", new
			{
				User = user
			}, cToken);
	}

	public Task InsertAsync(string name, string user, bool enabled, CancellationToken cToken)
	{
		return NonQueryAsync(
			"INSERT INTO UserTenantSettings (Name, User, Enabled) VALUES (@Name, @User, @Enabled)", new
			{
				Name = name,
				User = user,
				Enabled = enabled
			}, cToken);
	}

	public Task UpdateAsync(string name, string user, bool enabled, CancellationToken cToken)
	{
		return NonQueryAsync(
			"UPDATE UserTenantSettings SET Enabled = @Enabled WHERE Name = @Name AND User = @User", new
			{
				Name = name,
				User = user,
				Enabled = enabled
			}, cToken);
	}

	/// <summary>
	/// Runs as two separate calls, an existence check followed by an insert or an update, with no
	/// transaction between them.
	/// </summary>
	public async Task InsertOrUpdate(string name, string user, bool enabled, CancellationToken cToken)
	{
		var has = await HasSettingAsync(name, user, cToken);
		if (!has)
		{
			await InsertAsync(name, user, enabled, cToken);
		}
		else
		{
			await UpdateAsync(name, user, enabled, cToken);
		}
	}

	/// <summary>
	/// Reads Enabled as a nullable bool, so a missing setting and a NULL value both come back as
	/// false.
	/// </summary>
	public async Task<bool> GetAsync(string name, string user, CancellationToken cToken)
	{
		var enabled = await QueryFirstOrDefaultAsync<bool?>(
			"SELECT Enabled FROM UserTenantSettings WHERE Name = @Name AND User = @User", new
			{
				Name = name,
				User = user
			}, cToken);

		return enabled ?? false;
	}

	public Task<bool> HasSettingAsync(string name, string user, CancellationToken cToken)
	{
		return QueryExistsAsync("SELECT COUNT(*) FROM UserTenantSettings WHERE Name = @Name AND User = @User",
			new
			{
				Name = name,
				User = user
			}, cToken);
	}

	/// <summary>
	/// Works like HasSettingAsync, but for any setting name of the user.
	/// </summary>
	public Task<bool> HasAnySettingAsync(string user, CancellationToken cToken)
	{
		return QueryExistsAsync("SELECT COUNT(*) FROM UserTenantSettings WHERE User = @User",
			new { User = user }, cToken);
	}

	public Task<long> CountAsync(CancellationToken cToken)
	{
		return QuerySingleAsync<long>("SELECT COUNT(*) FROM UserTenantSettings", null, cToken);
	}

	public Task DeleteAllAsync(CancellationToken cToken)
	{
		return NonQueryAsync("DELETE FROM UserTenantSettings", cToken);
	}

	public Task DeleteForUserAsync(string userId, CancellationToken cToken)
	{
		return NonQueryAsync("DELETE FROM UserTenantSettings WHERE User=@UserId", new
		{
			UserId = userId
		}, cToken);
	}

	public Task DeleteForUsersAsync(string[] userIds, CancellationToken cToken)
	{
		return NonQueryAsync("DELETE FROM UserTenantSettings WHERE User IN @UserIds", new
		{
			UserIds = userIds
		}, cToken);
	}

	/// <summary>
	/// Deletes all entries of users that don't exist anymore
	/// </summary>
	public Task<int> DeleteAllWithoutUserAsync(CancellationToken cToken)
	{
		// Removes rows whose User value matches no Id in the User table and returns how many were
		// deleted. A NULL User makes NOT IN yield NULL, so such rows stay.
		return NonQueryAsync("DELETE FROM UserTenantSettings WHERE User NOT IN (SELECT Id FROM User)",
			cToken);
	}
}
