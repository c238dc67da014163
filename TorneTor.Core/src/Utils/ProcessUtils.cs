/*
 * Starts processes that open files, folders and URLs. Files and folders go to explorer without
 * shell execution, and URLs go through the shell. Paths of MAX_PATH_LENGTH characters or more are
 * first replaced by their Windows short form when one fits.
 */
using System.Diagnostics;
using System.Text;
using Vanara.PInvoke;

namespace TorneTor.Utils
{
    public class ProcessUtils : IProcessUtils
    {
        public Process StartProcess(string fileName)
        {
            return StartProcess(fileName, string.Empty);
        }

        public Process StartProcess(string fileName, string arguments)
        {
            return Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false });
        }

        public Process OpenWithShell(string fileName)
        {
            // The quotes keep a path with spaces together as one explorer argument.
            return StartProcess("explorer", "\"" + ConvertToShortPathIfNecessary(fileName) + "\"");
        }

        public Process SelectInExplorer(string filePath)
        {
            return StartProcess("explorer", "/select, \"" + ConvertToShortPathIfNecessary(filePath) + "\"");
        }

        public Process OpenUrl(string url)
        {
            return Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }

        private string ConvertToShortPathIfNecessary(string path)
        {
            if (path.Length < DataPathUtils.MAX_PATH_LENGTH)
                return path;

            var buffer = new StringBuilder(DataPathUtils.MAX_PATH_LENGTH);
            var length = Kernel32.GetShortPathName(path, buffer, DataPathUtils.MAX_PATH_LENGTH);
            // GetShortPathName returns 0 on failure and the required size when the buffer is too
            // small; in either case the long path is used unchanged.
            if (length == 0 || length >= DataPathUtils.MAX_PATH_LENGTH)
                return path;

            return buffer.ToString();
        }
    }
}
