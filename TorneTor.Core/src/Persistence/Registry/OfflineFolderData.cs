/*
 * Data holder for a folder's id, name, sharing flag, owning collection, link and rights, exposed
 * through IFolderBaseData. Shared, Collection, HasSubfolders and Right are init-only, while Id,
 * Name, Link and Rights stay writable after construction. LogName quotes the trimmed name with the
 * id.
 */
using TorneTor.Model;
using TorneTor.Model.Folder;
using TorneTor.Model.Right;
using TorneTor.Model.Registry;
using TorneTor.Utils;

namespace TorneTor.Persistence.Registry
{
    public class OfflineFolderData : IFolderBaseData
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public bool Shared { get; init; }

        public string Collection { get; init; }

        public bool? HasSubfolders { get; init; }

        public string Link { get; set; }

        public RegistryRight Right { get; init; }

        public RightInfo[] Rights { get; set; }

        public string LogName => $"'{Obfuscator.Path(CleanName)}' ({Id})";

        public string CleanName => Name?.Trim();
    }
}
