namespace TorneTor.Utils
{
    /// <summary>
    /// Reads the lists an administrator puts into one registry string, e.g. "~*;*.tmp;Thumbs.db".
    /// </summary>
    public static class RegistryPatternUtils
    {
        public const char SEPARATOR = ';';

        /// <summary>
        /// The entries between the separators, trimmed; empty entries are dropped.
        /// </summary>
        public static string[] ParsePattern(string pattern)
        {
            return pattern.Split(SEPARATOR, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }
    }
}
