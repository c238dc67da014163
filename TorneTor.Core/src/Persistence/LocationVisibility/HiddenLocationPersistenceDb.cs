/*
 * Keeps a SQLite table of hidden locations, one row per backend id, holding the owning user, a
 * location type, a name and a Path whose slash-separated segments are ids. Those segments are
 * matched against parent ids, which is how the descendant queries and deletes find rows beneath a
 * location. Rows declare a foreign key to the OAuth table's UserId with ON DELETE CASCADE, and the
 * IUserSQLitePersistence members delete rows per user. EnsureTableExistsAsync has to have created
 * the table before any other query here can run.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.OAuth;
using TorneTor.Persistence.User;
using Dapper;
using Ninject;

namespace TorneTor.Persistence.LocationVisibility;

public class HiddenLocationPersistenceDb : SQLitePersistence, IHiddenLocationPersistence, IUserSQLitePersistence
{
    /// <summary>
    /// Used unquoted in every statement, so it must stay a plain SQL identifier.
    /// </summary>
    private const string TABLE = "HiddenLocations";

    [Inject]
    public HiddenLocationPersistenceDb(DbConnectionProvider connectionProvider)
        : base(connectionProvider)
    {
    }

    public override async Task EnsureTableExistsAsync(CancellationToken cToken)
    {
        // BackendId is the primary key, so a location is stored at most once; AddHiddenAsync
        // relies on this through INSERT OR IGNORE.
        await NonQueryAsync($"CREATE TABLE IF NOT EXISTS {TABLE} (\r\n" +
                            "BackendId VARCHAR(36) NOT NULL,\r\n" +
                            "UserId VARCHAR(36) NOT NULL,\r\n" +
                            "LocationType INTEGER NOT NULL,\r\n" +
                            "Name TEXT,\r\n" +
                            "Path TEXT,\r\n" +
                            "PRIMARY KEY (BackendId),\r\n" +
                            $"FOREIGN KEY (UserId) REFERENCES {OAuthPersistenceDb.OAUTH_TABLE}(UserId) ON DELETE CASCADE\r\n" +
                            ");",
            cToken);
        // Lets the per-user deletes find rows by UserId without scanning the whole table.
        await NonQueryAsync($"CREATE INDEX IF NOT EXISTS LocationVisibilityUserIndex\r\n" +
                            $"ON {TABLE} (UserId);",
            cToken);
    }

    public Task<bool> IsLocationHiddenAsync(string locationBackendId, CancellationToken cToken)
    {
        // The EXISTS subquery yields 1 when a row with this id is stored and 0 otherwise.
        return QueryExistsAsync($"SELECT EXISTS (\r\nSELECT 1 FROM {TABLE}\r\nWHERE BackendId = @LocationBackendId\r\n)",
            new
            {
                LocationBackendId = locationBackendId
            },
            cToken);
    }

    public Task<IEnumerable<string>> GetHiddenLocationIdsAmongAsync(IEnumerable<string> locationBackendIds, CancellationToken cToken)
    {
        // Dapper expands the IN parameter into one parameter per id, and only the ids that are
        // stored come back, so the result is the hidden subset of the input.
        return QueryAsync<string>($"SELECT BackendId FROM {TABLE}\r\nWHERE BackendId IN @LocationBackendIds",
            new
            {
                LocationBackendIds = locationBackendIds
            },
            cToken);
    }

    public Task<IEnumerable<HiddenLocationEntry>> GetAllAsync(CancellationToken cToken)
    {
        // Columns are listed by name so they map onto HiddenLocationEntry properties; IsHidden has
        // no column and keeps its default.
        return QueryAsync<HiddenLocationEntry>($"SELECT BackendId, UserId, LocationType, Name, Path FROM {TABLE}", cToken: cToken);
    }

    public Task RemoveHiddenAsync(IEnumerable<string> locationBackendIds, CancellationToken cToken)
    {
        return NonQueryAsync($"DELETE FROM {TABLE}\r\nWHERE BackendId IN @LocationBackendIds",
            new
            {
                LocationBackendIds = locationBackendIds
            },
            cToken);
    }

    public async Task<IReadOnlyList<HiddenLocationEntry>> GetDescendantsAsync(IEnumerable<string> parentBackendIds, CancellationToken cToken)
    {
        var results = new List<HiddenLocationEntry>();

        // Runs one query per parent and appends the results, so a row under two of the given
        // parents is returned twice; parents "a" and "b" both match a row with Path "a/b".
        foreach (var parentId in parentBackendIds)
        {
            // Path "root/p1" becomes "/root/p1/", which matches parent "p1" through '%/p1/%'. A
            // null Path makes the concatenation null, so such rows never match here.
            var descendants = await QueryAsync<HiddenLocationEntry>(
                $"SELECT BackendId, UserId, LocationType, Name, Path FROM {TABLE}\r\n" +
                "WHERE ('/' || Path || '/') LIKE '%/' || @ParentBackendId || '/%'",
                new { ParentBackendId = parentId },
                cToken);
            results.AddRange(descendants);
        }

        return results;
    }

    public Task<IEnumerable<HiddenLocationEntry>> GetDescendantsAndSelfAsync(string parentBackendId, CancellationToken cToken)
    {
        // The OR clause also returns the parent's own row, even when its Path is null.
        return QueryAsync<HiddenLocationEntry>(
            $"SELECT BackendId, UserId, LocationType, Name, Path FROM {TABLE}\r\n" +
            "WHERE ('/' || Path || '/') LIKE '%/' || @ParentBackendId || '/%' " +
            "\r\nOR BackendId = @ParentBackendId",
            new
            {
                ParentBackendId = parentBackendId,
            },
            cToken);
    }

    public Task RemoveDescendantsAsync(IEnumerable<string> parentBackendIds, CancellationToken cToken)
    {
        // Wrapping Path with leading and trailing '/' ensures substring matches don't bleed across
        // segment boundaries, e.g. removing "12345" must not delete a sibling row with path "abc/1234".
        var parameters = parentBackendIds.Select(id => new { ParentBackendId = id });

        // Each element of the sequence supplies @ParentBackendId for one run of the DELETE.
        return NonQueryAsync(
            $"DELETE FROM {TABLE}\r\n" +
            "WHERE ('/' || Path || '/') LIKE '%/' || @ParentBackendId || '/%'",
            parameters,
            cToken);
    }
    
    /// <summary>
    /// The BackendId clause removes the location itself even when its own Path does not contain its
    /// id.
    /// </summary>
    public Task RemoveWithDescendantsAsync(string parentBackendId, CancellationToken cToken)
    {
        // Remove the location itself and all its descendants by matching the id as a path segment.
        return NonQueryAsync(
            $"DELETE FROM {TABLE}\r\n" +
            "WHERE ('/' || Path || '/') LIKE '%/' || @ParentBackendId || '/%' " +
            "\r\nOR BackendId = @ParentBackendId",
            new
            {
                ParentBackendId = parentBackendId,
            },
            cToken);
    }

    public Task AddHiddenAsync(IEnumerable<HiddenLocationEntry> locations, CancellationToken cToken)
    {
        // VALUES is positional, so parameter order must follow the column order BackendId, UserId,
        // LocationType, Name, Path. OR IGNORE skips an entry whose BackendId is already stored and
        // leaves that row's old fields in place.
        return NonQueryAsync($"INSERT OR IGNORE INTO {TABLE} VALUES (@BackendId, @UserId, @LocationType, @Name, @Path)", locations, cToken);
    }

    public Task UpdatePathAsync(string backendId, string path, CancellationToken cToken)
    {
        // Only this row's Path changes; descendants whose Path contains this id are not rewritten
        // here.
        return NonQueryAsync($"UPDATE {TABLE}\r\nSET Path = @Path\r\nWHERE BackendId = @BackendId",
            new
            {
                BackendId = backendId,
                Path = path,
            },
            cToken);
    }

    public Task DeleteAllAsync(CancellationToken cToken)
    {
        return NonQueryAsync($"DELETE FROM {TABLE}", cToken: cToken);
    }

    public Task<long> CountAsync(CancellationToken cToken)
    {
        return QuerySingleAsync<long>($"SELECT COUNT(*) FROM {TABLE}", cToken: cToken);
    }

    /// <inheritdoc />
    public Task DeleteForUserAsync(string userId, CancellationToken cToken)
    {
        // Served by the UserId index created in EnsureTableExistsAsync.
        return NonQueryAsync($"DELETE FROM {TABLE} WHERE UserId = @UserId", new {UserId = userId}, cToken);
    }

    /// <inheritdoc />
    public Task DeleteForUsersAsync(string[] userIds, CancellationToken cToken)
    {
        // Dapper expands the array into one parameter per user id.
        return NonQueryAsync($"DELETE FROM {TABLE} WHERE UserId IN @UserIds", new { UserIds = userIds }, cToken);
    }
}

/// <summary>
/// The positional parameters only seed settable properties. IsHidden has no table column and no
/// constructor parameter, so it is false on every row read, and AddHiddenAsync never stores it.
/// </summary>
public record struct HiddenLocationEntry(string UserId, string BackendId, RegistryType LocationType, string Name, string Path)
{
    public string UserId { get; set; } = UserId;

    public string BackendId { get; set; } = BackendId;

    public RegistryType LocationType { get; set; } = LocationType;

    public string Name { get; set; } = Name;

    public string Path { get; set; } = Path;

    public bool IsHidden { get; set; } = false;
}
