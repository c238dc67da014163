/*
 * Holds the working state for deleting one sync location. This is its registry entry and full
 * path, a rename from that path to an obsolete path when the directory exists locally, and the
 * paths found to have un-synced changes.
 */
using System.Collections.Generic;
using System.Linq;
using TorneTor.Persistence.Registry;
using TorneTor.Utils;
using TorneTor.FileSystem.Util;

namespace TorneTor.Resource.Location
{
    public class LocationDeletion
    {
        public bool HasUnSyncedChanges => UnSyncedChanges.Count != 0;
        public RegistryEntry LocationEntry { get; private set; }
        public string FullLocationPath { get; }
        private string TenantIntermediatePath { get; }
        public Dictionary<string, string> DirectoryRenames { get; } = new Dictionary<string, string>();
        private List<string> UnSyncedChanges { get; } = new List<string>();

        public LocationDeletion(RegistryEntry locationEntry, string fullPath, bool existsLocally)
        {
            LocationEntry = locationEntry;
            FullLocationPath = fullPath;
            // When the location is absent locally, DirectoryRenames stays empty and
            // TenantIntermediatePath stays null.
            if (!existsLocally)
            {
                return;
            }

            var obsoletePath = FileNameUtils.GetObsoletePath(FullLocationPath);
            TenantIntermediatePath = obsoletePath;

            DirectoryRenames.Add(FullLocationPath, obsoletePath);
        }

        public void AddUnSyncedChanges(IEnumerable<string> unSyncedChanges)
        {
            UnSyncedChanges.AddRange(unSyncedChanges);
        }

        public IEnumerable<string> GetUnSyncedChangesFromIntermediateDirectory()
        {
            // Maps recorded paths into the renamed directory, so the results are valid only after
            // the rename; for example, <full>/a.txt becomes <obsolete>/a.txt.
            return UnSyncedChanges.Select(o => o.Replace(FullLocationPath, TenantIntermediatePath));
        }
    }
}
