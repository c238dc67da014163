/*
 * Hands paths and URLs to the Windows shell: it opens an item with its default handler, opens
 * Explorer with a file selected, or opens a link.
 */
using System.Diagnostics;

namespace TorneTor.Utils;

public class ExplorerUtils
{
    public static void OpenInExplorer(string path)
    {
        Process.Start(
            new ProcessStartInfo
            {
                FileName = path,
                UseShellExecute = true,
                Verb = "open"
            }
        );
    }

    public static void OpenExplorerAndSelect(string filePath)
    {
        // Quotes go around the path so that spaces in it do not split the argument.
        var argument = "/select, \"" + filePath + "\"";
        Process.Start("explorer.exe", argument);
    }

    public static void OpenHyperlink(string url)
    {
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }
}
