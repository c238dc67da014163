namespace TorneTor.Utils
{
    /// <summary>
    /// The graph for <see cref="KahnSortExtensions.KahnSort{T}"/>: for every node the nodes that must
    /// come after it, and for every node the number of nodes that must come before it.
    /// </summary>
    public readonly record struct KahnSortParams<T>(Dictionary<T, List<T>> Dependants, Dictionary<T, int> InDegrees);

    public static class KahnSortExtensions
    {
        /// <summary>
        /// Topological sort (Kahn): a node is emitted once every node before it has been emitted; nodes
        /// that are free at the same time keep their order in <paramref name="nodes"/>. A node on a
        /// cycle is never emitted.
        /// </summary>
        public static T[] KahnSort<T>(this T[] nodes, in KahnSortParams<T> sortParams)
        {
            var inDegrees = new Dictionary<T, int>(sortParams.InDegrees);
            var ready = new Queue<T>(nodes.Where(n => inDegrees[n] == 0));
            var sorted = new List<T>(nodes.Length);

            while (ready.Count > 0)
            {
                var node = ready.Dequeue();
                sorted.Add(node);
                foreach (var dependant in sortParams.Dependants[node])
                {
                    if (--inDegrees[dependant] == 0)
                    {
                        ready.Enqueue(dependant);
                    }
                }
            }

            return sorted.ToArray();
        }
    }
}
