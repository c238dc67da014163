using TorneTor.Model.Collection;
using TorneTor.Model.Registry;
using TorneTor.Model.Right;
using TorneTor.Utils;

namespace TorneTor.Rest.Clients.Collections;

public class Collection : ICollectionBaseData
{
    public string Id { get; set; }

    public string Name { get; set; }

    /// <summary>
    /// User id of the owner.
    /// </summary>
    public string Owner { get; set; }

    public bool Shared { get; set; }

    public bool HasFolders { get; set; }

    public bool Archived { get; set; }

    public DateTime? ArchivedDate { get; set; }

    public bool Audited { get; set; }

    public bool IsIntelligent { get; set; }

    /// <summary>
    /// The collection is audited and the acting user has not opted in yet.
    /// </summary>
    public bool NeedToOptIn { get; set; }

    /// <summary>
    /// The acting user's right.
    /// </summary>
    public RegistryRight Right { get; set; }

    public RightInfo[] Rights { get; set; }

    /// <summary>
    /// The registry status flags the collection's state gives its entry.
    /// </summary>
    public RegistryStatus RegistryStatus =>
        (Shared ? RegistryStatus.Shared : RegistryStatus.NONE)
        | (Archived ? RegistryStatus.ARCHIVED : RegistryStatus.NONE)
        | (Audited ? RegistryStatus.Audited : RegistryStatus.NONE);

    public string LogName => $"'{Obfuscator.Path(Name)}' ({Id})";
}
