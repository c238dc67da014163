using System;
using System.IO;
using System.Text.RegularExpressions;
using TorneTor.Rest.Clients.Documents.Metadata;

namespace TorneTor.FileSystem.Util
{
    public static partial class NameResolverUtils
    {
        /// <summary>
        /// Possible cases:
        /// - File (id 0dff39).ext
        /// - File (id 38a72a0dff39_1).ext
        /// - File (id 38a72a0dff39_2).ext
        /// .
        /// </summary>
        private static readonly Regex _uniquifiedPattern = UniquifiedPattern();

        /// <summary>
        /// Strips only the attempt counter: "a (id 38a72a0dff39_2).txt" becomes "a (id
        /// 38a72a0dff39).txt".
        /// </summary>
        private static readonly Regex _uniquifiedPatternAttempt = UniquifiedPatternAttempt();

        private const string UNIQUE_NAME_FORMAT = "{0} (id {1}){2}";

        private const string ATTEMPT_SEPARATOR = "_";

        private const uint MIN_ID_CHARS = 4;

        private const uint MAX_ID_CHARS = 12;
        /// <summary>
        /// Group 1 is the base name, group 2 the 4 to 12 lowercase hex id chars, group 3 the
        /// extension; an optional "_N" attempt counter sits inside the parentheses.
        /// </summary>
        [GeneratedRegex("^(.*) \\(id ([0-9a-f]{4,12})(?:_\\d+)?\\)(.*)$")]
        private static partial Regex UniquifiedPattern();
        [GeneratedRegex("^(.* \\(id [0-9a-f]{4,12})_\\d+(\\).*)$")]
        private static partial Regex UniquifiedPatternAttempt();
        /// <summary>
        /// Determine original filename by removing the uniquified pattern added by <see cref="GetUniquifiedName(string, string, uint)" />.
        /// </summary>
        /// <param name="filename">filename to parse</param>
        /// <returns>original name</returns>
        public static string GetUnUniquifiedDocumentName(string filename)
        {
            // The pattern only accepts lowercase hex, so matching runs on the lowered name; the
            // returned base name is lowercased too, while a non-matching name comes back with its
            // original casing.
            Match match = _uniquifiedPattern.Match(filename.ToLower());
            if (match.Success)
            {
                return match.Groups[1].Value + match.Groups[3].Value;
            }

            return filename; // nothing to do
        }

        public static string RemoveAttemptCounter(string filename)
        {
            // Works on the lowered name, so a match returns a lowercased result and a non-match
            // returns the input unchanged.
            Match match = _uniquifiedPatternAttempt.Match(filename.ToLower());
            if (match.Success)
            {
                return match.Groups[1].Value + match.Groups[2].Value;
            }

            return filename; // nothing to do
        }

        /// <summary>
        /// Evaluate if given filename could be the given remote document.
        /// </summary>
        public static bool MatchesFilename(IDocumentBasicMetadata document, string filename)
        {
            string name = FileNameUtils.CleanName(document);
            if (name.Equals(filename, StringComparison.OrdinalIgnoreCase))
            {
                return true; // exact match
            }

            return MatchesName(filename, name, document.Id);
        }

        public static bool MatchesName(string filename, string backendName, string backendId)
        {
            // The id suffix must be the tail of the backend id, so "File (id 0dff39).ext" matches
            // any id ending in "0dff39".
            Match match = _uniquifiedPattern.Match(filename.ToLower());
            if (!match.Success)
            {
                return false; // not assigned by us
            }

            // Groups 1 and 3 are the lowered base name and extension; the ordinal ignore-case
            // comparison makes the lowering harmless.
            if (!backendName.Equals(match.Groups[1].Value + match.Groups[3].Value, StringComparison.OrdinalIgnoreCase))
            {
                return false; // base name is different
            }

            // Group 2 never contains the "_N" counter, because the counter sits outside that
            // capture group.
            if (backendId == null || !backendId.EndsWith(RemoveAttemptCounter(match.Groups[2].Value)))
            {
                return false; // id is different
            }

            return true;
        }

        public static bool MatchesUniqueNamingPattern(string fileName)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(fileName);

            // Unlike the other matchers, this one does not lower the name first, so uppercase hex
            // in the id makes it fail.
            return _uniquifiedPattern.IsMatch(fileName);
        }

        /// <summary>
        /// The uniquified name ensures there's no conflict after the file gets synchronized. An identifier based name should
        /// not be susceptible to any kind of renaming while still providing a hint to the user on his file.
        /// <example>
        /// Example: While the user is offline, an archive.zip file is copied twice to its directory:
        /// 1. The EFSW will emit two file-ADDED events, the DocumentRepository would not find out about any conflict and would
        /// replace the existing file with the new one, leaving the user with one of the versions.
        /// </example>
        /// <para>
        /// <example>
        /// 2. The EFSW will emit a file-ADDED event only for one of the files, ommiting the second one, leaving (nontrivial) risk of data loss.
        /// </example>
        /// </para>
        /// <para>
        /// <example>
        /// The solution is to implement a deterministic mechanism for producing non-conflicting names 'on the fly', so the
        /// document repository and our services may use the same rules and predict any changes.
        /// </example>
        /// </para>
        /// All files with same uniquifier are equal.
        /// </summary>
        public static string GetUniquifiedName(string fileName, string idSuffix, uint attempt = 0)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(fileName);

            string fileNameNoIllegal = FileNameUtils.RemoveFileIllegalCharacters(fileName);
            // With id "38a72a0dff39" and attempt 0, "archive.zip" becomes "archive (id 0dff).zip".
            return string.Format(UNIQUE_NAME_FORMAT, Path.GetFileNameWithoutExtension(fileNameNoIllegal),
                GetUniquifier(idSuffix, attempt), Path.GetExtension(fileNameNoIllegal));
        }

        public static string GetUniquifiedPath(string filePath, string idSuffix)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

            // Always uses attempt 0, which gives the shortest 4 char uniquifier.
            return Path.Combine(Path.GetDirectoryName(filePath), GetUniquifiedName(Path.GetFileName(filePath), idSuffix));
        }

        /// <summary>
        /// The backend may respond with unreasonable values if identifiers are too long.
        /// </summary>
        private static string GetUniquifier(string idSuffix, uint attempt)
        {
            if (idSuffix == null)
            {
                // Without an id, 4 random hex chars from a new GUID are used, so the result is not
                // deterministic across calls.
                return GetLastNChars(Guid.NewGuid().ToString(), MIN_ID_CHARS);
            }

            // Shorter ids would give names the ununiquify patterns cannot recognise, since those
            // patterns require at least 4 chars.
            if (idSuffix.Length < MIN_ID_CHARS)
            {
                throw new ArgumentException($"'{idSuffix}' is too short to be used as an identifier. >={MIN_ID_CHARS} chars required.", nameof(idSuffix));
            }
            // each attempt increases the required ID length by 1, but still at least 4 chars
            uint desired = MIN_ID_CHARS + attempt;
            // now truncate both to [4, 12] intermediate range
            if (desired > MAX_ID_CHARS)
            {
                // names truncated to 12 chars but with an added number
                // so that they are unique from the other truncated names
                return GetLastNChars(idSuffix, MAX_ID_CHARS) + ATTEMPT_SEPARATOR + (desired - MAX_ID_CHARS);
            }
            // Below 12 the id is not truncated to MAX_ID_CHARS; an idSuffix shorter than desired
            // makes the range start negative and throw.
            return GetLastNChars(idSuffix, desired);
        }

        /// <summary>
        /// Throws if n exceeds the length of value.
        /// </summary>
        private static string GetLastNChars(string value, uint n) => value[^(int)n..];

        /// <summary>
        /// Determine if a path only had a new conflict suffix
        /// </summary>
        /// <param name="relativeDstPath">New desired path</param>
        /// <param name="srcNameNoSuffix">Old file name with no extension</param>
        /// <param name="relativeSrcPath">Old desired path</param>
        /// <returns>true if the only change is a newly created conflict suffix, false otherwise</returns>
        public static bool DetectNewPathIsOnlyChangedConflictSuffix(string relativeDstPath, string srcNameNoSuffix, string relativeSrcPath)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(relativeDstPath);
            ArgumentException.ThrowIfNullOrWhiteSpace(srcNameNoSuffix);
            ArgumentException.ThrowIfNullOrWhiteSpace(relativeSrcPath);

            // Leading and trailing separators are trimmed so "\a\b.txt" and "a/b.txt" compare
            // equal.
            var dstPathSpan = relativeDstPath.AsSpan().Trim("\\/".AsSpan());
            var srcPathSpan = relativeSrcPath.AsSpan().Trim("\\/".AsSpan());
            var srcNameRel = srcNameNoSuffix.AsSpan();
            if (dstPathSpan.Equals(srcPathSpan, StringComparison.OrdinalIgnoreCase))
                return false; // not even a change to the current

            var srcDirs = Path.GetDirectoryName(srcPathSpan);
            var dstDirs = Path.GetDirectoryName(dstPathSpan);
            if (!srcDirs.Equals(dstDirs, StringComparison.OrdinalIgnoreCase))
                return false; // not the same directory

            var dstName = Path.GetFileName(dstPathSpan);
            var srcNameSpan = Path.GetFileNameWithoutExtension(srcNameRel);
            // new name must be longer because of appended suffix
            if (dstName.Length < srcNameSpan.Length)
                return false;

            // verify first N letters of new path are same as of old path name
            if (!dstName[..srcNameSpan.Length].Equals(srcNameSpan, StringComparison.OrdinalIgnoreCase))
                return false;

            // strip suffix and check for full equality
            if (!GetUnUniquifiedDocumentName(dstName.ToString()).AsSpan().Equals(srcNameRel, StringComparison.OrdinalIgnoreCase))
                return false;

            // at this point we know that dst absolutely contains src as a substring
            // so all we are left to do is to detect if the attempt counter also got changed
            // this should not happen if the dst already had back-end attempt counter
            if (!MatchesUniqueNamingPattern(relativeDstPath))
                return true;

            // This takes the source path rather than the destination, so the remainder is what the
            // source name holds beyond srcNameNoSuffix.
            var srcNameWithoutExtension = Path.GetFileNameWithoutExtension(srcPathSpan);
            var removedSubStr = srcNameWithoutExtension[srcNameSpan.Length..];
            if (removedSubStr.IsEmpty || removedSubStr.IsWhiteSpace())
                return false; // only back-end attempt counter removed
            return true;
        }
    }
}
