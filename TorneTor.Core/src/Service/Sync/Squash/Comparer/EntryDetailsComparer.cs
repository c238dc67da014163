/*
 * Defines equality for timeline entries: two entries match when they have the same UserId and
 * equal text for a chosen list of detail keys. This lets a HashSet group entries that concern the
 * same item. Detail values are compared and hashed through their ToString text, and a missing key
 * and a null value both read as null, so they count as equal.
 */
using System.Collections.Generic;
using System.Linq;
using TorneTor.Rest.Clients.Timeline;

namespace TorneTor.Service.Sync.Squash.Comparer
{
    class EntryDetailsComparer : IEqualityComparer<TimelineEntry>
    {
        private readonly IEnumerable<string> _details;

        private EntryDetailsComparer(IEnumerable<string> details)
        {
            _details = details;
        }

        /// <summary>
        /// Copies the keys into a list; with no arguments only UserId is compared.
        /// </summary>
        public EntryDetailsComparer(params string[] details) : this(details.ToList())
        {
        }

        public bool Equals(TimelineEntry e1, TimelineEntry e2)
        {
            return e1.UserId == e2.UserId && DetailsEqual(e1, e2);
        }

        private bool DetailsEqual(TimelineEntry e1, TimelineEntry e2)
        {
            foreach (var detail in _details)
            {
                if (GetStringDetail(e1, detail) != GetStringDetail(e2, detail))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Starts at 17 and folds in UserId and each non-null detail text as hash * 23 + h, reading
        /// the same values that Equals compares.
        /// </summary>
        public int GetHashCode(TimelineEntry entry)
        {
            var hash = 17;

            if (entry.UserId != null)
            {
                hash = hash * 23 + entry.UserId.GetHashCode();
            }

            foreach (var detail in _details)
            {
                var detailValue = GetStringDetail(entry, detail);
                if (detailValue != null)
                {
                    hash = hash * 23 + detailValue.GetHashCode();
                }
            }

            return hash;
        }

        private static string GetStringDetail(TimelineEntry entry, string detail)
        {
            if (entry.Details.TryGetValue(detail, out object value))
            {
                return value?.ToString();
            }

            return null;
        }
    }
}
