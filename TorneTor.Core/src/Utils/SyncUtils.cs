using TorneTor.FileSystem.Util;
using TorneTor.Model;

namespace TorneTor.Utils;

public static class SyncUtils
{
    /// <summary>
    /// A tenant, collection or folder can have a place in the sync folder only under a valid file
    /// name.
    /// </summary>
    public static bool CanBeSynced(this IRemoteLocationData location)
    {
        return FileNameUtils.IsValidName(location.CleanName());
    }
}
