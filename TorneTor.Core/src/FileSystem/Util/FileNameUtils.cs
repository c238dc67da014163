/*
 * Validates and sanitises file and directory names for the sync folder, and marks folders as
 * obsolete. A list of wildcard ignore patterns is built from a registry override or a default set,
 * plus a fixed built-in set. The static constructor turns that list into case-insensitive regexes,
 * and ReloadPatterns does so again whenever it is called. IsIgnored tests a path's file name and
 * then each of its segments against those regexes. Illegal characters are replaced with '_' rather
 * than removed, and obsolete folders get a '.$' plus eight hex digits plus '.deleted' suffix that
 * IsObsoletePath recognises.
 */
using TorneTor.Model;
using TorneTor.Rest.Clients.Documents.Metadata;
using TorneTor.Utils;

using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace TorneTor.FileSystem.Util;

public static partial class FileNameUtils
{
    public const int    MAX_NAME_LENGTH             = 255;
    public const string DELETED_SUFFIX              = "deleted";
    private const string DELETED_SUFFIX_TEMPLATE = "{0}.${1}.deleted";
    private const string DELETED_SUFFIX_PATTERN     = "^.+\\.\\$[a-f0-9]{8}\\.deleted$";
    public const char   ILLEGAL_CHAR_REPLACEMENT    = '_';

    /// <summary>
    /// This list is used only when the registry supplies no custom list; the built-in patterns
    /// below are appended either way.
    /// </summary>
    private static readonly string[]   _defaultPathIgnorePattern    = [".*", "Thumbs.db", "~*", "*.tmp", "*.temp"];

    private static readonly string[] _builtInPathIgnorePattern =
    [
        "desktop.ini",                  // required for windows folder functionality: https://learn.microsoft.com/en-us/windows/win32/shell/how-to-customize-folders-with-desktop-ini
        "autorun.conf",                 // needed to make AutoRun feature on CD-ROM work: https://www.computerhope.com/issues/ch000284.htm
        "Lost+Found",
        "*.$????????.deleted"           // internal
    ];

    private static readonly char[] _fileIllegalChars      = Path.GetInvalidFileNameChars();
    private static readonly char[] _directoryIllegalChars = [.._fileIllegalChars, ':', '\\', '/'];

    /// <summary>
    /// The array is rebuilt on every read, so a changed registry value takes effect only once
    /// ReloadPatterns recompiles _ignoredPathRegex.
    /// </summary>
    public static string[] IgnoredPathPatterns => (AppEnvironmentUtils.RegistryCustomIgnoredPaths ?? _defaultPathIgnorePattern).Concat(_builtInPathIgnorePattern).ToArray();

    private static Regex[] _ignoredPathRegex;

    static FileNameUtils()
    {
        ReloadPatterns();
    }

    public static void ReloadPatterns()
    {
        _ignoredPathRegex = new Regex[IgnoredPathPatterns.Length];

        // '.' is escaped first so that the dots produced by the '*' and '?' replacements stay
        // wildcards. For example, "*.tmp" becomes "^.*[.]tmp$", and "*.$????????.deleted" becomes
        // "^.*[.][$]........[.]deleted$".
        for (var i = 0; i < _ignoredPathRegex.Length; i++)
        {
            // convert wildcards to regex
            var pattern = "^" + IgnoredPathPatterns[i]
                .Replace(".", "[.]")
                .Replace("*", ".*")
                .Replace("?", ".")
                .Replace("$","[$]")
                .Replace("+","\\+")
                + "$";

            // IgnoreCase makes "THUMBS.DB" match the "Thumbs.db" pattern too.
            _ignoredPathRegex[i] = new Regex(pattern, RegexOptions.IgnoreCase);
        }
    }

    public static bool NameTooLong(string fileName)
    {
        if (string.IsNullOrEmpty(fileName))
        {
            return false;
        }

        return fileName.Length > MAX_NAME_LENGTH;
    }

    public static bool IsIgnored(this string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return false;
        }

        var filename = Path.GetFileName(filePath);

        // filter file

        if (MatchesPattern(filename, _ignoredPathRegex))
        {
            return true;
        }

        // Every segment split on the platform separator is tested. So "C:\Sync\.git\config" is
        // ignored because ".git" matches "^[.].*$", the regex built from ".*".
        return IsAnyParentIgnored(filePath);
    }

    public static bool IsValidName(string fileName)
    {
        return !string.IsNullOrWhiteSpace(fileName)
               && !NameTooLong(fileName)
               && !IsIgnored(fileName);
    }

    private static bool IsAnyParentIgnored(string filePath)
    {
        return filePath.Split(Path.DirectorySeparatorChar)
            .FirstOrDefault(p => MatchesPattern(p, _ignoredPathRegex)) is not null;
    }

    private static bool MatchesPattern(string filename, Regex[] patterns) => patterns.Any(p => FitsPattern(filename, p));

    private static bool FitsPattern(string fileName, Regex regex)
    {
        return regex.IsMatch(fileName);
    }

    public static string RemoveFileIllegalCharacters(string fileName)
    {
        if (fileName == null)
        {
            return null;
        }
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return string.Empty;
        }

        // Surrounding whitespace and trailing dots are dropped before replacement. For example, "
        // a:b. " becomes "a:b" and then "a_b", where ':' is an invalid file-name character.
        return RemoveIllegalCharacters(fileName.Trim().TrimEnd('.'), _fileIllegalChars);
    }

    public static string RemoveDirectoryIllegalCharacters(string directoryName)
    {
        if (directoryName == null)
        {
            return null;
        }
        if (string.IsNullOrWhiteSpace(directoryName))
        {
            return string.Empty;
        }

        directoryName = directoryName.Trim();
        var withoutIllegalChars = RemoveIllegalCharacters(directoryName, _directoryIllegalChars);

        // Only the last character is swapped for '_' instead of dots being trimmed, so "docs."
        // becomes "docs_" and "a.." becomes "a._".
        if (directoryName.EndsWith('.'))
        {
            withoutIllegalChars = withoutIllegalChars[..^1] + "_";
        }

        return withoutIllegalChars;
    }

    private static string RemoveIllegalCharacters(string fileName, char[] illegalChars)
    {
        // Replacement is one character for one, so the result always has the input's length.
        return new string(fileName.Select(c => illegalChars.Contains(c)
            ? ILLEGAL_CHAR_REPLACEMENT
            : c).ToArray());
    }

    public static string GetObsoletePath(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path,nameof(path));
        // A GUID's first eight characters are lowercase hex, so "C:\Sync\Docs" becomes something
        // like "C:\Sync\Docs.$1a2b3c4d.deleted", which DeletedSuffixPatternRegex matches.
        return string.Format(DELETED_SUFFIX_TEMPLATE, path, Guid.NewGuid().ToString().Substring(0, 8));
    }

    public static bool IsObsoletePath(this string directoryPath)
    {
        if (string.IsNullOrWhiteSpace(directoryPath))
        {
            return false;
        }
        return DeletedSuffixPatternRegex().IsMatch(directoryPath);
    }

    public static string CleanName(this IRemoteLocationData remoteLocation)
    {
        return RemoveDirectoryIllegalCharacters(remoteLocation.Name?.Trim());
    }

    public static string CleanName(this IDocumentBasicMetadata document)
    {
        return RemoveFileIllegalCharacters(document.Name?.Trim());
    }

    /// <summary>
    /// The regex is case-sensitive and anchored to the whole string. Uppercase hex digits or
    /// anything after ".deleted" fail to match, and at least one character must come before the
    /// suffix.
    /// </summary>
    [GeneratedRegex("^.+\\.\\$[a-f0-9]{8}\\.deleted$")]
    public static partial Regex DeletedSuffixPatternRegex();
}
