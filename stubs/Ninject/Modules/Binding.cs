// Stand-in for Ninject (not served): one binding, a service type mapped to the type built for it.

namespace Ninject.Modules;

public sealed class Binding
{
    internal Binding(Type service)
    {
        Service = service;
    }

    /// <summary>The type requested from the kernel.</summary>
    public Type Service { get; }

    /// <summary>The type built for <see cref="Service"/>; null until To/ToSelf is called.</summary>
    public Type Implementation { get; internal set; }

    internal bool IsSingleton { get; set; }

    /// <summary>Declared with Rebind: replaces the bindings of <see cref="Service"/> loaded before it.</summary>
    internal bool IsRebind { get; set; }

    internal object SingletonLock { get; } = new object();

    internal object SingletonInstance { get; set; }
}
