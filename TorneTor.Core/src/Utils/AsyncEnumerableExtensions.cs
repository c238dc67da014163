/*
 * Extends LINQ with steps for asynchronous selectors and for sources that are still a Task, so a
 * query can chain onto an asynchronous call without an extra await. Because they sit in
 * System.Linq, these methods are available wherever LINQ is imported. Every overload returns a
 * materialized list.
 */
namespace System.Linq
{
    /// <summary>
    /// LINQ steps over asynchronous sources and selectors. Asynchronous selectors run one after the
    /// other, never at once, so they may share one connection or persistence.
    /// </summary>
    public static class AsyncEnumerableExtensions
    {
        /// <summary>
        /// Items are awaited in source order. The first selector that throws faults the returned
        /// task, and the items after it are not processed.
        /// </summary>
        public static async Task<IEnumerable<TResult>> SelectAsync<T, TResult>(this IEnumerable<T> source, Func<T, Task<TResult>> selector)
        {
            var results = new List<TResult>();
            foreach (T item in source)
            {
                results.Add(await selector(item));
            }
            return results;
        }

        public static async Task<IEnumerable<TResult>> SelectAsync<T, TResult>(this Task<IEnumerable<T>> source, Func<T, TResult> selector)
        {
            // ToList runs the selector now and once, not again on each later enumeration.
            return (await source).Select(selector).ToList();
        }

        public static async Task<IEnumerable<T>> WhereAsync<T>(this Task<IEnumerable<T>> source, Func<T, bool> predicate)
        {
            return (await source).Where(predicate).ToList();
        }

        public static async Task<IEnumerable<TResult>> SelectManyAsync<T, TResult>(this IEnumerable<T> source, Func<T, Task<IEnumerable<TResult>>> selector)
        {
            var results = new List<TResult>();
            foreach (T item in source)
            {
                results.AddRange(await selector(item));
            }
            return results;
        }

        public static async Task<IEnumerable<TResult>> SelectManyAsync<T, TResult>(this Task<IEnumerable<T>> source, Func<T, Task<IEnumerable<TResult>>> selector)
        {
            return await (await source).SelectManyAsync(selector);
        }
    }
}
