using System.Text;
using System.Security.Cryptography;

using TorneTor.Config;

namespace TorneTor.Utils;

/// <summary>
/// This class offers mechanisms to obfuscate (mostly path-like) strings for use in the log and/or UI.
/// Caution should be used since those mechanisms can be overriden programmatically and should therefore
/// <strong>not</strong> be relied upon to prevent leakage of private data, for such purposes always use
/// a dedicated solution that ensures security!
/// Because of the nature of the current implementation, it is recommended to always obfuscate FULL paths
/// (in contrast to using placeholders to obfuscate substrings).
/// The first argument for the methods in this class is always the entity to be obfuscated.
/// </summary>
public static class Obfuscator
{
    /// <summary>
    /// Only the first 6 hex characters of the hash are kept, so different components can map to the
    /// same output.
    /// </summary>
    private const int HASH_LENGTH = 6;

    /// <summary>
    /// Obfuscate a path by hashing every path component with MD5, separated by the directory separator.
    /// This substitution can programmatically be enabled or disabled using the setting <see cref="Constants.ObfuscateLogs"/>.
    /// If obfuscation is disabled, the input is returned unchanged.
    /// </summary>
    /// <param name="filePath"></param>
    /// <returns></returns>
    public static string Path(this string filePath)
    {
        return Path(filePath, false);
    }

    public static string Path(string filePath, bool force)
    {
        if (!ShouldObfuscate(filePath, force))
        {
            return filePath;
        }

        // Each component between separators is hashed separately, so the shape of the path stays
        // visible. Empty components, such as the one after a leading separator, stay empty.
        return string.Join(System.IO.Path.DirectorySeparatorChar.ToString(), filePath
            .Split(System.IO.Path.DirectorySeparatorChar).Select(component => String(component, force)));
    }



    public static string String(string value)
    {
        return String(value, false);
    }

    public static string String(string value, bool force)
    {
        if (!ShouldObfuscate(value, force))
        {
            return value;
        }

        using MD5 md5 = MD5.Create();

        // The hash is shown as uppercase hex without dashes, for example "3F2A9C".
        return BitConverter.ToString(md5.ComputeHash(new UTF8Encoding().GetBytes(value))).Replace("-", string.Empty)[..HASH_LENGTH];
    }

    private static bool ShouldObfuscate(string value, bool force)
    {
        // Null, empty and whitespace-only input is always returned unchanged, even when force is
        // true.
        return !string.IsNullOrWhiteSpace(value) && (force || Constants.ObfuscateLogs);
    }
}
