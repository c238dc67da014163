using System.Text.Json;

namespace TorneTor.Rest.Clients.Timeline;

/// <summary>
/// One change on the server as told to one user; also the row of the Events table.
/// </summary>
public class TimelineEntry
{
    private const string UNKNOWN = "unknown";

    /// <summary>
    /// Ascending per server, so the last one read is where the next read starts.
    /// </summary>
    public string Id { get; set; }

    /// <summary>
    /// The user the entry is for.
    /// </summary>
    public string UserId { get; set; }

    /// <summary>
    /// The event name, e.g. "document-renamed" (TimelineEvents).
    /// </summary>
    public string Type { get; set; }

    /// <summary>
    /// The user who made the change.
    /// </summary>
    public string Creator { get; set; }

    public DateTime CreationDate { get; set; }

    /// <summary>
    /// The event's details by kebab-case key; the values are JsonElements.
    /// </summary>
    public Dictionary<string, object> Details { get; set; }

    /// <summary>
    /// The detail as text (numbers and booleans as written); throws KeyNotFoundException when the
    /// entry has no such detail.
    /// </summary>
    public string GetStringDetail(string key)
    {
        return ToText(Details[key]);
    }

    public string GetStringDetailOrNull(string key)
    {
        return Details != null && Details.TryGetValue(key, out object value) ? ToText(value) : null;
    }

    public string GetStringDetailOrUnknown(string key)
    {
        return GetStringDetailOrNull(key) ?? UNKNOWN;
    }

    private static string ToText(object value)
    {
        return value switch
        {
            JsonElement { ValueKind: JsonValueKind.String } element => element.GetString(),
            JsonElement { ValueKind: JsonValueKind.Null } => null,
            JsonElement element => element.GetRawText(),
            _ => value?.ToString()
        };
    }
}

public class TimelineSearchResults
{
    /// <summary>
    /// Oldest first.
    /// </summary>
    public List<TimelineEntry> Entries { get; set; }
}
