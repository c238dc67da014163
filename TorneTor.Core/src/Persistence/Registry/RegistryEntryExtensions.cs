/*
 * Updates registry entries in place: renaming keeps an entry in its current parent directory while
 * resetting its name, display name and path together. The ActivateChangeTracking overloads turn on
 * tracking for single, awaited or sequenced entries and return them for chaining.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TorneTor.FileSystem.Util;
using TorneTor.Model.Registry;

namespace TorneTor.Persistence.Registry
{
    public static class RegistryEntryExtensions
    {
        public static void SetNameAndPath(this RegistryEntry entry, string parentDir, string name)
        {
            // Name and display name get the same value, so FilePath ends in it; parentDir "a" and
            // name "b" give FilePath "a/b" with the platform's separator.
            UpdateEntry(entry, parentDir, name, name);
        }

        public static void Rename(this RegistryEntry entry, string newName)
        {
            // The parent comes from the old FilePath, so only the last segment changes; files and
            // directories are cleaned by different rules.
            if (entry.FileType.IsFileRepresentation())
            {
                SetNameAndPath(entry, Path.GetDirectoryName(entry.FilePath), FileNameUtils.RemoveFileIllegalCharacters(newName));
            }
            else
            {
                SetNameAndPath(entry, Path.GetDirectoryName(entry.FilePath), FileNameUtils.RemoveDirectoryIllegalCharacters(newName));
            }
        }

        public static string GetUniquifiedName(this RegistryEntry entry, uint attempt = 0)
        {
            // Id is used only when BackendId is null.
            return NameResolverUtils.GetUniquifiedName(entry.FileName, entry.BackendId ?? entry.Id, attempt);
        }

        private static void UpdateEntry(RegistryEntry entry, string parentDir, string name, string displayName)
        {
            entry.FileName = name;
            entry.DisplayName = displayName;
            entry.FilePath = Path.Combine(parentDir, displayName);
        }


        public static RegistryEntry ActivateChangeTracking(this RegistryEntry entry)
        {
            // Null passes through unchanged, so an empty lookup can still be chained.
            if (entry != null)
            {
                entry.IsTrackingChanges = true;
            }
            return entry;
        }

        public static async Task<RegistryEntry> ActivateChangeTracking(this Task<RegistryEntry> entryTask) {
            return (await entryTask).ActivateChangeTracking();
        }

        public static IEnumerable<RegistryEntry> ActivateChangeTracking(this IEnumerable<RegistryEntry> entries) {
            // Select is lazy: flags are set only when the result is enumerated, and again on each
            // enumeration.
            return entries.Select(entry => entry.ActivateChangeTracking());
        }

        public static Task<IEnumerable<RegistryEntry>> ActivateChangeTracking(this Task<IEnumerable<RegistryEntry>> entries) {
            return entries.SelectAsync(entry => entry.ActivateChangeTracking());
        }
    }
}
