/*
 * Registers the tray app's Ninject bindings: AppCore and the app mutex resource as singletons, and
 * the remaining tray resources as default, transient mappings to their implementations.
 */
using TorneTor.Resource;
using TorneTor.Tray.Theme;
using TorneTor.Tray.Resource;
using TorneTor.Tray.Utils;
using TorneTor.Tray.Windows;
using TorneTor.Tray.Windows.Main;
using TorneTor.Tray.Windows.Settings;
using TorneTor.Tray.Windows.Tray;
using TorneTor.Tray.Windows.Update;
using Ninject.Modules;

namespace TorneTor.Tray
{
    public sealed class AppModule : NinjectModule
    {
        public override void Load()
        {
            // One shared instance keeps the shutdown flag and token sources common to every
            // handler that resolves it.
            Bind<AppCore>().ToSelf().InSingletonScope();

            Bind<IThemeManager>().To<ThemeManager>();

            Bind<ISessionEndResource>().To<SessionEndResource>();
            Bind<ICoreShellConnectionResource>().To<CoreShellConnectionResource>();
            Bind<ISyncDirSelectionResource>().To<SyncDirSelectionResource>();
            Bind<IAdditionalAppArgsResource>().To<AdditionalAppArgsResource>();

            // A singleton, so the instance that created the mutex is the same one AppCore later
            // releases.
            Bind<IAppMutexResource>().To<AppMutexResource>().InSingletonScope();
        }
    }
}
