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
            // A single Core instance is shared, so StartAsync and Stop act on the same services.
            Bind<ICore>().To<Core>().InSingletonScope();
        }
    }
}
