/*
 * Lets TypeDescriptor-based code turn a string into a Range and back through Range.Parse and
 * ToString, in the 'Start:End[:Step]' form.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace Gardezo.Platform;

public class RangeConverter : TypeConverter
{
    #region Public Methods
    public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
    {
        if (sourceType == typeof(string))
        {
            return true;
        }
        return base.CanConvertFrom(context, sourceType);
    }

    public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
    {
        if (value is string)
        {
            // The culture argument isn't used; Parse always reads invariant numbers.
            return Range.Parse((string)value);
        }
        return base.ConvertFrom(context, culture, value);
    }

    public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
    {
        if (destinationType == typeof(string))
        {
            // The text is always invariant, whatever culture is passed.
            return ((Range)value).ToString();
        }
        return base.ConvertTo(context, culture, value, destinationType);
    }
    #endregion
}
