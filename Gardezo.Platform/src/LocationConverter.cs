/*
 * Lets Location take part in string-based TypeConverter conversion: a string becomes a Location
 * through Location.Parse, and a Location becomes a string through its ToString, so those two must
 * agree on one format. Other types go to the base TypeConverter.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace Gardezo.Platform {
    public class LocationConverter : TypeConverter {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) {
            if (sourceType == typeof(string))
                return true;
            return base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value) {
            if (value is string)
                return Location.Parse((string)value);
            return base.ConvertFrom(context, culture, value);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType) {
            // The culture argument is ignored here and in ConvertFrom, and value is cast straight
            // to Location.
            if (destinationType == typeof(string))
                return ((Location)value).ToString();
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
