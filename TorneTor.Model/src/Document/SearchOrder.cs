/*
 * Enumerates the sort orders a document search can be asked to use.
 */
namespace TorneTor.Model.Document;

public enum SearchOrder
{
    RELEVANCE, VERSION_DATE_ASC, VERSION_DATE_DESC, NAME_ASC, NAME_DESC
}
