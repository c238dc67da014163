namespace TorneTor.Tests.Support;

/// <summary>
/// Tests that change the engine's static state (registry, data paths, UI hooks, the server
/// settings) run in this collection, one after the other, with the one server stand-in.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class EngineCollection : ICollectionFixture<ServerFixture>
{
    public const string Name = "Engine";
}
