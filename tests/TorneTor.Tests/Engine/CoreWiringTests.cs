/*
 * Checks that the engine's own modules resolve ICore to Core once the database has been
 * initialized.
 */
using TorneTor.Resource.Persistence;
using TorneTor.Tests.Support;

namespace TorneTor.Tests.Engine;

[Collection(EngineCollection.Name)]
public class CoreWiringTests
{
    [Fact]
    public async Task TheEngineResolvesFromItsOwnModulesOverAnInitializedDatabase()
    {
        using var engine = new TestKernel();
        await engine.Get<IPersistenceResource>().InitializeDbPersistenceAsync(engine.DatabasePath, CancellationToken.None);

        Assert.IsType<Core>(engine.Get<ICore>());
    }
}
