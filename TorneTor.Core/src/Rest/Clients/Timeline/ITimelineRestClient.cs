namespace TorneTor.Rest.Clients.Timeline;

public interface ITimelineRestClient
{
    /// <summary>
    /// The largest page ScrollAsync is asked for; a page this full means more may follow.
    /// </summary>
    int MaxRows { get; }

    /// <summary>
    /// The user's timeline entries of the given types after lastTimelineId (from the start when
    /// null), oldest first, at most maxRows.
    /// </summary>
    Task<TimelineSearchResults> ScrollAsync(string userId, string lastTimelineId, List<string> types, CancellationToken cToken, int maxRows);
}
