/*
 * Plain data holder for a collection's id, name, sharing, folder and archive flags and the user's
 * right, exposed through ICollectionBaseData. LogName quotes the trimmed name, formatted by a
 * Utils path helper, and appends the id. A null Name gives a null CleanName.
 */
using TorneTor.Model;
using TorneTor.Model.Collection;
using TorneTor.Model.Registry;
using TorneTor.Utils;

namespace TorneTor.Persistence.Registry
{
    public class OfflineCollectionData : ICollectionBaseData
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public bool Shared { get; set; }

        public bool HasFolders { get; set; }

        public bool Archived { get; set; }

        public RegistryRight Right { get; set; }

        public string LogName => $"'{Obfuscator.Path(CleanName)}' ({Id})";

        public string CleanName => Name?.Trim();
    }
}
