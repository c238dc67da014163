using System.Runtime.InteropServices.WindowsRuntime;

using Windows.Storage;

namespace TorneTor.Common.Utils;

public static class WinRTUtils
{
    /// <summary>
    /// Will get a <see cref="StorageFile"/> for a <paramref name="path">file system path</paramref>.
    /// </summary>
    /// <param name="path">a file system path</param>
    /// <param name="cToken">a token to cancel the operation</param>
    /// <returns>a <see cref="Task{TResult}"/> returning a <see cref="StorageFile"/>.</returns>
    public static Task<StorageFile> GetStorageFileAsync(string path, CancellationToken cToken)
    {
        // The prefix is removed before the WinRT call, so callers can pass paths with or without
        // it.
        return StorageFile.GetFileFromPathAsync(SanitizePath(path)).AsTask(cToken);
    }

    /// <summary>
    /// Will get a <see cref="StorageFolder"/> for a <paramref name="path">file system path</paramref>.
    /// </summary>
    /// <param name="path">a file system path</param>
    /// <param name="cToken">a token to cancel the operation</param>
    /// <returns>a <see cref="Task{TResult}"/> returning a <see cref="StorageFolder"/>.</returns>
    public static Task<StorageFolder> GetStorageFolderAsync(string path, CancellationToken cToken)
    {
        // Cancelling the token cancels the WinRT operation wrapped by AsTask, and the task ends as
        // cancelled.
        return StorageFolder.GetFolderFromPathAsync(SanitizePath(path)).AsTask(cToken);
    }

    /// <summary>
    /// Removes the extended path prefix from a path if present.
    /// </summary>
    /// <param name="path">the file system path</param>
    /// <returns>the path without the extended path prefix</returns>
    public static string SanitizePath(string path)
    {
        // Only the extended-length prefix is changed here; the path is not normalized or checked
        // in any other way.
        return PathUtils.RemoveExtendedPathPrefixIfNecessary(path);
    }
}
