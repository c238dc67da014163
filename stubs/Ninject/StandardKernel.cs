// Stand-in for Ninject (not served): the kernel; loads modules and builds objects by constructor injection.

using System.Reflection;
using Ninject.Modules;
using Ninject.Parameters;
using Ninject.Syntax;

namespace Ninject;

/// <summary>
/// Loads the given modules, then resolves types: a bound service builds its binding's target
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
        ConstructorInfo constructor = SelectConstructor(type, path);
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

    private static ConstructorInfo SelectConstructor(Type type, List<Step> path)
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
        int most = constructors.Max(o => o.GetParameters().Length);
        ConstructorInfo[] longest = constructors.Where(o => o.GetParameters().Length == most).ToArray();
        if (longest.Length > 1)
        {
            throw new ActivationException(
                $"Cannot resolve {Describe(path)}: {Name(type)} has several public constructors with {most} parameters; mark one [Inject].");
        }
        return longest[0];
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
