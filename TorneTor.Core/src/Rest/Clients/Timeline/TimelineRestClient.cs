/*
 * Builds one user's timeline page request and runs it under that user's id. The row cap is always
 * sent. The start id and the type filter are sent only when they are given, so null for either
 * means from the start or all types.
 */
using TorneTor.Rest.Clients.OAuth;
using RestSharp;

namespace TorneTor.Rest.Clients.Timeline;

public class TimelineRestClient(IRestClientConfiguration configuration, IOAuthInfoProvider oAuthInfoProvider, IRestClientErrorHandler errorHandler)
    : RestClientBase(configuration, oAuthInfoProvider, errorHandler), ITimelineRestClient
{
    public int MaxRows => 100;

    public Task<TimelineSearchResults> ScrollAsync(string userId, string lastTimelineId, List<string> types, CancellationToken cToken, int maxRows)
    {
        RestRequest request = new RestRequest("timeline").AddQueryParameter("rows", maxRows);
        if (lastTimelineId != null)
        {
            request.AddQueryParameter("last-id", lastTimelineId);
        }

        if (types != null)
        {
            // All types go in one comma-joined value, e.g. types a and b become types=a,b.
            request.AddQueryParameter("types", string.Join(",", types));
        }

        return ExecuteAsync<TimelineSearchResults>(userId, request, cToken);
    }
}
