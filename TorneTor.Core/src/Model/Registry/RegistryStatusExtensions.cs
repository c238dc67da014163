namespace TorneTor.Model.Registry;

/// <summary>
/// Tests a status for its error bits.
/// </summary>
public static class RegistryStatusExtensions
{
    /// <summary>
    /// The errors that concern the folder structure: a path too long or nested too deep.
    /// </summary>
    private const RegistryStatus FOLDER_ERRORS = RegistryStatus.MaxLengthPath | RegistryStatus.MaxDepthPath;

    public static bool HasError(this RegistryStatus status) => (status & RegistryStatus.ErrorMask) != RegistryStatus.NONE;

    public static bool HasFolderError(this RegistryStatus status) => (status & FOLDER_ERRORS) != RegistryStatus.NONE;
}
