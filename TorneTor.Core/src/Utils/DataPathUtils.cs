using TorneTor.Common.Utils;
using TorneTor.Model.Registry;
using TorneTor.Persistence.Registry;

namespace TorneTor.Utils
{
    /// <summary>
    /// Utility functions to generate data paths, conform to the system's limitation and differences
    /// of the different path representations.
    /// The term "(v)path" refers to the (TorneTor) virtual file system.
    /// </summary>
    public static class DataPathUtils
    {
        /// <summary>
        /// The maximum path length of 260 characters introduced by Microsoft Windows.
        /// </summary>
        /// <remarks>
        /// Complete documentation can be found here in the interop path name section:
        /// https://learn.microsoft.com/en-us/dotnet/standard/io/file-path-formats
        /// Please note: When prepending with the extended path prefix,
        /// also the base sync dir must be prepended with the same prefix.
        /// </remarks>
        public const int MAX_PATH_LENGTH = 260;

        public static string SyncBaseDir
        {
            // Falls back to the default sync folder until Load or a setter provides another value.
            get => _syncBaseDir ?? (_syncBaseDir = Config.Constants.DefaultSyncDir);
            set { _syncBaseDir = value; }
        }

        public static string DataDir
        {
            get => _dataDir ?? (_dataDir = Config.Constants.DefaultDataDir);
            private set { _dataDir = value; }
        }

        public static string DatabasePath
        {
            get
            {
                if (_databasePath is null)
                {
                    var dbDir = AppEnvironmentUtils.GetDbDir();
                    // The path is computed once and cached; a registry db dir wins, then the
                    // legacy roaming path if UseLegacyDbFilePath ran before first access. Reset
                    // clears the cache.
                    _databasePath = !string.IsNullOrWhiteSpace(dbDir)
                        ? Path.Combine(dbDir, Config.Constants.DbFileName)
                        : (_useLegacyDbPath
                            ? Path.Combine(Config.Constants.RoamingDataPath, Config.Constants.DbFileName)
                            : Config.Constants.DefaultDbFilePath);
                }

                return _databasePath;
            }
        }

        public static string CrashDumpFilePath => Path.Combine(DataDir, CRASH_DUMP);

        public static void Load()
        {
            // Read the base dir from the registry
            var savedBaseDir = AppEnvironmentUtils.GetSyncDir();
            // A blank registry value counts as unset.
            SyncBaseDir = string.IsNullOrWhiteSpace(savedBaseDir) ? Config.Constants.DefaultSyncDir : savedBaseDir;

            DataDir = AppEnvironmentUtils.GetDataDir() ?? Config.Constants.DefaultDataDir;
        }

        public static void Reset()
        {
            _dataDir = null;
            _databasePath = null;
            _syncBaseDir = null;
            _useLegacyDbPath = false;
        }

        /// <summary>
        /// Extracts the path for the (TorneTor) virtual file system (.vfs in tmp dir).
        /// </summary>
        /// <param name="entry">registry entry representing the local document, needed for safe file reference.</param>
        public static string GetDocumentTmpFilePath(RegistryEntry entry)
        {
            // A null entry yields null, while a non-document entry throws.
            if (entry is null)
                return null;
            if (!entry.FileType.IsDocument())
                throw new ArgumentException("RegistryEntry is not a document", nameof(entry));

            return GetDocumentTmpPath(entry.UserId, entry.Id);
        }

        /// <summary>
        /// Configures the database to be use the legacy, possibly UNSAFE, path
        /// within roaming app data.
        /// </summary>
        public static void UseLegacyDbFilePath()
        {
            _useLegacyDbPath = true;
        }

        public static bool IsUsingLegacyDbPath => _useLegacyDbPath;

        /// <summary>
        /// Returns the path used for temporary conflicted files. (Nest directories a bit more
        /// using the userId, to help with IDE performance, as it does some recursive searching.
        /// Also don't put whole path in filename using '+' because that might cause IDE performance issues
        /// when searching files e.g. using Resharper).
        /// </summary>
        public static string GetDocumentConflictFilePath(RegistryEntry entry, long version) =>
            Path.Combine(GetDocumentConflictDirectory(entry), $"{entry.Id}.v{version}.remote{Path.GetExtension(entry.FileName)}");

        public static string GetDocumentConflictDirectory(RegistryEntry entry) =>
            Path.Combine(GetConflictFileDataPath(), entry.UserId, entry.Id);

        public static string GetPreviewDirectory(string userId) =>
            Path.Combine(GetPreviewDataPath(), userId);

        /// <summary>
        /// Returns a location in the user's app data dir where (atm) versioned archived contents are stored temporarily in tmp files.
        /// </summary>
        public static string GetDocumentTmpPath(string userId, string registryId) =>
            Path.Combine(GetDocumentDataPath(), userId, registryId);

        public static string GetDocumentDataPath() =>
            Path.Combine(DataDir, DOCUMENTS);

        public static string GetPreviewDataPath() =>
            Path.Combine(DataDir, PREVIEWS);

        public static string GetConflictFileDataPath() =>
            Path.Combine(DataDir, CONFLICTS);

        /// <seealso cref="EnsureIsAbsolutePath"/>
        public static string GetFullPath(this RegistryEntry entry) => GetFullPath(entry.FilePath);

        /// <summary>
        /// Returns the full path to <paramref name="relativeVfsPath"/> on the sync folder base dir.
        /// This is the only path you should display to the user (it's the underlying path TorneTor manages).
        /// </summary>
        /// <seealso cref="EnsureIsAbsolutePath"/>
        public static string GetFullPath(this string relativeVfsPath) => EnsureIsAbsolutePath(relativeVfsPath);

        /// <summary>
        /// Converts a relative TorneTor path into an absolute FS path on the client,
        /// located within the sync folder base dir.
        /// </summary>
        /// <seealso cref="GetRelativePath(string, string)"/>
        /// <seealso cref="IsSubPathOf"/>
        public static string EnsureIsAbsolutePath(this string path)
        {
            // A path made only of slashes, such as "\\" or "/", maps to the sync root itself.
            if (path is null) return null;
            // If the provided path is empty, assume the user wants to sync with the root dir directly
            if (string.IsNullOrWhiteSpace(path.Trim('\\').Trim('/')))
                return SyncBaseDir;

            // Check if full path has been given
            if (IsFullPath(path))
                return PrependExtendedPathPrefixIfNecessary(path);

            // If not, then add the sync folder path (prevent double slashes)
            path = path.Trim(Path.DirectorySeparatorChar);
            // Relative paths are joined to the sync root with overlapping leading folders merged,
            // then given the extended prefix if they reach 260 characters.
            return PrependExtendedPathPrefixIfNecessary(CombinePartiallyOverlappingPaths(SyncBaseDir, path));
        }

        public static string GetInternalRelativePath(string path) =>
            GetRelativePath(SyncBaseDir, path);

        /// <summary>
        /// Converts full paths to TorneTor relative sync folder paths.
        /// Returns <c>null</c> for fully qualified paths outside of <paramref name="sourceDir"/>.
        /// </summary>
        /// <seealso cref="EnsureIsAbsolutePath"/>
        public static string GetRelativePath(string sourceDir, string path)
        {
            path = path.RemoveExtendedPathPrefixIfNecessary();
            path = path.Trim('\\');
            var baseDir = sourceDir.Trim('\\');

            // 1) Check if the path is already a sub path of the base dir
            if (path.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase)
                && (path.Length == baseDir.Length || path[baseDir.Length] == Path.DirectorySeparatorChar))
            {
                // Example: base "C:\Sync", path "C:\Sync\a\b.txt" gives "\a\b.txt". The prefix
                // must end at a folder boundary, so "C:\Sync2\x" does not match.
                return Path.DirectorySeparatorChar + path.Remove(0, baseDir.Length).Trim(Path.DirectorySeparatorChar);
            }

            // Fully qualified paths outside the base are not relative to it, so they yield null.
            if (IsFullPath(path))
            {
                return null;
            }

            // 2) Check if the partial base folders are part of the path
            var partialBaseDir = sourceDir.Substring(Path.GetPathRoot(sourceDir).Length).Trim('\\');
            if (path.StartsWith(partialBaseDir, StringComparison.OrdinalIgnoreCase))
            {
                return Path.DirectorySeparatorChar + path.Remove(0, partialBaseDir.Length).Trim('\\');
            }

            // 3) Assume the path is already a sub path
            return Path.DirectorySeparatorChar + path.Trim(Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// A relative TorneTor path starts with a separator ("\a\b"). Where the file system's root is
        /// that separator ("/"), such a path is fully qualified as well, so there it counts as a full
        /// path only within the sync folder.
        /// </summary>
        private static bool IsFullPath(string path) =>
            Path.IsPathFullyQualified(path)
            && (Path.GetPathRoot(path) != Path.DirectorySeparatorChar.ToString() || IsPathInSyncDir(path));

        public static string EnsureIsInternalRelativePath(this string path)
        {
            ArgumentNullException.ThrowIfNull(path, nameof(path));

            return GetInternalRelativePath(path);
        }

        /// <summary>
        /// Saves a new custom base path and updates the current base path if they do not match.
        /// <para />
        /// This function is supposed to be called by the UI because it will result in a full resynchronization.
        /// If the new value defaults to the default app sync folder simply reverts to the default value.
        /// </summary>
        public static void SaveAndSetSyncDirPath(string newBaseDir)
        {
            // Choosing the default folder clears the custom registry value instead of storing the
            // default as a custom path.
            if (string.Equals(Config.Constants.DefaultSyncDir, newBaseDir, StringComparison.OrdinalIgnoreCase))
            {
                RemoveCustomBaseDir();
                return;
            }

            CreateCustomBaseDir(newBaseDir);
        }

        private static void CreateCustomBaseDir(string newBaseDir)
        {
            AppEnvironmentUtils.SaveBaseDir(newBaseDir);
            SyncBaseDir = newBaseDir;
            CreateBaseDir();
        }

        private static void RemoveCustomBaseDir()
        {
            AppEnvironmentUtils.RemoveUserBaseDir();
            // After removal the registry lookup is expected to yield the default folder.
            SyncBaseDir = AppEnvironmentUtils.GetSyncDir();
            CreateBaseDir();
        }

        public static bool IsSubPathOf(this string basePath, string testIsSubPath)
        {
            // Blank input is never a sub path.
            if (string.IsNullOrWhiteSpace(basePath) || string.IsNullOrWhiteSpace(testIsSubPath))
                return false;

            // Remove first for better string-length comparison
            basePath = basePath.RemoveExtendedPathPrefixIfNecessary();
            testIsSubPath = testIsSubPath.RemoveExtendedPathPrefixIfNecessary();

            basePath = basePath.Trim(Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
            testIsSubPath = testIsSubPath.Trim(Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);

            // If both paths have the same length, it only counts if it's exactly the same path
            if (basePath.Length == testIsSubPath.Length)
                return string.Equals(basePath, testIsSubPath, StringComparison.OrdinalIgnoreCase);

            // If path to test is even smaller than the base path, it cannot be sub path
            if (testIsSubPath.Length < basePath.Length)
                return false;

            // Splitting and comparing avoids problems with partial folder overlaps (e.g. TorneTor-team vs TorneTor-teams)
            var basePathParts = basePath.Split(Path.DirectorySeparatorChar);
            var testPathParts = testIsSubPath.Split(Path.DirectorySeparatorChar);

            // Compares whole segments case-insensitively, so "a\b" is under "a" but "a\bc" is not
            // under "a\b".
            return basePathParts.SequenceEqual(testPathParts.Take(basePathParts.Length), new StringComparerNoCase());
        }

        public static bool IsPathInSyncDir(string path) =>
            IsSubPathOf(SyncBaseDir, path);

        public static string GetLostAndFoundBasePath() => Path.Combine(SyncBaseDir, LOST_FOUND_DIRECTORY_NAME);

        public static string GetLostAndFoundDirectoryPath(string tenantPath) =>
            Path.Combine(GetLostAndFoundBasePath(), Path.GetFileName(tenantPath));

        public static string GetLostAndFoundDirectoryPath(RegistryEntry tenantEntry) =>
            GetLostAndFoundDirectoryPath(tenantEntry.FilePath);

        public static bool IsLostAndFoundPath(string path) => IsSubPathOf(GetLostAndFoundBasePath(), path);

        // For running repetitively
        private static void CreateBaseDir()
        {
            if (!Directory.Exists(SyncBaseDir))
                Directory.CreateDirectory(SyncBaseDir);
        }

        public static string GetFullSyncDirectoryHierarchyAsString()
        {
            var depth = 0;
            return $"Full sync directory content @ {SyncBaseDir}"
                   + "\n"
                   + GetDirectoryContents(SyncBaseDir, ref depth);
        }

        private static string GetDirectoryContents(string dirPath, ref int depth)
        {
            var contents = "";
            // Recurses through the whole tree and builds the text by string concatenation, so cost
            // grows with folder size; depth sets the tab indent for each entry.
            foreach (var entryPath in Directory.GetFileSystemEntries(dirPath))
            {
                contents += $"\n{new string('\t', depth)}- {Path.GetFileName(entryPath)}";
                if (Directory.Exists(entryPath))
                {
                    depth++;
                    contents += GetDirectoryContents(entryPath, ref depth);
                    depth--;
                }
            }

            return contents;
        }

        /// <summary>
        /// Enumerates the cumulative parent paths for <paramref name="path"/> using yield return.
        /// </summary>
        public static IEnumerable<string> GetAllParentPaths(this string path)
        {
            // Example: "a\b\c" yields "\a", "\a\b", "\a\b\c"; empty segments are skipped.
            var current = Path.DirectorySeparatorChar.ToString();
            foreach (var part in path.Split(Path.DirectorySeparatorChar).Where(c => !string.IsNullOrWhiteSpace(c)))
            {
                current = Path.Combine(current, part);
                yield return current;
            }
        }

        private static string CombinePartiallyOverlappingPaths(ReadOnlySpan<char> path1, ReadOnlySpan<char> path2)
        {
            if (path1.IsEmpty)
                throw new ArgumentException("Path1 is empty", nameof(path1));
            if (path2.IsEmpty)
                throw new ArgumentException("Path2 is empty", nameof(path2));

            // 1) First case: Split by path root
            var root1 = Path.GetPathRoot(path1);
            var root2 = Path.GetPathRoot(path2);

            // Two different non-empty roots cannot be merged and throw; the paths are masked in
            // the message.
            if (!root1.IsEmpty && !root2.IsEmpty && !root1.Equals(root2, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException($"Path '{Obfuscator.Path(path1.ToString())}' and '{Obfuscator.Path(path2.ToString())}' are rooted differently");

            // The root of path1 takes priority; path2's root is used only when path1 has none.
            var usedRoot = root1.IsEmpty || root1.IsWhiteSpace() ? root2 : root1;

            var cleanPath1WithoutRoot = path1.Slice(Math.Max(root1.Length, 0));
            Span<char> normCleanPath1 = stackalloc char[cleanPath1WithoutRoot.Length];
            cleanPath1WithoutRoot.Replace(normCleanPath1, '/', Path.DirectorySeparatorChar);

            var cleanPath2WithoutRoot = path2.Slice(Math.Max(root2.Length, 0));
            Span<char> normCleanPath2 = stackalloc char[cleanPath2WithoutRoot.Length];
            cleanPath2WithoutRoot.Replace(normCleanPath2, '/', Path.DirectorySeparatorChar);

            // Identical remainders return a single copy rather than doubling the path.
            if (((ReadOnlySpan<char>)normCleanPath1).Equals(normCleanPath2, StringComparison.OrdinalIgnoreCase))
                return Path.Combine(usedRoot.ToString(), normCleanPath1.ToString());

            const StringComparison stringComparison = StringComparison.OrdinalIgnoreCase;

            var cleanParts1 = normCleanPath1.ToString().Split(Path.DirectorySeparatorChar);
            var cleanParts2 = normCleanPath2.ToString().Split(Path.DirectorySeparatorChar);

            // 2) Second case: Split by existing parent folders
            var overlappingParts = -1;
            // Counts the leading segments the two paths share; a case-insensitive name match is
            // required per segment.
            for (var i = 0; i < Math.Min(cleanParts1.Length, cleanParts2.Length); i++)
            {
                // Is only a folder overlap if the name is exactly identical (case insensitively)
                if (!cleanParts1[i].Equals(cleanParts2[i], stringComparison))
                    break;

                overlappingParts = i + 1;
            }

            // 2.1) No partial overlapping parts
            if (overlappingParts == -1)
                return Path.Combine(path1.ToString(), path2.ToString());

            // Example: "C:\Sync\a" with "Sync\a\b" shares no leading segment; "C:\a\b" with
            // "a\b\c" shares two, giving "C:\a\b\c".
            return Path.Combine(
                usedRoot.ToString(),
                normCleanPath1.ToString(),
                string.Join(Path.DirectorySeparatorChar, cleanParts2.Skip(overlappingParts))
            );
        }

        public static bool HasExtendedPathPrefix(string path) => path.HasExtendedPathPrefix();

        /// <summary>
        /// Unlike the IfNecessary variant, this always prepends, even when a prefix is already
        /// there.
        /// </summary>
        public static string PrependExtendedPathPrefix(string path) => string.Concat("\\\\?\\", path);

        public static string PrependExtendedPathPrefixIfNecessary(string path)
        {
            ArgumentNullException.ThrowIfNull(path, nameof(path));

            // Paths shorter than 260 characters are returned unchanged; longer ones get "\\?\"
            // once, with leading slashes removed first.
            if (path.Length < MAX_PATH_LENGTH)
            {
                return path;
            }

            return HasExtendedPathPrefix(path)
                ? path
                : string.Concat("\\\\?\\", path.TrimStart('\\', '/'));
        }

        public static string RemoveExtendedPathPrefixIfNecessary(string path) => path.RemoveExtendedPathPrefixIfNecessary();

        /// <summary>
        /// Folder with all sorts of common/user document files, such as PDF, Images, Audio, Video, etc.
        /// (Prior "vfs")
        /// </summary>
        private const string DOCUMENTS = "Documents";

        /// <summary>
        /// Folder with all file-version thumbnails, also formerly named preview or local preview.
        /// </summary>
        private const string PREVIEWS = "ThumbnailCache";

        /// <summary>
        /// Files that were locally changed (but do not belong to the current session) and marked as conflict.
        /// </summary>
        private const string CONFLICTS = "Conflicts";

        /// <summary>
        /// Name of the folder that keep files that cannot be synchronized due to various reasons, such as
        /// incompatible mime-types
        /// </summary>
        public const string LOST_FOUND_DIRECTORY_NAME = "Lost+Found";

        public const string LOG_DIRECTORY_NAME = "log";

        private const string CRASH_DUMP = "crash.dump";

        private static string _syncBaseDir;
        private static string _dataDir;
        private static string _databasePath;

        private static bool _useLegacyDbPath;
    }
}
