/*
 * Turns an MS-DOS style wildcard into a regular expression anchored at both ends.
 */
using System.Text.RegularExpressions;

namespace TorneTor.FileSystem.Util
{
    public class RegExConvertUtils
    {
        public static string ConvertMsDosWildcardToRegex(string wildcard)
        {
            // "*" and "<" become ".*", ">" becomes ".?" and "?" becomes "."; e.g. "a?.txt" gives
            // "^a.\.txt$".
            return "^" + Regex.Escape(wildcard).
                Replace(@"\*", ".*").
                Replace(@"<", ".*").
                Replace(@">", ".?").
                Replace(@"\?", ".") + "$";
        }
    }
}
