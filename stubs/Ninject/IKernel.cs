// Stand-in for Ninject (not served): the kernel interface, a resolution root that also lists its modules.

using Ninject.Modules;
using Ninject.Syntax;

namespace Ninject;

/// <summary>
/// A kernel built from modules. It resolves <see cref="IKernel"/> and <see cref="IResolutionRoot"/>
/// to itself.
/// </summary>
public interface IKernel : IResolutionRoot
{
    /// <summary>The modules loaded into this kernel, in the order they were given.</summary>
    IEnumerable<INinjectModule> GetModules();
}
