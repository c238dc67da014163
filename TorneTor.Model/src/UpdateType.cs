namespace TorneTor.Model;

/// <summary>
/// The kind of server entity an update is about.
/// </summary>
public enum UpdateType
{
    Collections,
    Document,
    Folder,
    Tenant
}
