using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace TorneTor.Tray.Converter
{
    /// <summary>
    /// Visible when the bound flags value shares at least one bit with the mask given as the
    /// converter parameter, otherwise Collapsed.
    /// </summary>
    public class EnumFlagsToVisibilityConverter<T> : EnumFlagsToBoolConverter<T> where T : struct, Enum
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return HasAnyFlag(value, parameter) ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
