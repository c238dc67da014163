/*
 * Checks ResolverUtils.SafeGet on a Ninject kernel with no bindings and on a null root.
 */
using Ninject;
using Ninject.Syntax;
using TorneTor.Resource.Update;
using TorneTor.Utils;

namespace TorneTor.Tests.Model;

public class ResolverUtilsTests
{
    [Fact]
    public void AnUnresolvableTypeGivesNullAndANullRootThrowsForResolutionRoot()
    {
        IResolutionRoot kernel = new StandardKernel();

        // With no binding for the interface, SafeGet returns null instead of throwing, both as an
        // extension and as a static call.
        Assert.Null(kernel.SafeGet<IUpdateResource>());
        Assert.Null(ResolverUtils.SafeGet<IUpdateResource>(kernel));
        Assert.Null(kernel.SafeGet(null));

        var e = Assert.Throws<ArgumentNullException>(() => ResolverUtils.SafeGet<IUpdateResource>(null));
        Assert.Equal("resolutionRoot", e.ParamName);
    }
}
