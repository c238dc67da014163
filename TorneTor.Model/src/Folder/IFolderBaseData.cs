using TorneTor.Model.Right;

namespace TorneTor.Model.Folder;

public interface IFolderBaseData : IRemoteLocationData
{
    bool Shared { get; }

    /// <summary>
    /// Id of the collection the folder belongs to.
    /// </summary>
    string Collection { get; }

    /// <summary>
    /// Null when it is not known whether the folder has subfolders.
    /// </summary>
    bool? HasSubfolders { get; }

    /// <summary>
    /// Non-null when the folder has a public link.
    /// </summary>
    string Link { get; }

    RightInfo[] Rights { get; }
}
