/*
 * Holds the outcome of a collection and folder browse dialog: the user's nullable response plus
 * the chosen collection and folder, with derived checks for success and whether a folder was
 * picked.
 */
namespace TorneTor.Utils.Dialog;

public class CollectionFolderBrowserResult
{
    public bool? UserResponse { get; }
    public string SelectedCollection { get; }
    public string SelectedFolder { get; }
    public bool HasSelectedFolder => !string.IsNullOrEmpty(SelectedFolder);
    /// <summary>
    /// A null response counts as failure, the same as an explicit false.
    /// </summary>
    public bool Success => UserResponse.GetValueOrDefault(false);
    /// <summary>
    /// Each access builds a new instance with a false response and no selection.
    /// </summary>
    public static CollectionFolderBrowserResult Failed => new CollectionFolderBrowserResult(false, null, null);

    public CollectionFolderBrowserResult(bool? userResponse, string selectedCollection, string selectedFolder)
    {
        UserResponse = userResponse;
        SelectedCollection = selectedCollection;
        SelectedFolder = selectedFolder;
    }
}
