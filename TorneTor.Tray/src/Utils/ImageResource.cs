/*
 * Supplies images for the tray UI. These are shell icons for file types and folders, obtained
 * through SHGetFileInfo, and images packed in a separate resource assembly. File-type icons are
 * converted to WPF ImageSources and cached by extension in a weak-reference cache. When no usable
 * extension or icon exists, the cache falls back to a default file image. GetIcon copies the
 * native icon and then destroys the shell's handle.
 */
using Vanara.PInvoke;

using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TorneTor.Tray.Utils
{
    internal class ImageResource : IImageResource
    {
        /// <summary>
        /// Pack URI prefix. Names passed to GetResourceByName are relative to the root of the
        /// resource assembly.
        /// </summary>
        private const string RESOURCES_ASSEMBLY = "pack://application:,,,/DesktopClient.Resources.Common;component/";
        private ImageSource _defaultFileIcon;
        /// <summary>
        /// Static, so every ImageResource instance shares the same cached images.
        /// </summary>
        private static readonly WeakReferenceCache<string, ImageSource> _imageCache = new();

        /// <summary>
        /// Loaded on first access and then reused by this instance.
        /// </summary>
        public ImageSource DefaultFileIcon => _defaultFileIcon ?? (_defaultFileIcon = GetResourceByName("Images/UI/file_default.png"));

        public Icon GetFileIcon(string filepath)
        {
            // With SHGFI_USEFILEATTRIBUTES the shell does not touch the disk and relies on the
            // given attributes. A bare extension such as ".pdf" is therefore enough to get an
            // icon.
            return GetFileIcon(filepath, Shell32.SHGFI.SHGFI_USEFILEATTRIBUTES | Shell32.SHGFI.SHGFI_ICON);
        }

        public Icon GetFolderIcon(string filepath)
        {
            // Without SHGFI_USEFILEATTRIBUTES the shell examines the given path itself, so the
            // Directory attribute is not used for this lookup.
            return GetFolderIcon(filepath, Shell32.SHGFI.SHGFI_ICON | Shell32.SHGFI.SHGFI_LARGEICON);
        }

        public const string FOLDER_ICON_PATH = "/DesktopClient.Resources.Common;component/SVG/UI/folder.svg";
        public const string COLLECTION_ICON_PATH = "/DesktopClient.Resources.Common;component/SVG/UI/collection.svg";
        public const string TENANT_ICON_PATH = "/DesktopClient.Resources.Common;component/SVG/UI/home.svg";

        private static ImageSource ToImageSource(Icon icon)
        {
            // Int32Rect.Empty takes the whole icon, and empty size options keep its native size.
            return Imaging.CreateBitmapSourceFromHIcon(
                icon.Handle,
                Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions()
            );
        }

        public ImageSource GetAssociatedFileTypeIcon(string filename)
        {
            if (string.IsNullOrEmpty(filename))
            {
                return DefaultFileIcon;
            }

            // The result includes the dot. For example, "report.PDF" gives ".PDF".
            string extension = Path.GetExtension(filename);

            if (string.IsNullOrEmpty(extension))
            {
                return DefaultFileIcon;
            }

            // The default string comparer is case-sensitive, so ".PDF" and ".pdf" get separate
            // cache entries. A missing or collected entry returns null.
            ImageSource imageFromCache = _imageCache[extension];

            if (imageFromCache != null)
            {
                return imageFromCache;
            }

            Icon icon = GetFileIcon(extension);
            if (icon == null)
            {
                return DefaultFileIcon;
            }

            ImageSource imageSource = ToImageSource(icon);

            // The entry is held only weakly and can vanish once no caller references the image.
            _imageCache[extension] = imageSource;

            return imageSource;
        }

        public ImageSource GetResourceByName(string name)
        {
            ImageSourceConverter converter = new();

            // The "as" cast yields null if the string does not convert to an ImageSource.
            return converter.ConvertFromString(RESOURCES_ASSEMBLY + name) as ImageSource;
        }

        internal ImageSource ToImageSource(Bitmap bitmap)
        {
            return new ImageSourceConverter().ConvertFrom(bitmap) as ImageSource;
        }

        private Icon GetFileIcon(string name, Shell32.SHGFI flags)
        {
            return GetIcon(name, flags, FileAttributes.Normal);
        }

        private Icon GetFolderIcon(string name, Shell32.SHGFI flags)
        {
            return GetIcon(name, flags, FileAttributes.Directory);
        }

        private Icon GetIcon(string name, Shell32.SHGFI flags, FileAttributes attributes)
        {
            Shell32.SHFILEINFO shfi = new Shell32.SHFILEINFO();

            // A zero return or a null icon handle both count as failure, and the method returns
            // null.
            if (Shell32.SHGetFileInfo(name,
                                       attributes,
                                       ref shfi,
                                       Marshal.SizeOf(shfi),
                                       flags) == 0
                || shfi.hIcon.IsNull)
            {
                return null;
            }

            try
            {
                // Icon.FromHandle does not own the handle. The clone gives the caller its own copy
                // before the handle is destroyed below.
                return (Icon)Icon.FromHandle(shfi.hIcon.DangerousGetHandle()).Clone();
            }
            finally
            {
                // Runs on success and on exception, so the shell's icon handle is released in
                // every case.
                User32.DestroyIcon(shfi.hIcon);
            }
        }
    }
}
