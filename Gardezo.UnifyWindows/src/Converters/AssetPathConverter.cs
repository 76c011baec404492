using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Gardezo.UnifyWindows.Converters
{
    /// <summary>
    /// Turns an icon resource id from a view model (such as "iconRecord") into the application
    /// resource of that key; an unknown id gives null.
    /// </summary>
    public class AssetPathConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is string key ? Application.Current.TryFindResource(key) : null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
