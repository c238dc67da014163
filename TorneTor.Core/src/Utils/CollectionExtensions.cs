/*
 * Null-or-empty checks for any sequence; IsNotNullOrEmpty only negates IsNullOrEmpty, so a null
 * sequence counts as empty in both.
 */
namespace TorneTor.Utils
{
    public static class CollectionExtensions
    {
        public static bool IsNotNullOrEmpty<T>(this IEnumerable<T> enumerable)
        {
            return !enumerable.IsNullOrEmpty();
        }

        public static bool IsNullOrEmpty<T>(this IEnumerable<T> enumerable)
        {
            if (enumerable == null)
            {
                return true;
            }

            // Collections answer from Count without enumerating; other sequences pull at most one
            // element through Any.
            if (enumerable is ICollection<T> collection)
            {
                return collection.Count < 1;
            }

            return !enumerable.Any();
        }
    }
}
