/*
 * Keeps tenants in a single Tenant table through the SQLitePersistence helpers, one SQL statement
 * per method. The user-based lookups and deletes read TenantId from the User table, and the class
 * is marked as depending on UserPersistenceDb. Writes and deletes go through NonQueryAsync on a
 * read-write connection, reads through the read-only query helpers.
 */
using TorneTor.Persistence.Db;
using TorneTor.Persistence.User;

namespace TorneTor.Persistence.Tenant;

[DependsOnPersistence<UserPersistenceDb>]
public class TenantPersistenceDb : SQLitePersistence, ITenantPersistence
{
    private const string TENANTS_TABLE = "Tenant";

    [Ninject.Inject]
    public TenantPersistenceDb(DbConnectionProvider connectionProvider)
        : base(connectionProvider)
    {
    }



    public override Task EnsureTableExistsAsync(CancellationToken cToken)
    {
        // Expired is a bool on the model and is stored in an INTEGER column.
        return NonQueryAsync("CREATE TABLE IF NOT EXISTS Tenant (Id VARCHAR(36) PRIMARY KEY, Name VARCHAR (255), Status VARCHAR (255), Expired INTEGER)", cToken);
    }

    public Task StoreTenantAsync(Persistence.Tenant.Tenant tenant, CancellationToken cToken)
    {
        // INSERT OR REPLACE keyed on Id makes this an upsert, replacing any existing row with the
        // same Id; Dapper reads the parameters from the tenant's properties by name.
        return NonQueryAsync("INSERT OR REPLACE INTO Tenant (Id, Name, Status, Expired) VALUES (@Id, @Name, @Status, @Expired)",
            tenant,
            cToken);
    }

    public Task<Persistence.Tenant.Tenant?> LoadAsync(string id, CancellationToken cToken)
    {
        return QueryFirstOrDefaultAsync<Persistence.Tenant.Tenant?>("SELECT * FROM Tenant WHERE Id = @Id LIMIT 1",
            new { Id = id },
            cToken);
    }

    public Task<Persistence.Tenant.Tenant?> LoadByUserIdAsync(string userId, CancellationToken cToken)
    {
        // Yields null when the user does not exist or has no TenantId, since the subquery then
        // matches no tenant.
        return QueryFirstOrDefaultAsync<Persistence.Tenant.Tenant?>("SELECT * FROM Tenant WHERE Id=(SELECT TenantId FROM User WHERE Id=@UserId LIMIT 1)",
            new { UserId = userId },
            cToken);
    }

    public Task<IEnumerable<Persistence.Tenant.Tenant>> LoadAllAsync(CancellationToken cToken)
    {
        return QueryAsync<Persistence.Tenant.Tenant>("SELECT * FROM Tenant", null, cToken);
    }

    public Task DeleteAsync(string id, CancellationToken cToken)
    {
        return NonQueryAsync("DELETE FROM Tenant WHERE Id = @ID",
            new { ID = id },
            cToken);
    }



    public Task<long> CountAsync(CancellationToken cToken)
    {
        // COUNT(*) always returns exactly one row, which QuerySingleAsync requires.
        return QuerySingleAsync<long>("SELECT COUNT(*) FROM Tenant", null, cToken);
    }





    public Task DeleteAllAsync(CancellationToken cToken)
    {
        return NonQueryAsync("DELETE FROM Tenant", cToken);
    }

    public Task DeleteForUserAsync(string userId, CancellationToken cToken)
    {
        // Deletes nothing when the user has no tenant.
        return NonQueryAsync("DELETE FROM Tenant WHERE Id=(SELECT TenantId FROM User WHERE Id=@UserId)",
            new { UserId = userId },
            cToken);
    }

    public Task DeleteForUsersAsync(string[] userIds, CancellationToken cToken)
    {
        // Dapper expands the array into a parenthesised parameter list for IN @UserIds.
        return NonQueryAsync("DELETE FROM Tenant WHERE Id IN (SELECT TenantId FROM User WHERE Id IN @UserIds)",
            new { UserIds = userIds },
            cToken);
    }

    /// <summary>
    /// Returns the number of deleted tenants, those that no user row refers to.
    /// </summary>
    public Task<int> DeleteAllWithoutUserAsync(CancellationToken cToken)
    {
        // Users with a NULL TenantId are skipped, since a NULL would make NOT IN yield no rows.
        return NonQueryAsync("DELETE FROM Tenant WHERE Id NOT IN (SELECT TenantId FROM User WHERE TenantId IS NOT NULL)", cToken);
    }
}
