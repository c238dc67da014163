namespace TorneTor.Tray.UIExtensions;

using System.Drawing.Imaging;

/// <summary>
/// The Png overload for <see cref="BitmapToSource"/> that defines the Png format.
/// </summary>
public class PngToSource : BitmapToSource
{
    /// <summary>
    /// Fixes the encoding to PNG, so the converted image keeps transparency.
    /// </summary>
    public PngToSource(object source) : base(source, ImageFormat.Png)
    {
	}
}
