using Ninject;
using TorneTor.Tests.Support;
using TorneTor.Tray;
using TorneTor.Tray.Notification;
using TorneTor.Tray.Utils;
using TorneTor.Tray.Windows;
using TorneTor.Tray.Windows.Main;
using TorneTor.Tray.Windows.Tray;

namespace TorneTor.Tests.Tray;

/// <summary>
/// The kernel App builds, without the tray's UI modules (UIModule, UIUtilsModule bind WPF types,
/// which Linux cannot load): AppModule and the engine's modules, with the host seams of the tests.
/// </summary>
[Collection(EngineCollection.Name)]
public class AppCoreWiringTests
{
    [Fact]
    public void EveryDependencyOfAppCoreButTheUISideResolves()
    {
        using var engine = new TestKernel(new AppModule());
        Type[] uiSide = [typeof(IWindowManager), typeof(ITrayIcon), typeof(ISyncEventTracker), typeof(IAppNotifications), typeof(IResourceAssemblyUtils)];

        foreach (var parameter in typeof(AppCore).GetConstructors().Single().GetParameters().Where(p => !uiSide.Contains(p.ParameterType)))
        {
            Assert.NotNull(engine.Kernel.Get(parameter.ParameterType));
        }
    }
}
