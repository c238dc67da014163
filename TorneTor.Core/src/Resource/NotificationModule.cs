/*
 * Ninject bindings: one shared ClientToasts for IClientToasts, and a new ToastSender for each
 * IToastSender request.
 */
using TorneTor.Notification;
using Ninject.Modules;

namespace TorneTor.Resource
{
    public class NotificationModule : NinjectModule
    {
        public override void Load()
        {
            Bind<IClientToasts>().To<ClientToasts>().InSingletonScope();
            Bind<IToastSender>().To<ToastSender>();
        }
    }
}
