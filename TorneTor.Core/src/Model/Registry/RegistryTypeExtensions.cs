namespace TorneTor.Model.Registry;

/// <summary>
/// Tells how an entry of a type shows in the sync folder: tenants, collections and folders are
/// directories, documents are files. The other types are neither.
/// </summary>
public static class RegistryTypeExtensions
{
    public static bool IsDirectoryRepresentation(this RegistryType type)
        => type is RegistryType.TENANT or RegistryType.Collection or RegistryType.Folder;

    public static bool IsFileRepresentation(this RegistryType type) => type == RegistryType.Document;
}
