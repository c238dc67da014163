// Stand-in for Ninject (not served): a constructor argument given by parameter name (ignored if no parameter has it).

namespace Ninject.Parameters;

public class ConstructorArgument : IParameter
{
    public ConstructorArgument(string name, object value)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        Name = name;
        Value = value;
    }

    public string Name { get; }

    public object Value { get; }
}
