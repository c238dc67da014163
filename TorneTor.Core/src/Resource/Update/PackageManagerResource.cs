/*
 * Installs or updates the app from a package path through the Windows PackageManager. Any failure
 * reported in the deployment result becomes an exception.
 */
using log4net;

using Windows.Management.Deployment;

namespace TorneTor.Resource.Update;

public class PackageManagerResource : IPackageManagerResource
{
    private static readonly ILog _logger = LogManager.GetLogger(typeof (PackageManagerResource));

    public async Task UpdateAppFromPackageAsync(string packagePath, DeploymentOptions deploymentOptions)
    {
        _logger.Info("Installing package from '" + packagePath + "'");
        PackageManager packageManager = new PackageManager();
        DeploymentResult result = await packageManager.AddPackageAsync(new Uri(packagePath), null, deploymentOptions);
        // A non-null ExtendedErrorCode marks a failed deployment; it becomes the inner exception,
        // with ErrorText in the message.
        if (result.ExtendedErrorCode != null)
        {
            throw new InvalidOperationException("Installing package from '" + packagePath + "' failed: " + result.ErrorText, result.ExtendedErrorCode);
        }
    }
}
