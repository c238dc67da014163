namespace TorneTor.Resource.FolderOperation;

/// <summary>
/// Before a placeholder is moved or created, the planned operation is tested against the rule that
/// protected folders may hold no placeholders, and the user is told about the outcome separately.
/// </summary>
public interface IPlaceholderOperationResource
{
    /// <summary>
    /// <para>
    /// Determines whether or not the move of a placeholder or the creation of placeholders in the filesystem would
    /// result in a violation of the rule that no placeholders may exist in a protected folder.
    /// </para>
    /// <para>
    /// Note that, when trying to determine whether a file can be kept in a certain location, we can NOT rely on
    /// the shell's CF_PLACEHOLDER_STATES_PROTECTED_FOLDER flag, because while it IS suited to determine if a location
    /// is IN a protected folder, it will always set the NOPROTECTEDFOLDER flag for files which are NOT placeholders.
    /// See the following two links for reference, and what would break in our functional tests:
    /// <see href="https://docs.microsoft.com/en-us/windows/win32/api/cfapi/ne-cfapi-cf_placeholder_states"/>
    /// <see href="https://docs.microsoft.com/en-us/windows/win32/api/cfapi/nf-cfapi-cfupdateplaceholder"/>.
    /// Therefore, well determine if the folder is a protected folder by inspecting its parent, if any.
    /// </para>
    /// </summary>
    Task<PlaceholderOperationTestResult> TestOperationAsync(PlaceholderOperationTestArgs args, CancellationToken cToken);

    /// <summary>
    /// Notifies the user of a result of operating a placeholder, i.e. show a toast or dialog about the failed operation.
    /// </summary>
    /// <param name="operation">The operation that was tested.</param>
    /// <param name="result">The result of the test.</param>
    /// <param name="path">The path of the placeholder.</param>
    void NotifyUserOfOperationResult(PlaceholderOperation operation, PlaceholderOperationTestResult result, string path);
}
