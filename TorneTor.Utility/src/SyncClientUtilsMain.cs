/*
 * Serves as the program entry point. It configures log4net from the utility.log.config file whose
 * path PropertyUtils resolves, builds a Ninject kernel from the nested module, resolves
 * SyncClientUtils and returns its exit code. Logging is set up first so that output from the
 * commands goes to the configured appenders.
 */
using TorneTor.CloudFileSystem;
using TorneTor.CloudFileSystem.Resource;
using TorneTor.Config;
using TorneTor.FileSystem.Local;
using TorneTor.FileSystem.Util;
using TorneTor.Resource;
using TorneTor.Resource.Settings;
using TorneTor.Utility.Resource;
using TorneTor.Utils;
using log4net.Config;
using Ninject;
using Ninject.Modules;
using System.IO;

namespace TorneTor.Utility;
internal class SyncClientUtilsMain
{
    private const string LOG_CONFIG_FILE_NAME = "utility.log.config";

    private static async Task<int> Main(string[] args)
    {
        XmlConfigurator.Configure(new FileInfo(PropertyUtils.GetConfigFilePath(LOG_CONFIG_FILE_NAME)));

        var kernel = SetupServices();
        var utils = kernel.Get<SyncClientUtils>();

        // CancellationToken.None means nothing here can cancel a running command.
        return await utils.RunAsync(args, CancellationToken.None);
    }

    private static IKernel SetupServices()
    {
        return new StandardKernel(new UtilityModule());
    }

    /// <summary>
    /// Binds the commands, the root runner and their dependencies. This gives Ninject what it needs
    /// to construct SyncClientUtils with both commands.
    /// </summary>
    private class UtilityModule : NinjectModule
    {
        public override void Load()
        {
            Bind<SyncClientUtils>().ToSelf();
            Bind<PrintEncryptedStringCommand>().ToSelf();
            Bind<UnregisterProviderCommand>().ToSelf();
            Bind<IConstantsResource>().To<ConstantsResource>();
            Bind<ITimeResource>().To<TimeResource>();
            // File-system event tracking is replaced by the no-op implementation for this tool.
            Bind<IExpectedFileSystemEvents>().To<NoopExpectedFileSystemEvents>();
            Bind<IFileUtils>().To<FileUtils>();
            Bind<IStorageProviderResource>().To<StorageProviderResource>();
            // Singleton scope gives every consumer resolved from this kernel the same cloud file
            // system instance.
            Bind<ITorneTorCloudFileSystem>().To<TorneTorCloudFileSystem>().InSingletonScope();
            Bind<IWindowsIdentityResource>().To<WindowsIdentityResource>();
            Bind<IDataProtectionUtils>().To<DataProtectionUtils>();
        }
    }
}
