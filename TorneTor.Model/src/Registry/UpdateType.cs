namespace TorneTor.Model.Registry;

/// <summary>
/// Kind of server entity an update refers to.
/// </summary>
public enum UpdateType
{
    Collections,
    Document,
    Folder,
    Tenant
}
