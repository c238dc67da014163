// Stand-in for Ninject (not served): the resolution root, which builds a requested type.

using Ninject.Parameters;

namespace Ninject.Syntax;

public interface IResolutionRoot
{
    /// <summary>
    /// Resolves <paramref name="service"/>, passing <paramref name="parameters"/> to the constructor
    /// of the object built for it. Throws <see cref="ActivationException"/> when it cannot.
    /// </summary>
    object Get(Type service, params IParameter[] parameters);
}
