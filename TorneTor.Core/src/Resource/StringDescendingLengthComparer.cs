/*
 * Sorts strings longest first; equal lengths fall back to descending ordinal order, and a null x
 * sorts before anything.
 */
namespace TorneTor.Resource
{
  internal class StringDescendingLengthComparer : IComparer<string>
  {
    public int Compare(string x, string y)
    {
      if (x == null)
      {
        return -1;
      }

      if (y == null)
      {
        return 1;
      }

      if (y.Length == x.Length)
      {
        return string.Compare(y, x, StringComparison.Ordinal);
      }

      return y.Length.CompareTo(x.Length);
    }
  }
}
