/*
 * Lets PointD take part in string-based TypeConverter conversion: strings go through PointD.Parse
 * and values come back out through PointD.ToString, so parsing and printing must share one format.
 * Every other source or destination type is handed to the base TypeConverter.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace Gardezo.Platform {
    public class PointDConverter : TypeConverter {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) {
            if (sourceType == typeof(string))
                return true;
            return base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value) {
            if (value is string)
                return PointD.Parse((string)value);
            return base.ConvertFrom(context, culture, value);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType) {
            // Culture is not used on either string path, and value is cast directly to PointD.
            if (destinationType == typeof(string))
                return ((PointD)value).ToString();
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
