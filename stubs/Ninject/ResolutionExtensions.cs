// Stand-in for Ninject (not served): the generic Get<T>() extension on a resolution root.

using Ninject.Parameters;
using Ninject.Syntax;

namespace Ninject;

public static class ResolutionExtensions
{
    /// <summary>
    /// Resolves <typeparamref name="T"/>; throws <see cref="ActivationException"/> when it cannot.
    /// </summary>
    public static T Get<T>(this IResolutionRoot root, params IParameter[] parameters)
    {
        ArgumentNullException.ThrowIfNull(root);
        return (T)root.Get(typeof(T), parameters);
    }
}
