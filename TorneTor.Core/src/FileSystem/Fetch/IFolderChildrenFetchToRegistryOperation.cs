using TorneTor.Utils.Fetcher;

namespace TorneTor.FileSystem.Fetch;

/// <summary>
/// Fetches the children of one folder entry from the server into the registry.
/// </summary>
public interface IFolderChildrenFetchToRegistryOperation : IFetchOperation
{
}
