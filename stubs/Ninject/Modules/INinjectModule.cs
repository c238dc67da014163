// Stand-in for Ninject (not served): a module, a set of bindings a kernel loads at construction.

namespace Ninject.Modules;

public interface INinjectModule
{
    /// <summary>The bindings the module declared when it was loaded.</summary>
    IReadOnlyList<Binding> Bindings { get; }

    /// <summary>Called once by the kernel the module is given to.</summary>
    void OnLoad(IKernel kernel);
}
