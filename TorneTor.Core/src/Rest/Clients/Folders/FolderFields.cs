/*
 * Builds the field selections that folder requests send comma-joined: fixed string arrays for
 * common sets, and a helper that adds optional fields to the default set.
 */
namespace TorneTor.Rest.Clients.Folders;

/// <summary>
/// Parts of a folder the server is asked to fill.
/// </summary>
public enum FolderOptionalFields
{
    Collection,
    ParentId,
    Path,
    TopLevelPath,
    Permissions
}

/// <summary>
/// Field selections for folder requests ("fields" query parameter).
/// </summary>
public static class FolderFields
{
    public static readonly string[] ID = ["id"];
    public static readonly string[] NAME = ["name"];
    public static readonly string[] RIGHT = ["right", "rights"];
    public static readonly string[] SHARINGS = ["shared", "users", "groups", "rights"];
    public static readonly string[] DEFAULT = ["id", "name", "has-subfolders", "shared", "link", "right"];

    public static string[] GetDefaultWith(params FolderOptionalFields[] optionalFields)
    {
        // Keeps the argument order after the six defaults. Collection and ParentId give eight
        // names ending in "collection", "parent"; no arguments gives a new copy of DEFAULT.
        return [.. DEFAULT, .. optionalFields.Select(ToFieldName)];
    }

    private static string ToFieldName(FolderOptionalFields field)
    {
        // The discard arm maps Permissions, and any other value, to "rights".
        return field switch
        {
            FolderOptionalFields.Collection => "collection",
            FolderOptionalFields.ParentId => "parent",
            FolderOptionalFields.Path => "path",
            FolderOptionalFields.TopLevelPath => "top-level-path",
            _ => "rights"
        };
    }
}
