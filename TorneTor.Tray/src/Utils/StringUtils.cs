/*
 * Extension methods that report whether a string contains at least one character of a given
 * category.
 */
using System.Linq;

namespace TorneTor.Tray.Utils
{
    public static class StringUtils
    {
        public static bool ContainsAnyUpperCase(this string value)
        {
            return value.Any(char.IsUpper);
        }

        public static bool ContainsAnyLowerCase(this string value)
        {
            return value.Any(char.IsLower);
        }

        public static bool ContainsAnyDigit(this string value)
        {
            return value.Any(char.IsDigit);
        }

        public static bool ContainsAnySpecialCharacter(this string value)
        {
            // Punctuation, symbols and control characters count, but spaces do not. For example,
            // "a b" gives false and "a-b" gives true.
            return value.Any(c => !char.IsLetterOrDigit(c) && !char.IsWhiteSpace(c));
        }
    }
}
