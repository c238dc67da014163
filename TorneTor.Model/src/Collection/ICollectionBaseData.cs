/*
 * Shared entity data of a collection, including its folder flag.
 */
namespace TorneTor.Model.Collection;

public interface ICollectionBaseData : IRemoteLocationData
{
    bool Shared { get; }

    bool HasFolders { get; }
}
