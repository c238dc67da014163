// Stand-in for Ninject (not served): marks the constructor the kernel uses to build a class.

namespace Ninject;

/// <summary>
/// Marks the constructor the kernel calls. Without it, the kernel takes the public constructor
/// with the most parameters.
/// </summary>
[AttributeUsage(AttributeTargets.Constructor, AllowMultiple = false, Inherited = false)]
public sealed class InjectAttribute : Attribute
{
}
