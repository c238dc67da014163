/*
 * Bundles one search's user, query, registry scope, paging window, order and mode.
 */
using TorneTor.Model.Document;
using TorneTor.Persistence.Registry;

namespace TorneTor.Resource.Search;

/// <summary>
/// Being a record struct, instances compare equal when all seven values match.
/// </summary>
public record struct SearchParams(string UserId, string Query, RegistryEntry Scope, int Offset, int Rows, TorneTor.Model.Document.SearchOrder Order, SearchMode Mode);
