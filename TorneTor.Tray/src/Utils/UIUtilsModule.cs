/*
 * Registers the UI utility interfaces with their implementations in Ninject.
 */
using TorneTor.Tray.Resource;
using Ninject.Modules;


namespace TorneTor.Tray.Utils
{
    public sealed class UIUtilsModule : NinjectModule
    {
        public override void Load()
        {
            // No scope is given, so Ninject's transient default creates a new instance on each
            // resolution.
            Bind<IWPFUtils>().To<WPFUtils>();
            Bind<IEventArgsConverter>().To<EventArgsConverter>();
            Bind<IKeyboardResource>().To<KeyboardResource>();
            Bind<IResourceAssemblyUtils>().To<ResourceAssemblyUtils>();
        }
    }
}
