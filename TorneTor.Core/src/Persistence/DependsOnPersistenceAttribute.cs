namespace TorneTor.Persistence;

/// <summary>
/// Marks a persistence whose rows must be deleted before those of <typeparamref name="T"/>, e.g.
/// because they reference them. A class may carry several.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class DependsOnPersistenceAttribute<T> : Attribute
{
    public Type Dependency => typeof(T);
}
