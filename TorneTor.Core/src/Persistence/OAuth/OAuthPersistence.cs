/*
 * Stores one OAuth token row per user in SQLite, with email, tenant, token type and expiry. Access
 * and refresh tokens are run through the data-protection helper at CurrentUser scope before
 * writing and after reading. Writes pass through SecureForStorage, which protects the object
 * returned by Copy rather than the argument. Reads pass each row through UnsecureForMemory, which
 * decrypts in place and turns a CryptographicException into a DecryptCredentialsException carrying
 * the user id. Other tables, such as hidden locations, reference this table's UserId by the public
 * table name.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.User;
using TorneTor.Rest.Clients.OAuth;
using TorneTor.Utils;
using Dapper;
using Ninject;

namespace TorneTor.Persistence.OAuth;

public class OAuthPersistenceDb : SQLitePersistence, IOAuthPersistence, IUserSQLitePersistence
{
    /// <summary>
    /// Public so other tables can declare foreign keys against this table's UserId.
    /// </summary>
    public const string OAUTH_TABLE = "OAuth";
    /// <summary>
    /// Performs the Protect and Unprotect calls on both token columns.
    /// </summary>
    private readonly IDataProtectionUtils _dataProtectionUtils;

    [Inject]
    public OAuthPersistenceDb(DbConnectionProvider connectionProvider, IDataProtectionUtils dataProtectionUtils)
       : base(connectionProvider)
    {
        _dataProtectionUtils = dataProtectionUtils;
    }

    public override Task EnsureTableExistsAsync(CancellationToken cToken)
    {
        // UserId is the primary key, so each user has at most one row and INSERT OR REPLACE in
        // StoreOAuthDataAsync overwrites it.
        var sql = $"CREATE TABLE IF NOT EXISTS {OAUTH_TABLE} (" +
                  "UserId VARCHAR(36) PRIMARY KEY, " +
                  "Email VARCHAR(255), " +
                  "TenantId VARCHAR(36), " +
                  "TokenType VARCHAR(255), " +
                  "AccessToken VARCHAR(36), " +
                  "RefreshToken VARCHAR(36), " +
                  "ExpiryDate BIGINT" +
                  " )";

        return NonQueryAsync(sql, cToken);
    }

    public async Task<OAuthInfo> LoadOAuthDataAsync(string userId, CancellationToken cToken)
    {
        // If no row is found the result is null, and UnsecureForMemory passes that null through.
        var oAuthInfo = await QueryFirstOrDefaultAsync<OAuthInfo>(
           $"SELECT * FROM {OAUTH_TABLE} WHERE UserId = @UserId LIMIT 1",
            new
            {
                UserId = userId,
            },
            cToken);

        return UnsecureForMemory(oAuthInfo);
    }

    public async Task<OAuthInfo> LoadOAuthDataAsync(string email, string tenantId, CancellationToken cToken)
    {
        // The table puts no unique constraint on Email and TenantId, so when several rows match,
        // LIMIT 1 keeps whichever row SQLite returns first.
        var oAuthInfo = await QueryFirstOrDefaultAsync<OAuthInfo>(
            $"SELECT * FROM {OAUTH_TABLE} WHERE Email = @Email AND TenantId = @TenantId LIMIT 1",
            new
            {
                Email = email,
                TenantId = tenantId,
            },
            cToken);

        return UnsecureForMemory(oAuthInfo);
    }

    public Task StoreOAuthDataAsync(string userId, string email, string tenantId, OAuthInfo token, CancellationToken cToken)
    {
        // The parameter is rebound to the protected copy, so only encrypted tokens reach the SQL
        // below.
        token = SecureForStorage(token);

        // VALUES is positional and must follow the column order of the CREATE TABLE. ExpiresIn is
        // written into the ExpiryDate column.
        return NonQueryAsync($"INSERT OR REPLACE INTO {OAUTH_TABLE} VALUES (@USER_ID, @EMAIL, @TENANT_ID, @TYPE, @ACCESS_TOKEN, @REFRESH_TOKEN, @EXPIRY_DATE)",
            new
            {
                USER_ID = userId,
                EMAIL = email,
                TENANT_ID = tenantId,
                TYPE = token.TokenType,
                ACCESS_TOKEN = token.AccessToken,
                REFRESH_TOKEN = token.RefreshToken,
                EXPIRY_DATE = token.ExpiresIn,
            }, cToken);
    }

    public Task UpdateOAuthDataAsync(OAuthInfo token, CancellationToken cToken)
    {
        token = SecureForStorage(token);

        // The key is token.UserId; if no row has that id the UPDATE changes nothing and no row is
        // inserted.
        return NonQueryAsync($"UPDATE {OAUTH_TABLE} SET TokenType=@TYPE, AccessToken=@ACCESS_TOKEN, RefreshToken=@REFRESH_TOKEN, ExpiryDate=@EXPIRY_DATE WHERE UserId=@USER_ID",
                new
                {
                    USER_ID = token.UserId,
                    TYPE = token.TokenType,
                    ACCESS_TOKEN = token.AccessToken,
                    REFRESH_TOKEN = token.RefreshToken,
                    EXPIRY_DATE = token.ExpiresIn,
                }, cToken);
    }

    public Task UpdateOAuthDataAsync(string userId, OAuthInfo token, CancellationToken cToken)
    {
        token = SecureForStorage(token);

        // Same update, but keyed by the userId argument instead of the token's own UserId.
        return NonQueryAsync($"UPDATE {OAUTH_TABLE} SET TokenType=@TYPE, AccessToken=@ACCESS_TOKEN, RefreshToken=@REFRESH_TOKEN, ExpiryDate=@EXPIRY_DATE WHERE UserId=@USER_ID",
                new
                {
                    USER_ID = userId,
                    TYPE = token.TokenType,
                    ACCESS_TOKEN = token.AccessToken,
                    REFRESH_TOKEN = token.RefreshToken,
                    EXPIRY_DATE = token.ExpiresIn,
                }, cToken);
    }

    public Task DeleteUserOAuthDataAsync(string userId, CancellationToken cToken)
    {
        return NonQueryAsync($"DELETE FROM {OAUTH_TABLE} WHERE UserId=@USER_ID",
            new
            {
                USER_ID = userId,
            }, cToken);
    }

    public async Task<IEnumerable<OAuthInfo>> GetOAuthDataForLoginAsync(string email, CancellationToken cToken)
    {
        // ToArray forces decryption inside this call, so a DecryptCredentialsException is raised
        // here rather than later, when the caller enumerates.
        return (await QueryAsync<OAuthInfo>($"SELECT * FROM {OAUTH_TABLE} WHERE Email = @EMAIL", new
            {
                EMAIL = email,
            }, cToken))
            .Select(UnsecureForMemory)
            .ToArray();
    }

    public async Task<IEnumerable<OAuthInfo>> GetAllOAuthDataAsync(CancellationToken cToken)
    {
        return (await QueryAsync<OAuthInfo>($"SELECT * FROM {OAUTH_TABLE}", cToken: cToken))
            .Select(UnsecureForMemory)
            .ToArray();
   }

    /// <inheritdoc />
    public Task<long> CountAsync(CancellationToken cToken)
    {
        return QuerySingleAsync<long>($"SELECT COUNT(*) FROM {OAUTH_TABLE}", cToken: cToken);
    }

    public Task<bool> UserExistsAsync(string userId, CancellationToken cToken)
    {
        return QueryExistsAsync($"SELECT COUNT(*) FROM {OAUTH_TABLE} WHERE UserId = @UserId",
            new
            {
                UserId = userId
            }, cToken);
    }

    private OAuthInfo SecureForStorage(OAuthInfo oAuthInfo)
    {
        var copy = oAuthInfo.Copy();

        // Null or empty tokens are stored as given, with no protection.
        if (!string.IsNullOrEmpty(oAuthInfo.AccessToken))
        {
            copy.AccessToken = _dataProtectionUtils.Protect(oAuthInfo.AccessToken, DataProtectionScope.CurrentUser);
        }

        if (!string.IsNullOrEmpty(oAuthInfo.RefreshToken))
        {
            copy.RefreshToken = _dataProtectionUtils.Protect(oAuthInfo.RefreshToken, DataProtectionScope.CurrentUser);
        }

        return copy;
    }

    private OAuthInfo UnsecureForMemory(OAuthInfo oAuthInfo)
    {
        // Covers the null from QueryFirstOrDefaultAsync when no row matched.
        if (oAuthInfo == null)
        {
            return null;
        }

        try
        {
            if (!string.IsNullOrEmpty(oAuthInfo.AccessToken))
            {
                // Decrypts the mapped object in place; it is fresh from Dapper, so no caller
                // shares it.
                oAuthInfo.AccessToken = _dataProtectionUtils.Unprotect(oAuthInfo.AccessToken, DataProtectionScope.CurrentUser);
            }

            if (!string.IsNullOrEmpty(oAuthInfo.RefreshToken))
            {
                oAuthInfo.RefreshToken = _dataProtectionUtils.Unprotect(oAuthInfo.RefreshToken, DataProtectionScope.CurrentUser);
            }
        }
        catch (CryptographicException e)
        {
            // Wraps the failure with the user id so the caller knows whose stored credentials
            // could not be decrypted.
            throw new DecryptCredentialsException(oAuthInfo.UserId, e);
        }

        return oAuthInfo;
    }

    public Task DeleteAllAsync(CancellationToken cToken)
    {
        return NonQueryAsync($"DELETE FROM {OAUTH_TABLE}", cToken: cToken);
    }

    public Task DeleteForUserAsync(string userId, CancellationToken cToken)
    {
        return NonQueryAsync($"DELETE FROM {OAUTH_TABLE} WHERE UserId=@UserId", new {UserId = userId}, cToken);
    }

    public Task DeleteForUsersAsync(string[] userIds, CancellationToken cToken)
    {
        // Dapper expands the array into one parameter per user id.
        return NonQueryAsync($"DELETE FROM {OAUTH_TABLE} WHERE UserId IN @UserIds", new {UserIds = userIds}, cToken);
    }
}
