using TorneTor.Model.Folder;
using TorneTor.Model.Registry;
using TorneTor.Model.Right;
using TorneTor.Utils;

namespace TorneTor.Rest.Clients.Folders;

public class Folder : IFolderBaseData
{
    public string Id { get; set; }

    public string Name { get; set; }

    /// <summary>
    /// Id of the collection the folder belongs to; null for a folder outside collections.
    /// </summary>
    public string Collection { get; set; }

    /// <summary>
    /// Id of the parent folder; "none" at the top of its collection.
    /// </summary>
    public string Parent { get; set; }

    /// <summary>
    /// Ids of the ancestors, topmost first.
    /// </summary>
    public List<string> Path { get; set; }

    public string Owner { get; set; }

    public bool? HasSubfolders { get; set; }

    public bool Shared { get; set; }

    public string Link { get; set; }

    /// <summary>
    /// The acting user's right.
    /// </summary>
    public RegistryRight Right { get; set; }

    public RightInfo[] Rights { get; set; }

    /// <summary>
    /// The users the folder is shared with.
    /// </summary>
    public VisibleItems Users { get; set; }

    /// <summary>
    /// The groups the folder is shared with; an id starting with ALL_USERS_ stands for every user
    /// of the tenant.
    /// </summary>
    public VisibleItems Groups { get; set; }

    public string LogName => $"'{Obfuscator.Path(Name)}' ({Id})";
}
