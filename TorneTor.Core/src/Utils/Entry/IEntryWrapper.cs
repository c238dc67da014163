/*
 * Read-only view of a registry entry. It holds the ids, owning user, path and name, version and
 * its date text, folder flag, type, an existence flag, and lists of all paths, collections and
 * folders.
 */
using TorneTor.Model.Registry;
using System.Collections.Generic;

namespace TorneTor.Utils.Entry
{
    public interface IEntryWrapper
    {
        string Id { get; }

        string UserId { get; }

        string BackendId { get; }

        string FilePath { get; }

        string FileName { get; }

        int Version { get; }

        string VersionDateString { get; }
        bool IsFolder { get; }

        /// <summary>
        /// Read-only attribute, not reliable to determine lock state.
        /// </summary>
        bool ExistsLocally { get; }

        RegistryType FileType { get; }

        IReadOnlyList<string> AllPaths { get; }

        IReadOnlyList<string> Collections { get; }

        IReadOnlyList<string> Folders { get; }
    }
}
