/*
 * Declares updating the app from a package file using Windows deployment options.
 */
using Windows.Management.Deployment;

namespace TorneTor.Resource.Update;

public interface IPackageManagerResource
{
    Task UpdateAppFromPackageAsync(string packagePath, DeploymentOptions deploymentOptions);
}
