/*
 * Binds Core and several utility interfaces to their implementations in the Ninject kernel.
 */
using TorneTor.Utils;
using Ninject.Modules;

namespace TorneTor
{
    public class CoreModule : NinjectModule
    {
        /// <summary>
        /// Loads the module into the kernel.
        /// </summary>
        public override void Load()
        {
            // Singleton scope makes StartAsync and Stop act on one shared Core; the utility
            // bindings below are transient.
            Bind<ICore>().To<Core>().InSingletonScope();

            // Utils
            Bind<ILogUtils>().To<LogUtils>();
            Bind<IProcessUtils>().To<ProcessUtils>();
            Bind<IDataProtectionUtils>().To<DataProtectionUtils>();
            Bind<IProxySettingsUtils>().To<ProxySettingsUtils>();
        }
    }
}
