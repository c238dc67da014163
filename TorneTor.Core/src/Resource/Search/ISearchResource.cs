/*
 * Declares an asynchronous entry search and a mode enum for documents or locations.
 */
namespace TorneTor.Resource.Search;

public enum SearchMode
{
    DOCUMENTS,
    LOCATIONS
}

public interface ISearchResource
{
    Task<EntrySearchResults> SearchAsync(SearchParams searchParams, CancellationToken cToken);
}
