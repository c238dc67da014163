/*
 * Declares reading selected paths and the current folder path from open file explorer windows, and
 * printing those paths.
 */
namespace TorneTor.Resource.Shell;

public interface IFileExplorerWindowResource
{
    string[] GetSelectedPathsFromAllOpenExplorerWindows();
    string[] GetSelectedPathsFromActiveExplorerWindow();
    string GetFolderPathFromActiveExplorerWindow();
    void PrintPathsFromActiveWindow();
    void PrintPathsFromAllWindow();
}
