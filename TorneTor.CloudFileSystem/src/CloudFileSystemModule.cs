/*
 * Ninject bindings: one shared cloud file system per kernel, and a new storage provider resource
 * for each injection.
 */
using Ninject.Modules;

namespace TorneTor.CloudFileSystem {
	public class CloudFileSystemModule : NinjectModule
	{
		public override void Load()
		{
			Bind<ITorneTorCloudFileSystem>().To<TorneTorCloudFileSystem>().InSingletonScope();
			Bind<Resource.IStorageProviderResource>().To<Resource.StorageProviderResource>();
		}
	}
}
