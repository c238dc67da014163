/*
 * Checks the engine's SQLite setup end to end. Each test builds a TestKernel, lets
 * IPersistenceResource.InitializeDbPersistenceAsync create or update the file at
 * engine.DatabasePath, and then inspects that file through its own Dapper connection. Tests that
 * need a second initialization on the same file call engine.Restart first. Question dialogs are
 * answered by replacing the static Notifications.ShowQuestionWindow delegate, which also counts
 * how often the engine asks.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using TorneTor.Model.Registry;
using TorneTor.Notification;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.Registry;
using TorneTor.Persistence.Tenant;
using TorneTor.Resource.Persistence;
using TorneTor.Tests.Support;
using TorneTor.Utils;
using TorneTor.Utils.Dialog;

namespace TorneTor.Tests.Persistence;

/// <summary>
/// Sharing the engine collection keeps these tests from running in parallel with other engine
/// tests, which also start engines and rely on the same static dialog hook.
/// </summary>
[Collection(EngineCollection.Name)]
public class DatabaseTests
{
    /// <summary>
    /// These are sorted as ORDER BY name returns them, so a new table must go into its sorted place
    /// for the equality checks to hold.
    /// </summary>
    private static readonly string[] AllTables =
    [
        "Events", "FileSystemEvents", "FileTransfer", "Groups", "HiddenLocations", "OAuth", "Registry", "Settings",
        "Tenant", "User", "UserGroup", "UserTenantSettings"
    ];

    /// <summary>
    /// This Status bit is one the update must remove: a row written with it plus Synced comes back
    /// as just Synced, with the OWNER right, share type 1 and target u1.
    /// </summary>
    private const int OWNED_BEFORE_V18 = 1 << 4;
    /// <summary>
    /// This Status bit is also one the update must clear: a row written with it comes back as just
    /// Synced, with the VIEWER right and no target.
    /// </summary>
    private const int HYDRATING_BEFORE_V20 = 1 << 21;

    [Fact]
    public async Task ANewDatabaseGetsEveryTableAtTheCurrentVersion()
    {
        using var engine = new TestKernel();

        await engine.Get<IPersistenceResource>().InitializeDbPersistenceAsync(engine.DatabasePath, CancellationToken.None);

        using var connection = Open(engine.DatabasePath);
        // 21 is the version a current database carries; every 21L here must follow when it
        // changes.
        Assert.Equal(21L, UserVersion(connection));
        Assert.Equal(AllTables, Names(connection, "table"));
        // The index is checked by name because the version 17 test drops it and expects the
        // updates to create it again.
        Assert.Contains("RegistryUserIdIndex", Names(connection, "index"));
    }

    [Fact]
    public async Task AVersion17DatabaseIsUpdatedAndKeepsItsEntries()
    {
        using var engine = new TestKernel();
        await engine.Get<IPersistenceResource>().InitializeDbPersistenceAsync(engine.DatabasePath, CancellationToken.None);
        // The freshly created file is rolled back to the version 17 shape so the V18 to V21
        // updates run on the next initialization.
        MakeVersion17(engine.DatabasePath);
        using (var connection = Open(engine.DatabasePath))
        {
            // u1 is stored as an OAuth and a User row before its registry rows; the expected OWNER
            // rows name u1 as their RightTargetId.
            connection.Execute("INSERT INTO OAuth (UserId, AccessToken) VALUES ('u1', 'token')");
            connection.Execute("INSERT INTO User (Id) VALUES ('u1')");
            // FilePath reuses the Id, so each row gets a distinct path.
            string insert = "INSERT INTO Registry (Id, UserId, FileType, Status, FilePath) VALUES (@Id, 'u1', @FileType, @Status, @Id)";
            connection.Execute(insert, new { Id = "owned-document", FileType = 1, Status = OWNED_BEFORE_V18 | (int)RegistryStatus.Synced });
            connection.Execute(insert, new { Id = "folder", FileType = 2, Status = (int)RegistryStatus.Synced });
            // A row with FileType 3 and no status bits, which the update still gives OWNER, share
            // type 1 and target u1.
            connection.Execute(insert, new { Id = "shortcut", FileType = 3, Status = 0 });
            connection.Execute(insert, new { Id = "hydrating-document", FileType = 1, Status = HYDRATING_BEFORE_V20 | (int)RegistryStatus.Synced });
        }

        // Restart lets the next initialization open the altered file and run the updates on it.
        engine.Restart();
        await engine.Get<IPersistenceResource>().InitializeDbPersistenceAsync(engine.DatabasePath, CancellationToken.None);

        using (var connection = Open(engine.DatabasePath))
        {
            Assert.Equal(21L, UserVersion(connection));
            Assert.Equal(AllTables, Names(connection, "table"));
            Assert.Contains("RegistryUserIdIndex", Names(connection, "index"));
            var rows = connection.Query<(string Id, long Status, long Right, long RightShareType, string RightTargetId)>(
                "SELECT Id, Status, Right, RightShareType, RightTargetId FROM Registry").ToDictionary(o => o.Id);
            // All four rows survive the update.
            Assert.Equal(4, rows.Count);

            Assert.Equal(((long)RegistryStatus.Synced, (long)RegistryRight.OWNER, 1L, "u1"), Rights(rows["owned-document"]));
            // A row without the removed ownership bit gets VIEWER with share type 0 and no target.
            Assert.Equal(((long)RegistryStatus.Synced, (long)RegistryRight.VIEWER, 0L, null), Rights(rows["folder"]));
            Assert.Equal((0L, (long)RegistryRight.OWNER, 1L, "u1"), Rights(rows["shortcut"]));
            Assert.Equal(((long)RegistryStatus.Synced, (long)RegistryRight.VIEWER, 0L, null), Rights(rows["hydrating-document"]));
        }
    }

    /// <summary>
    /// 16 is older and 22 newer than this engine accepts; the program ends in both cases, and the
    /// answer decides only whether the file is deleted.
    /// </summary>
    [Theory]
    [InlineData(16, true)]
    [InlineData(22, false)]
    public async Task AnUnsupportedVersionEndsTheProgramAndDeletesTheDatabaseOnlyIfTheUserAgrees(long version, bool userAgrees)
    {
        using var engine = new TestKernel();
        await engine.Get<IPersistenceResource>().InitializeDbPersistenceAsync(engine.DatabasePath, CancellationToken.None);
        using (var connection = Open(engine.DatabasePath))
        {
            // Only the version is changed; the schema stays current.
            connection.Execute($"PRAGMA user_version = {version}");
        }
        int questions = 0;
        // Each call counts the question and answers Ok or Cancel as the case asks.
        Notifications.ShowQuestionWindow = (title, message, description, allowStateChange, stateChangeLabel, requiresPositiveState, ok, cancel) =>
        {
            questions++;
            return userAgrees ? QuestionDialogResult.Ok : QuestionDialogResult.Cancel;
        };

        engine.Restart();
        // The engine ends through ProcessExitException, so the test host keeps running, and its
        // ExitCode carries ERROR_INVALID_DATABASE_FORMAT.
        var exit = await Assert.ThrowsAsync<ProcessExitException>(
            () => engine.Get<IPersistenceResource>().InitializeDbPersistenceAsync(engine.DatabasePath, CancellationToken.None));

        Assert.Equal(ExitCode.ERROR_INVALID_DATABASE_FORMAT.GetCode(), exit.ExitCode);
        // Exactly one question is asked per start.
        Assert.Equal(1, questions);
        // The file is gone only when the user agreed: 16 with Ok deletes it, 22 with Cancel keeps
        // it.
        Assert.Equal(!userAgrees, File.Exists(engine.DatabasePath));
    }

    [Fact]
    public async Task ACorruptFileIsMovedAsideAndANewDatabaseCreated()
    {
        using var engine = new TestKernel();
        // These 8192 bytes are not an SQLite file; they are kept in an array so the backup can be
        // compared byte for byte.
        byte[] garbage = Enumerable.Range(0, 8192).Select(o => (byte)(o * 7)).ToArray();
        await File.WriteAllBytesAsync(engine.DatabasePath, garbage);
        int questions = 0;
        Notifications.ShowQuestionWindow = (title, message, description, allowStateChange, stateChangeLabel, requiresPositiveState, ok, cancel) =>
        {
            questions++;
            return QuestionDialogResult.Ok;
        };

        // Initialization asks once, moves the file aside and creates a new database at the same
        // path.
        await engine.Get<IPersistenceResource>().InitializeDbPersistenceAsync(engine.DatabasePath, CancellationToken.None);

        Assert.Equal(1, questions);
        // The backup lies in DataDirectory, named after the database file, with something between
        // that name and CORRUPT_DB_EXTENSION; exactly one must exist.
        string backup = Assert.Single(Directory.GetFiles(engine.DataDirectory, Path.GetFileName(engine.DatabasePath) + ".*" + PersistenceResource.CORRUPT_DB_EXTENSION));
        // The file is moved, not rewritten, so its bytes stay unchanged.
        Assert.Equal(garbage, await File.ReadAllBytesAsync(backup));
        using var connection = Open(engine.DatabasePath);
        Assert.Equal(21L, UserVersion(connection));
        Assert.Equal(AllTables, Names(connection, "table"));
    }

    [Fact]
    public async Task ATransactionStoresAllOrNothing()
    {
        using var engine = new TestKernel();
        await engine.Get<IPersistenceResource>().InitializeDbPersistenceAsync(engine.DatabasePath, CancellationToken.None);
        var dbExecutor = engine.Get<IDbExecutor>();

        // The exception thrown after both writes leaves TransactionalAsync unchanged in type.
        await Assert.ThrowsAsync<InvalidOperationException>(() => dbExecutor.TransactionalAsync<ITenantPersistence>(async (tenants, token) =>
        {
            await tenants.StoreTenantAsync(new Tenant { Id = "t1", Name = "One" }, token);
            await tenants.StoreTenantAsync(new Tenant { Id = "t2", Name = "Two" }, token);
            throw new InvalidOperationException("failed after the writes");
        }, CancellationToken.None));
        // Neither tenant remains, so both writes were rolled back together.
        Assert.Empty(await dbExecutor.InvokeAsync<ITenantPersistence, IEnumerable<Tenant>>((tenants, token) => tenants.LoadAllAsync(token), CancellationToken.None));

        await dbExecutor.TransactionalAsync<ITenantPersistence>(async (tenants, token) =>
        {
            await tenants.StoreTenantAsync(new Tenant { Id = "t1", Name = "One" }, token);
            await tenants.StoreTenantAsync(new Tenant { Id = "t2", Name = "Two" }, token);
        }, CancellationToken.None);
        var stored = await dbExecutor.InvokeAsync<ITenantPersistence, IEnumerable<Tenant>>((tenants, token) => tenants.LoadAllAsync(token), CancellationToken.None);
        // Ids are sorted because the load order is not part of what is checked.
        Assert.Equal(["t1", "t2"], stored.Select(o => o.Id).OrderBy(o => o));
    }

    /// <summary>
    /// The shape before the V18-V21 updates: the Registry without the rights columns those
    /// updates add and the indexes they create; the other tables are unchanged by them.
    /// </summary>
    [Fact]
    public async Task MovingAFolderWhoseNameHasACombiningMarkKeepsItsChildrensPaths()
    {
        using var engine = new TestKernel();
        await engine.Get<IPersistenceResource>().InitializeDbPersistenceAsync(engine.DatabasePath, CancellationToken.None);
        // Registry paths are stored with the Windows separator.
        const string oldPath = "Tenant\\Cafe\u0301";
        using (var connection = Open(engine.DatabasePath))
        {
            connection.Execute("INSERT INTO OAuth (UserId, AccessToken) VALUES ('u1', 'token')");
            connection.Execute("INSERT INTO Registry (Id, UserId, FileType, Status, FilePath) VALUES ('child', 'u1', 1, 0, @Path)", new { Path = oldPath + @"\a.txt" });
        }

        // MoveChildrenAsync rewrites the paths below oldPath; the count it returns is not checked
        // here.
        await engine.Get<IDbExecutor>().InvokeAsync<IRegistryPersistence, int>((p, t) => p.MoveChildrenAsync(oldPath, @"Tenant\Moved", t), CancellationToken.None);

        using var check = Open(engine.DatabasePath);
        // The child keeps its file name under the new prefix.
        Assert.Equal(@"Tenant\Moved\a.txt", check.ExecuteScalar<string>("SELECT FilePath FROM Registry WHERE Id = 'child'"));
    }

    /// <summary>
    /// Removes what the V18 to V21 updates add. The indexes go before the columns, since SQLite
    /// refuses to drop a column that an index still uses.
    /// </summary>
    private static void MakeVersion17(string dbFile)
    {
        using var connection = Open(dbFile);
        foreach (string index in new[] { "EntryRight", "EntryRightAndPath", "EntryRightShareTypeAndTargetId", "RegistryUserIdIndex" })
        {
            connection.Execute($"DROP INDEX {index}");
        }
        foreach (string column in new[] { "Right", "RightShareType", "RightTargetId" })
        {
            connection.Execute($"ALTER TABLE Registry DROP COLUMN {column}");
        }
        // Setting the version last makes the next initialization see 17 and run every later
        // update.
        connection.Execute("PRAGMA user_version = 17");
    }

    /// <summary>
    /// Dropping the Id lets a row be compared with one expected tuple.
    /// </summary>
    private static (long, long, long, string) Rights((string Id, long Status, long Right, long RightShareType, string RightTargetId) row)
    {
        return (row.Status, row.Right, row.RightShareType, row.RightTargetId);
    }

    /// <summary>
    /// Pooling is off so disposing the connection closes the file, leaving the engine free to
    /// reopen, move or delete it.
    /// </summary>
    private static SqliteConnection Open(string dbFile)
    {
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dbFile, Pooling = false }.ToString());
        connection.Open();
        return connection;
    }

    private static long UserVersion(SqliteConnection connection)
    {
        return connection.ExecuteScalar<long>("PRAGMA user_version");
    }

    private static string[] Names(SqliteConnection connection, string type)
    {
        // Names starting with sqlite_ are SQLite's own tables and are left out; the name order
        // matches AllTables.
        return connection.Query<string>("SELECT name FROM sqlite_master WHERE type = @type AND name NOT LIKE 'sqlite_%' ORDER BY name", new { type }).ToArray();
    }
}
