// Stand-in for Ninject (not served): the error thrown when the kernel cannot build a requested type.

namespace Ninject;

/// <summary>
/// Thrown when a service cannot be resolved: no binding and not a concrete class, a constructor
/// parameter nothing can supply, an ambiguous binding or constructor, or a dependency cycle.
/// </summary>
public class ActivationException : Exception
{
    public ActivationException(string message)
        : base(message)
    {
    }
}
