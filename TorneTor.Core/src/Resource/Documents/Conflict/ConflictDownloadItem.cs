/*
 * Result of fetching a remote conflict version; a null TmpPath means nothing was downloaded.
 */
namespace TorneTor.Resource.Documents.Conflict
{
    public readonly record struct ConflictDownloadItem(string TmpPath, long RemoteVersion, string RemoteName, bool IsDocumentLockedForDownload = false)
    {
        public bool WasDownloaded => TmpPath != null;
    }
}
