namespace TorneTor.Model;

/// <summary>
/// An entity as the server knows it: a document, folder, collection or tenant.
/// </summary>
public interface IRemoteEntityData
{
    string Id { get; }

    string Name { get; }
}
