using System;
using System.Globalization;
using System.Windows.Data;

namespace TorneTor.Tray.Converter
{
    /// <summary>
    /// Negates a bool, e.g. to disable a setting while the registry overrides it.
    /// </summary>
    public class InverseBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(bool)value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(bool)value;
        }
    }
}
