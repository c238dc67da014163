/*
 * Keeps timeline events in the Events table with their Details stored as JSON text. Entries are
 * inserted with status NEW and move between statuses through the update methods. FAILED and
 * STARTED entries can be reset to NEW, and FINISHED and SKIPPED ones are deleted by
 * CleanUpEventsAsync. Document and collection lookups match a fragment of the serialized Details
 * with LIKE. Date bounds are converted to UTC strings in "yyyy-MM-dd HH:mm:ss" form, so
 * comparisons are text comparisons that sort chronologically for that fixed-width format.
 */
using TorneTor.Common.Utils;
using TorneTor.Persistence.Db;
using TorneTor.Persistence.User;
using TorneTor.Rest.Clients.Timeline;
using Dapper;
using System.Text.Json;

namespace TorneTor.Persistence.Timeline;

[DependsOnPersistence<UserPersistenceDb>]
public class TimelinePersistenceDb : SQLitePersistence, ITimelinePersistence
{
    private const string TIMELINE_EVENTS_TABLE = "Events";

    /// <summary>
    /// Dapper type handlers are global, so registering here in the static constructor affects every
    /// Dictionary&lt;string, object&gt; parameter and column once this type is first used.
    /// </summary>
    static TimelinePersistenceDb()
    {
        SqlMapper.AddTypeHandler(new StringObjectDictionaryTypeHandler());
    }

    /// <summary>
    /// System.Text.Json deserializes object values as JsonElement, so the dictionaries returned by
    /// Parse hold JsonElement values rather than strings or numbers.
    /// </summary>
    internal class StringObjectDictionaryTypeHandler : SqlMapper.TypeHandler<Dictionary<string, object>>
    {
        public override void SetValue(System.Data.IDbDataParameter parameter, Dictionary<string, object> value)
        {
            parameter.Value = JsonSerializer.Serialize(value);
        }

        public override Dictionary<string, object> Parse(object value)
        {
            return JsonSerializer.Deserialize<Dictionary<string, object>>(value.ToString() ?? "")!;
        }
    }



    [Ninject.Inject]
    public TimelinePersistenceDb(DbConnectionProvider connectionProvider)
        : base(connectionProvider)
    {
    }



    public override async Task EnsureTableExistsAsync(CancellationToken cToken)
    {
        // The foreign key cascades deletes from OAuth rows only when the connection has SQLite
        // foreign key enforcement turned on.
        await NonQueryAsync("CREATE TABLE IF NOT EXISTS Events (Id VARCHAR(36) PRIMARY KEY, UserId VARCHAR(36), Type VARCHAR(255), Status INTEGER, CreationDate TIMESTAMP, Details TEXT, Creator VARCHAR(36),FOREIGN KEY (UserId) REFERENCES OAuth(UserId) ON DELETE CASCADE)", cToken);

        // These three indexes cover the columns used in the WHERE and ORDER BY clauses below.
        await NonQueryAsync("CREATE INDEX IF NOT EXISTS CreationDateIndex ON Events (CreationDate)", cToken);
        await NonQueryAsync("CREATE INDEX IF NOT EXISTS UserIdIndex ON Events (UserId)", cToken);
        await NonQueryAsync("CREATE INDEX IF NOT EXISTS StatusIndex ON Events (Status)", cToken);
    }

    public Task DeleteTimelineEntryAsync(string id, CancellationToken cToken)
    {
        return NonQueryAsync("DELETE FROM Events WHERE Id = @ID",
            new { ID = id },
            cToken);
    }

    public Task<DateTime?> GetLastEventTimeForUserAsync(string userId, CancellationToken cToken)
    {
        // Returns null when the user has no events.
        return QueryFirstOrDefaultAsync<DateTime?>("SELECT CreationDate FROM Events WHERE UserId = @UserId ORDER BY CreationDate DESC LIMIT 1",
            new { UserId = userId },
            cToken);
    }

    public Task<IEnumerable<TimelineEntry>> GetEventsWithStatusAsync(TimelineEntryStatus status, CancellationToken cToken)
    {
        return QueryAsync<TimelineEntry>("SELECT * FROM Events WHERE Status = @Status ORDER BY CreationDate ASC",
            new { Status = status },
            cToken);
    }

    public Task<IEnumerable<TimelineEntry>> GetEventsNotWithStatusAsync(TimelineEntryStatus status, CancellationToken cToken)
    {
        return QueryAsync<TimelineEntry>("SELECT * FROM Events WHERE Status != @Status ORDER BY CreationDate ASC", new { Status = status }, cToken);
    }

    public Task<IEnumerable<TimelineEntry>> GetEventsWithDocumentIdAsync(string documentId, CancellationToken cToken)
    {
        var sql = $"SELECT * FROM {TIMELINE_EVENTS_TABLE} WHERE Details LIKE @DocumentId ORDER BY CreationDate ASC";
        // For documentId "abc" the pattern is %"document-id":"abc"%, which matches compact JSON
        // with no space after the colon, the form JsonSerializer writes by default.
        return QueryAsync<TimelineEntry>(sql, new { DocumentId = "%\"document-id\":\"" + documentId + "\"%" }, cToken);
    }

    public Task<IEnumerable<TimelineEntry>> GetEventsWithDocumentIdAndTypeAsync(string documentId, string eventType, CancellationToken cToken)
    {
        var sql = $"SELECT * FROM {TIMELINE_EVENTS_TABLE} WHERE Details LIKE @DocumentId AND Type = @Type ORDER BY CreationDate ASC";
        return QueryAsync<TimelineEntry>(sql, new { DocumentId = "%\"document-id\":\"" + documentId + "\"%", Type = eventType }, cToken);
    }

    public async Task StoreTimelineEntriesAsync(List<TimelineEntry> entries, string userId, CancellationToken cToken)
    {
        foreach (TimelineEntry entry in entries)
        {
            // INSERT OR IGNORE skips entries whose Id already exists, keeping that row and its
            // status. Every new row starts as NEW whatever the entry carries. Each insert is
            // awaited in turn as its own statement.
            await NonQueryAsync("INSERT OR IGNORE INTO Events (Id, UserId, Creator, Type, Status, CreationDate, Details) VALUES (@Id, @UserId, @Creator, @Type, @Status, @CreationDate, @Details)",
            new
            {
                entry.Id,
                UserId = userId,
                entry.Creator,
                entry.Type,
                Status = TimelineEntryStatus.NEW,
                CreationDate = entry.CreationDate.EnsureUTC(),
                Details = JsonSerializer.Serialize(entry.Details)
            },
            cToken);
        }
    }

    public async Task<bool> UpdateEventStatusAsync(string id, TimelineEntryStatus status, CancellationToken cToken)
    {
        // The Status <> @Status condition makes an update to the status a row already has affect
        // zero rows, so true means the status actually changed.
        var updatedRows =
            await NonQueryAsync("UPDATE Events SET Status=@Status WHERE Id=@Id AND Status <> @Status",
                new { Id = id, Status = status },
                cToken);

        return updatedRows > 0;
    }

    public Task UpdateEventStatusesForDocumentIdBetweenAsync(string documentId, DateTime start, DateTime end, TimelineEntryStatus status, CancellationToken cToken)
    {
        // Both bounds are exclusive, so events created exactly at start or end keep their status.
        return NonQueryAsync("UPDATE Events SET Status=@Status WHERE Details LIKE @DocumentId AND CreationDate > @StartDate AND CreationDate < @EndDate",
            new
            {
                DocumentId = "%\"document-id\":\"" + documentId + "\"%",
                StartDate = ToSqlDateString(start),
                EndDate = ToSqlDateString(end),
                Status = status
            },
            cToken);
    }

    public Task ResetTimelineEntryStatesAsync(CancellationToken cToken)
    {
        // Puts failed and started events back into NEW.
        return NonQueryAsync("UPDATE Events SET Status=@New WHERE Status=@Failed OR Status=@Started",
            new { New = TimelineEntryStatus.NEW, Failed = TimelineEntryStatus.FAILED, Started = TimelineEntryStatus.STARTED },
            cToken);
    }


    public Task CleanUpEventsAsync(CancellationToken cToken)
    {
        return NonQueryAsync("DELETE FROM Events WHERE (Status=@Finished OR Status=@Skipped)",
            new { Finished = TimelineEntryStatus.FINISHED, Skipped = TimelineEntryStatus.SKIPPED },
            cToken);
    }

    public Task<TimelineEntry?> FindNextDocumentEventWithTypeAsync(string documentId, DateTime startDate, string[] types, CancellationToken cToken)
    {
        // The start date is inclusive here, and the earliest matching event wins.
        return QueryFirstOrDefaultAsync<TimelineEntry?>("SELECT * FROM Events WHERE Type IN @Types AND CreationDate >= @Date AND Details LIKE @DocumentId ORDER BY CreationDate ASC LIMIT 1",
            new { DocumentId = "%\"document-id\":\"" + documentId + "\"%", Date = ToSqlDateString(startDate), Types = types },
            cToken);
    }

    public Task<TimelineEntry?> FindNextCollectionEventWithTypeAsync(string collectionId, DateTime startDate, string[] types, CancellationToken cToken)
    {
        // Same as the document lookup, but matches the "collection" key in Details.
        return QueryFirstOrDefaultAsync<TimelineEntry?>("SELECT * FROM Events WHERE Type IN @Types AND CreationDate >= @Date AND Details LIKE @CollectionId ORDER BY CreationDate ASC LIMIT 1",
            new { CollectionId = "%\"collection\":\"" + collectionId + "\"%", Date = ToSqlDateString(startDate), Types = types },
            cToken);
    }





    public Task<long> CountAsync(CancellationToken cToken)
    {
        return QuerySingleAsync<long>("SELECT COUNT(*) FROM Events", null, cToken);
    }

    public Task<long> CountPendingAsync(CancellationToken cToken)
    {
        // Pending means NEW or FAILED; STARTED events are not counted.
        return QuerySingleAsync<long>("SELECT COUNT(*) FROM Events WHERE Status = @NewStatus OR Status = @FailedStatus",
            new { NewStatus = TimelineEntryStatus.NEW, FailedStatus = TimelineEntryStatus.FAILED },
            cToken);
    }



    public Task<bool> HasEventsForUser(string userId, CancellationToken cToken)
    {
        // Any non-zero count converts to true.
        return QueryExistsAsync("SELECT COUNT(*) FROM Events WHERE UserId=@Id",
            new { Id = userId },
            cToken);
    }

    public Task<bool> HasEventsOfType(string timelineEventType, CancellationToken cToken)
    {
        // COUNT(*) already yields one row, so LIMIT 1 does not change the result.
        return QueryExistsAsync("SELECT COUNT(*) FROM Events WHERE Type=@TimelineEventType LIMIT 1",
            new { TimelineEventType = timelineEventType },
            cToken);
    }



    public Task DeleteAllAsync(CancellationToken cToken)
    {
        return NonQueryAsync("DELETE FROM Events", cToken);
    }

    public Task DeleteForUserAsync(string userId, CancellationToken cToken)
    {
        return NonQueryAsync("DELETE FROM Events WHERE UserId=@UserId",
            new { UserId = userId },
            cToken);
    }

    public Task DeleteForUsersAsync(string[] userIds, CancellationToken cToken)
    {
        return NonQueryAsync("DELETE FROM Events WHERE UserId IN @UserIds",
            new { UserIds = userIds },
            cToken);
    }

    public Task<int> DeleteAllWithoutUserAsync(CancellationToken cToken)
    {
        // Events with a NULL UserId are kept, since NULL NOT IN (...) is not true; returns the
        // number of rows deleted.
        return NonQueryAsync("DELETE FROM Events WHERE UserId NOT IN (SELECT Id FROM User)", cToken);
    }





    /// <summary>
    /// Converts to UTC and drops fractional seconds, so 10:15:30.750 is written as 10:15:30.
    /// </summary>
    private static string ToSqlDateString(DateTime date)
    {
        return date.EnsureUTC().ToString("yyyy-MM-dd HH:mm:ss");
    }
}
