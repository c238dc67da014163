using System.Collections.Generic;
using System.Linq;

namespace TorneTor.Utils;

public static class BatchUtils
{
    /// <summary>
    /// Method to decompose a large <see cref="IEnumerable{T}"/>
    /// into batches that you can iterate on.
    /// The elements returned by all <see cref="IEnumerable{T}"/>s are unsequenced and unbuffered.
    /// </summary>
    /// <param name="source">The large overall data source.</param>
    /// <param name="size">The batch size that you would like to iterate on.</param>
    /// <typeparam name="T">Generic type to establish batches for.</typeparam>
    /// <returns>Container of batches.</returns>
    public static IEnumerable<IEnumerable<T>> Batch<T>(this IEnumerable<T> source, int size)
    {
        // Created lazily, so an empty source yields no batches at all, not one empty batch.
        T[] bucket = null;
        var count = 0;

        foreach (var item in source)
        {
            bucket ??= new T[size];

            bucket[count++] = item;

            if (count != size)
            {
                continue;
            }

            // The full bucket is wrapped in a lazy projection; setting bucket to null below makes
            // the next batch use a new array, so batches already handed out stay intact.
            yield return bucket.Select(x => x);

            bucket = null;
            count = 0;
        }

        // Return the last bucket with all remaining elements
        if (bucket is not null && count > 0)
        {
            // Take trims the unused tail of a partial bucket, e.g. seven items with size three
            // gives batches of three, three and one.
            yield return bucket.Take(count);
        }
    }
}
