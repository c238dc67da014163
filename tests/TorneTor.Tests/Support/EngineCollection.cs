namespace TorneTor.Tests.Support;

/// <summary>
/// Tests that change the engine's static state (registry, data paths, UI hooks) run in this
/// collection, one after the other.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class EngineCollection
{
    public const string Name = "Engine";
}
