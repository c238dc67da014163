namespace TorneTor.Model.Registry;

public static class RegistryRightExtensions
{
    /// <summary>
    /// Reads the right named in a timeline event ("viewer", "editor", "manager", "owner" or
    /// "unset"). Any other text, and null, gives NONE.
    /// </summary>
    public static RegistryRight FromString(this string right)
    {
        return right switch
        {
            "viewer" => RegistryRight.VIEWER,
            "editor" => RegistryRight.EDIT,
            "manager" => RegistryRight.MANAGE,
            "owner" => RegistryRight.OWNER,
            "unset" => RegistryRight.Unset,
            _ => RegistryRight.NONE
        };
    }
}
