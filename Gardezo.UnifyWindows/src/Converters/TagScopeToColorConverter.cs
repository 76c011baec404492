/*
 * Maps a tag scope enum value to a fixed brush colour for display, one colour per listed scope.
 */
using System;
using System.Globalization;
using System.Windows.Media;
using System.Windows.Data;

namespace Gardezo.UnifyWindows.Converters
{
    public class TagScopeToColorConverter : IValueConverter
    {
        /// <summary>
        /// Converts a tag scope from Enum to the corresponding color
        /// </summary>
        /// <param name="value">The tag scope</param>
        /// <param name="targetType">The color</param>
        /// <param name="parameter">N/A</param>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The value is unboxed directly, so null or any other type throws rather than reaching
            // the default case.
            var tagScope = (UnifyShared.TagScope)value;
            // A fresh BrushConverter on each call turns each hex string into a brush.
            BrushConverter conv = new BrushConverter();

            switch(tagScope)
            {

                case UnifyShared.TagScope.System:
                    return conv.ConvertFrom("#FF545454");

                case UnifyShared.TagScope.Disease:
                    return conv.ConvertFrom("#FFB64444");

                case UnifyShared.TagScope.Stage:
                    return conv.ConvertFrom("#FF008806");

                case UnifyShared.TagScope.Age:
                    return conv.ConvertFrom("#FF006A6A");

                case UnifyShared.TagScope.Intervention:
                    return conv.ConvertFrom("#FF007A5B");

                // Any scope not listed above comes back as transparent.
                default:
                    return Colors.Transparent;
            }
        }

        /// <summary>
        /// Display only; conversion back always throws.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
