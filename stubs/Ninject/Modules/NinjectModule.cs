// Stand-in for Ninject (not served): the base class of the project's modules; Load() declares bindings
// with Bind<T>(), or with Rebind<T>() to replace the bindings of T loaded before (a test's stand-ins).

using Ninject.Syntax;

namespace Ninject.Modules;

public abstract class NinjectModule : INinjectModule
{
    private readonly List<Binding> _bindings = new List<Binding>();

    /// <summary>The kernel this module was loaded into; null before that.</summary>
    public IKernel Kernel { get; private set; }

    public IReadOnlyList<Binding> Bindings => _bindings;

    /// <summary>Declares the module's bindings with <see cref="Bind{TService}"/>.</summary>
    public abstract void Load();

    public void OnLoad(IKernel kernel)
    {
        ArgumentNullException.ThrowIfNull(kernel);
        if (Kernel != null)
        {
            throw new InvalidOperationException($"Module {GetType().Name} is already loaded into a kernel.");
        }
        Kernel = kernel;
        Load();
    }

    /// <summary>Starts a binding for <typeparamref name="TService"/>; transient unless a scope is given.</summary>
    protected IBindingToSyntax<TService> Bind<TService>()
    {
        var binding = new Binding(typeof(TService));
        _bindings.Add(binding);
        return new BindingBuilder<TService>(binding);
    }

    /// <summary>
    /// Like <see cref="Bind{TService}"/>, but first removes every binding of
    /// <typeparamref name="TService"/> loaded before this one (from earlier modules or earlier in
    /// this one), as Ninject's Rebind does. Used by a module loaded after the program's modules
    /// to replace one of their bindings, e.g. a test's stand-in for a host seam.
    /// </summary>
    protected IBindingToSyntax<TService> Rebind<TService>()
    {
        var binding = new Binding(typeof(TService)) { IsRebind = true };
        _bindings.Add(binding);
        return new BindingBuilder<TService>(binding);
    }
}
