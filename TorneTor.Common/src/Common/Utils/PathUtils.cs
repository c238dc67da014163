using TorneTor.Utils;

namespace TorneTor.Common.Utils;

public static class PathUtils
{
    /// <summary>
    /// The escaped literal is the four characters backslash, backslash, question mark, backslash.
    /// </summary>
    public const string EXTENDED_PATH_PREFIX = "\\\\?\\";

    /// <summary>
    /// Returns <c>true</c> if the provided path is prefixed with <see cref="EXTENDED_PATH_PREFIX"/>
    /// </summary>
    /// <param name="path"></param>
    /// <returns></returns>
    public static bool HasExtendedPathPrefix(this string path)
    {
        ArgumentNullException.ThrowIfNull(path);

        // Guards the range slice below, which would throw on a path shorter than the prefix.
        if (path.Length < EXTENDED_PATH_PREFIX.Length)
        {
            return false;
        }

        // The comparison is ordinal and case sensitive; an exact character match is needed.
        return path[..EXTENDED_PATH_PREFIX.Length] == EXTENDED_PATH_PREFIX;
    }

    /// <summary>
    /// Checks if the provided path is prefixed with <see cref="EXTENDED_PATH_PREFIX"/> and removes it if present.
    /// </summary>
    /// <param name="path"></param>
    /// <returns></returns>
    public static string RemoveExtendedPathPrefixIfNecessary(this string path)
    {
        ArgumentNullException.ThrowIfNull(path);

        if (HasExtendedPathPrefix(path))
        {
            // Only one leading prefix is removed; the rest of the path is returned unchanged.
            return path[EXTENDED_PATH_PREFIX.Length..];
        }

        return path;
    }

    /// <summary>
    /// Gets human-readable drive information for the drive containing the provided path.
    /// Any exceptcions are caught and a generic error message is returned.
    /// </summary>
    /// <param name="path"></param>
    /// <returns></returns>
    public static string GetDriveInfoStringForPath(string path)
    {
        ArgumentNullException.ThrowIfNull(path);

        try
        {
            DriveInfo drive = new(path);

            // Reading DriveFormat or the sizes can throw, for example on a drive that is not
            // ready, so all of them sit inside the try.
            return $"'{drive.Name}' (Type: {drive.DriveType} | Format: {drive.DriveFormat} | Size: {drive.TotalSize}B | Free: {drive.TotalFreeSpace}B)";
        }
        catch
        {
            return $"Failed to get drive information for '{Obfuscator.Path(path)}'";
        }
    }

    public static string? GetInstallDir()
    {
        // Returns null when the assembly location is empty or has no directory part.
        return Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
    }
}
