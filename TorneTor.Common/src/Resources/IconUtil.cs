/*
 * Builds paths to the resource DLL under the packaged local data folder, either bare or with ',-N'
 * appended, N being the icon index.
 */
namespace TorneTor.Resources;

using System.IO;

using TorneTor.Config;

public static class IconUtil
{
    public static string GetIconResourcePath()
    {
        return Path.Combine(Constants.PackagedLocalDataPath, Constants.ResourceAssemblyName + ".dll");
    }

    public static string GetIconResourcePath(IconResourceIndex iconIndex)
    {
        return Path.Combine(Constants.PackagedLocalDataPath, $"{Constants.ResourceAssemblyName}.dll,-{(int)iconIndex}");
    }
}
