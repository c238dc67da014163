// Stand-in for Ninject (not served): the fluent syntax Bind<T>().To<TImpl>()/ToSelf() and its scope.

using Ninject.Modules;

namespace Ninject.Syntax;

/// <summary>Chooses what a binding builds: <c>To&lt;TImpl&gt;()</c> or <c>ToSelf()</c>.</summary>
public interface IBindingToSyntax<T>
{
    IBindingInSyntax<T> To<TImplementation>()
        where TImplementation : T;

    IBindingInSyntax<T> ToSelf();
}

/// <summary>Chooses a binding's scope; a binding is transient unless told otherwise.</summary>
public interface IBindingInSyntax<T>
{
    /// <summary>One instance per binding, built on first request.</summary>
    void InSingletonScope();

    /// <summary>A new instance for each request (the default).</summary>
    void InTransientScope();
}

internal sealed class BindingBuilder<T> : IBindingToSyntax<T>, IBindingInSyntax<T>
{
    private readonly Binding _binding;

    public BindingBuilder(Binding binding)
    {
        _binding = binding;
    }

    public IBindingInSyntax<T> To<TImplementation>()
        where TImplementation : T
    {
        _binding.Implementation = typeof(TImplementation);
        return this;
    }

    public IBindingInSyntax<T> ToSelf()
    {
        _binding.Implementation = typeof(T);
        return this;
    }

    public void InSingletonScope()
    {
        _binding.IsSingleton = true;
    }

    public void InTransientScope()
    {
        _binding.IsSingleton = false;
    }
}
