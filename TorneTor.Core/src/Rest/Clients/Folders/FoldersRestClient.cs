/*
 * Turns a FolderFetchParams into one GET folders request and returns the folder list. It skips the
 * request when an empty id list could only yield nothing.
 */
using TorneTor.Rest.Clients.OAuth;
using RestSharp;

namespace TorneTor.Rest.Clients.Folders;

public class FoldersRestClient(IRestClientConfiguration configuration, IOAuthInfoProvider oAuthInfoProvider, IRestClientErrorHandler errorHandler)
    : RestClientBase(configuration, oAuthInfoProvider, errorHandler), IFoldersRestClient
{
    private const string FOLDERS = "folders";

    public async Task<IList<Folder>> GetFoldersAsync(FolderFetchParams fetchParams, CancellationToken cToken)
    {
        // The server reads an empty id list as no filter at all.
        if (fetchParams.Ids != null && !fetchParams.Ids.Any())
        {
            return new List<Folder>();
        }

        RestRequest request = new(FOLDERS);
        // Each filter becomes a query parameter only when set, and lists are comma-joined, so
        // ByIdWithNameAndId with ids a and b sends ids=a,b and fields=name,id.
        AddIfSet(request, "ids", fetchParams.Ids == null ? null : string.Join(",", fetchParams.Ids));
        AddIfSet(request, "collection", fetchParams.CollectionId);
        AddIfSet(request, "parent", fetchParams.ParentId);
        // Booleans are sent only as true; false leaves the parameter out rather than sending
        // false.
        AddIfSet(request, "shared", fetchParams.Shared ? "true" : null);
        AddIfSet(request, "topmost-shared", fetchParams.TopmostShared ? "true" : null);
        AddIfSet(request, "group", fetchParams.GroupId);
        AddIfSet(request, "document", fetchParams.DocumentId);
        AddIfSet(request, "query", fetchParams.Query);
        AddIfSet(request, "limit", fetchParams.Limit?.ToString());
        AddIfSet(request, "fields", fetchParams.Fields == null ? null : string.Join(",", fetchParams.Fields));

        // The UserId in the parameters is the user the call acts for.
        return await ExecuteAsync<List<Folder>>(fetchParams.UserId, request, cToken);
    }

    private static void AddIfSet(RestRequest request, string name, string value)
    {
        if (value != null)
        {
            request.AddQueryParameter(name, value);
        }
    }
}
