/*
 * Starts processes by file name with optional arguments, through the shell, to select a file in
 * Explorer, or to open a URL.
 */
using System.Diagnostics;

namespace TorneTor.Utils
{
    public interface IProcessUtils
    {
        Process StartProcess(string fileName);
        Process StartProcess(string fileName, string arguments);
        Process OpenWithShell(string fileName);
        Process SelectInExplorer(string filePath);
        Process OpenUrl(string url);
    }
}
