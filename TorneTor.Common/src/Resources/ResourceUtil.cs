/*
 * Builds paths to a resource DLL in the packaged local data folder, with an optional icon index,
 * and copies that DLL there from the install directory.
 */
using System.IO;
using System.Runtime.CompilerServices;
using TorneTor.Common.Utils;
using TorneTor.Config;

namespace TorneTor.Resources;

public static class ResourceUtil
{
    public static string GetIconResourcePath()
    {
        return Path.Combine(Constants.PackagedLocalDataPath, Constants.ResourceAssemblyName + ".dll");
    }

    public static string GetIconResourcePath(IconResourceIndex iconIndex)
    {
        // Appends ",-" and the enum's integer value, so an index of 3 yields a path ending
        // "dll,-3".
        return Path.Combine(Constants.PackagedLocalDataPath, Constants.ResourceAssemblyName + ".dll" + ",-" + (int) iconIndex);
    }

    public static void ExtractResourceAssembly()
    {
        var srcPath = Path.Combine(PathUtils.GetInstallDir(), Constants.ResourceAssemblyName + ".dll");
        var dstPath = Path.Combine(Constants.PackagedLocalDataPath, Constants.ResourceAssemblyName + ".dll");

        if (!Directory.Exists(Constants.PackagedLocalDataPath))
        {
            Directory.CreateDirectory(Constants.PackagedLocalDataPath);
        }

        // Overwrites any earlier copy.
        File.Copy(srcPath, dstPath, true);
    }
}
