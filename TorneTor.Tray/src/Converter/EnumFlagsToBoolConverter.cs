using System;
using System.Globalization;
using System.Windows.Data;

namespace TorneTor.Tray.Converter
{
    /// <summary>
    /// True when the bound flags value shares at least one bit with the mask given as the converter
    /// parameter (the enum value itself or its name, e.g. "PROGRESS_STATE").
    /// </summary>
    public class EnumFlagsToBoolConverter<T> : IValueConverter where T : struct, Enum
    {
        public virtual object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return HasAnyFlag(value, parameter);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        protected static bool HasAnyFlag(object value, object parameter)
        {
            long flags = System.Convert.ToInt64(value);
            T mask = parameter is string name ? Enum.Parse<T>(name) : (T)parameter;
            return (flags & System.Convert.ToInt64(mask)) != 0;
        }
    }
}
