namespace TorneTor.Utils
{
    /// <summary>
    /// Equality of strings ignoring case (ordinal), e.g. for comparing path components.
    /// </summary>
    public class StringComparerNoCase : IEqualityComparer<string>
    {
        public bool Equals(string x, string y)
        {
            return string.Equals(x, y, StringComparison.OrdinalIgnoreCase);
        }

        public int GetHashCode(string obj)
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(obj);
        }
    }
}
