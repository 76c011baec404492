using System;
using System.ComponentModel;
using System.Globalization;

namespace Mirotix.Platform {
    /// <summary>
    /// Turns a Range into text and back, via Range.Parse and ToString. All other source and target
    /// types go to the base converter.
    /// </summary>
    public class RangeConverter : TypeConverter {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) {
            return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value) {
            return value is string s ? Range.Parse(s) : base.ConvertFrom(context, culture, value);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType) {
            return destinationType == typeof(string) ? ((Range)value).ToString() : base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
