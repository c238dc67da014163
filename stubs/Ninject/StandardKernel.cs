// Stand-in for Ninject (not served): the kernel; loads modules and builds objects by constructor injection.
// Overrides: a later module's Rebind<T>() replaces the bindings of T loaded before it; two Bind<T>() throw on resolve.

using System.Reflection;
using Ninject.Modules;
using Ninject.Parameters;
using Ninject.Syntax;

namespace Ninject;

/// <summary>
/// Loads the given modules in order, then resolves types. A service bound twice throws when it is
/// resolved, as in Ninject; a module overrides an earlier module's binding only explicitly, with
/// <c>Rebind&lt;T&gt;()</c> (how a test kernel puts stand-ins in place of host seams after the
/// program's modules). A bound service builds its binding's target
/// (once per binding in singleton scope, else on every request); an unbound concrete class is built
/// transiently; <see cref="IKernel"/> and <see cref="IResolutionRoot"/> are the kernel itself.
/// Constructor parameters are resolved the same way, except those named by an <see cref="IParameter"/>
/// given to <see cref="Get"/>, which apply to the requested object only.
/// </summary>
public class StandardKernel : IKernel
{
    private readonly List<INinjectModule> _modules = new List<INinjectModule>();
    private readonly Dictionary<Type, List<Binding>> _bindings = new Dictionary<Type, List<Binding>>();

    public StandardKernel(params INinjectModule[] modules)
    {
        foreach (INinjectModule module in modules ?? Array.Empty<INinjectModule>())
        {
            ArgumentNullException.ThrowIfNull(module, nameof(modules));
            module.OnLoad(this);
            _modules.Add(module);
            foreach (Binding binding in module.Bindings)
            {
                if (!_bindings.TryGetValue(binding.Service, out List<Binding> list))
                {
                    list = new List<Binding>();
                    _bindings.Add(binding.Service, list);
                }
                if (binding.IsRebind)
                {
                    list.Clear();
                }
                list.Add(binding);
            }
        }
    }

    public IEnumerable<INinjectModule> GetModules()
    {
        return _modules.ToArray();
    }

    public object Get(Type service, params IParameter[] parameters)
    {
        ArgumentNullException.ThrowIfNull(service);
        return Resolve(service, null, parameters ?? Array.Empty<IParameter>(), new List<Step>());
    }

    /// <summary>One link of the chain being resolved, for cycle detection and error messages.</summary>
    private readonly record struct Step(Type Service, string Parameter);

    private object Resolve(Type service, string parameter, IParameter[] parameters, List<Step> path)
    {
        if (service == typeof(IKernel) || service == typeof(IResolutionRoot))
        {
            return this;
        }
        bool cyclic = path.Any(o => o.Service == service);
        path.Add(new Step(service, parameter));
        try
        {
            if (cyclic)
            {
                throw new ActivationException($"Cyclic dependency: {Describe(path)}.");
            }
            Binding binding = FindBinding(service, path);
            if (binding == null)
            {
                if (!IsBuildable(service))
                {
                    throw new ActivationException(
                        $"Cannot resolve {Describe(path)}: {Name(service)} has no binding and is not a concrete class the kernel can build.");
                }
                return Build(service, parameters, path);
            }
            if (!binding.IsSingleton)
            {
                return Build(binding.Implementation, parameters, path);
            }
            lock (binding.SingletonLock)
            {
                return binding.SingletonInstance ??= Build(binding.Implementation, parameters, path);
            }
        }
        finally
        {
            path.RemoveAt(path.Count - 1);
        }
    }

    private Binding FindBinding(Type service, List<Step> path)
    {
        if (!_bindings.TryGetValue(service, out List<Binding> list))
        {
            return null;
        }
        if (list.Count > 1)
        {
            throw new ActivationException($"Cannot resolve {Describe(path)}: {Name(service)} has {list.Count} bindings.");
        }
        Binding binding = list[0];
        if (binding.Implementation == null)
        {
            throw new ActivationException($"Cannot resolve {Describe(path)}: the binding of {Name(service)} has no To<T>() or ToSelf().");
        }
        if (!IsBuildable(binding.Implementation))
        {
            throw new ActivationException(
                $"Cannot resolve {Describe(path)}: {Name(service)} is bound to {Name(binding.Implementation)}, which is not a concrete class.");
        }
        return binding;
    }

    private object Build(Type type, IParameter[] parameters, List<Step> path)
    {
        ConstructorInfo constructor = SelectConstructor(type, parameters, path);
        ParameterInfo[] infos = constructor.GetParameters();
        var arguments = new object[infos.Length];
        for (int i = 0; i < infos.Length; i++)
        {
            ParameterInfo info = infos[i];
            IParameter given = parameters.FirstOrDefault(o => o != null && o.Name == info.Name);
            if (given == null)
            {
                // Given parameters are for the requested object only, not for its dependencies.
                arguments[i] = Resolve(info.ParameterType, info.Name, Array.Empty<IParameter>(), path);
            }
            else if (given.Value == null || info.ParameterType.IsInstanceOfType(given.Value))
            {
                arguments[i] = given.Value;
            }
            else
            {
                throw new ActivationException(
                    $"Cannot resolve {Describe(path)}: the argument '{info.Name}' is a {Name(given.Value.GetType())}, not a {Name(info.ParameterType)}.");
            }
        }
        // Exceptions thrown by the constructor itself reach the caller unchanged.
        return constructor.Invoke(BindingFlags.DoNotWrapExceptions, null, arguments, null);
    }

    /// <summary>
    /// As Ninject: the constructor marked [Inject], else the one with the most parameters that can
    /// all be resolved (bound, a buildable class, the kernel, or given by name); when none can,
    /// the longest, so that resolving its parameters reports what is missing.
    /// </summary>
    private ConstructorInfo SelectConstructor(Type type, IParameter[] parameters, List<Step> path)
    {
        ConstructorInfo[] constructors = type.GetConstructors();
        ConstructorInfo[] marked = constructors.Where(o => o.IsDefined(typeof(InjectAttribute), false)).ToArray();
        if (marked.Length == 1)
        {
            return marked[0];
        }
        if (marked.Length > 1)
        {
            throw new ActivationException($"Cannot resolve {Describe(path)}: {Name(type)} has several constructors marked [Inject].");
        }
        if (constructors.Length == 0)
        {
            throw new ActivationException($"Cannot resolve {Describe(path)}: {Name(type)} has no public constructor.");
        }
        ConstructorInfo[] candidates = constructors
            .Where(o => o.GetParameters().All(p => IsResolvable(p, parameters)))
            .ToArray();
        if (candidates.Length == 0)
        {
            candidates = constructors;
        }
        int most = candidates.Max(o => o.GetParameters().Length);
        ConstructorInfo[] longest = candidates.Where(o => o.GetParameters().Length == most).ToArray();
        if (longest.Length > 1)
        {
            throw new ActivationException(
                $"Cannot resolve {Describe(path)}: {Name(type)} has several public constructors with {most} parameters; mark one [Inject].");
        }
        return longest[0];
    }

    private bool IsResolvable(ParameterInfo info, IParameter[] parameters)
    {
        return parameters.Any(o => o != null && o.Name == info.Name)
            || info.ParameterType == typeof(IKernel)
            || info.ParameterType == typeof(IResolutionRoot)
            || _bindings.ContainsKey(info.ParameterType)
            || IsBuildable(info.ParameterType);
    }

    /// <summary>A class the kernel can build by calling a constructor (not strings, arrays or delegates).</summary>
    private static bool IsBuildable(Type type)
    {
        return type.IsClass
            && !type.IsAbstract
            && !type.ContainsGenericParameters
            && !type.IsArray
            && type != typeof(string)
            && !typeof(Delegate).IsAssignableFrom(type);
    }

    private static string Describe(List<Step> path)
    {
        return string.Join(" -> ", path.Select(o => o.Parameter == null ? Name(o.Service) : $"{Name(o.Service)} (parameter '{o.Parameter}')"));
    }

    private static string Name(Type type)
    {
        if (!type.IsGenericType)
        {
            return type.Name;
        }
        string name = type.Name;
        int tick = name.IndexOf('`');
        return (tick < 0 ? name : name.Substring(0, tick)) + "<" + string.Join(", ", type.GetGenericArguments().Select(Name)) + ">";
    }
}
