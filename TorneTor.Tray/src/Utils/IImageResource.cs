/*
 * Supplies icons and images: a default file icon, icons by file type, by file or folder path, and
 * image resources by name.
 */
using System.Drawing;
using System.Windows.Media;

namespace TorneTor.Tray.Utils
{
    public interface IImageResource
    {
        ImageSource DefaultFileIcon { get; }

        ImageSource GetAssociatedFileTypeIcon(string filename);

        Icon GetFileIcon(string filepath);

        Icon GetFolderIcon(string filepath);

        ImageSource GetResourceByName(string name);
    }
}
