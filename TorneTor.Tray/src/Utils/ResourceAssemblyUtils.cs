/*
 * Copies the resource assembly DLL from the install directory into the packaged local data folder.
 * The folder is created first if needed.
 */
using TorneTor.Common.Utils;
using TorneTor.Config;

using System.IO;

namespace TorneTor.Tray.Utils
{
    public class ResourceAssemblyUtils : IResourceAssemblyUtils
    {
        public void ExtractResourceAssembly()
        {
            string sourcePath = Path.Combine(PathUtils.GetInstallDir(),
                                             $"{Constants.ResourceAssemblyName}.dll");

            string destPath = Path.Combine(Constants.PackagedLocalDataPath,
                                           $"{Constants.ResourceAssemblyName}.dll");

            if (!Directory.Exists(Constants.PackagedLocalDataPath))
            {
                // CreateDirectory also creates any missing parent folders.
                Directory.CreateDirectory(Constants.PackagedLocalDataPath);
            }

            // Overwrite is enabled, so repeated calls replace an existing copy. A missing source
            // file throws.
            File.Copy(sourcePath, destPath, true);
        }
    }
}
