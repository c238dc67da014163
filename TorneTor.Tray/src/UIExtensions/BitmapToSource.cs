namespace TorneTor.Tray.UIExtensions;

using PresentationCore = System.Windows;
using System;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media.Imaging;

/// <summary>
/// Converts a System.Drawing.Bitmap to a WPF XAML ImageSource
/// </summary>
public class BitmapToSource : MarkupExtension
{
    private readonly object _source;
    private readonly ImageFormat _imageFormat;

    public BitmapToSource(object source, ImageFormat imageFormat)
    {
        _source = source;
        _imageFormat = imageFormat;
    }

    /// <summary>
    /// Accepts either a Binding or a literal value; a literal is wrapped in a Binding so both go
    /// through the same converter.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        // Arguments
        var source = _source as Binding;

        if (source is null)
        {
            source = new Binding();
            source.Source = _source;
        }
        var converter = new SourceConverter(_imageFormat);

        // A MultiBinding with one child lets the extension use an IMultiValueConverter, which
        // needs no ConverterParameter to carry the image format.
        var multiBinding = new MultiBinding()
        {
            Converter = converter,
            Bindings = { source }
        };

        return multiBinding.ProvideValue(serviceProvider);
    }

    /// <summary>
    /// This converter is used by <see cref="BitmapToSource"/> to convert the value of the Bitmap into a valid XAML Image resource, this can then be used by
    /// <see cref="System.Windows.Controls.Image"/> controls directly throughout the UI library
    /// </summary>
    private class SourceConverter : IMultiValueConverter
    {
        private readonly ImageFormat _imageFormat;

        public SourceConverter(ImageFormat imageFormat)
        {
            _imageFormat = imageFormat;
        }

        /// <summary>
        /// Only the first bound value is used; anything that is not a Bitmap becomes null.
        /// </summary>
        public object Convert(object[] value, Type targetType, object parameter, CultureInfo culture)
            => value[0] is System.Drawing.Bitmap bitmap ? BitmapToSource(bitmap) : null;

        public object[] ConvertBack(object value, Type[] targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();

        /// <summary>
        /// Round-trips the Bitmap through an encoded stream in _imageFormat. A null bitmap throws
        /// at Save.
        /// </summary>
        private BitmapImage BitmapToSource(System.Drawing.Bitmap? bitmap)
        {
            using var ms = new MemoryStream();

            // Save to a memory stream...
            bitmap.Save(ms, _imageFormat);

            // Rewind to 0
            ms.Position = 0;

            // Tell the WPF BitmapImage to use this stream...
            var bitmapImage = new BitmapImage();

            bitmapImage.BeginInit();

            bitmapImage.StreamSource = ms;
            // OnLoad decodes the stream during EndInit, so the image stays valid after the using
            // disposes the stream.
            bitmapImage.CacheOption = BitmapCacheOption.OnLoad;

            bitmapImage.EndInit();

            return bitmapImage;
        }
    }
}
