// Stand-in for Ninject (not served): a value handed to the constructor of the object being resolved.

namespace Ninject.Parameters;

public interface IParameter
{
    /// <summary>The constructor parameter name this value is for.</summary>
    string Name { get; }

    object Value { get; }
}
