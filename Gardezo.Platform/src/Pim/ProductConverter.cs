/*
 * Lets TypeConverter-based code turn a product name into the shared Product instance and back,
 * looking names up in Product.All.
 */
using System.Globalization;
using System.ComponentModel;

namespace Gardezo.Platform.Pim;

public class ProductConverter : TypeConverter
{
    public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
    {
        if (sourceType == typeof(string))
            return true;
        return base.CanConvertFrom(context, sourceType);
    }

    public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
    {
        // An unknown name returns null instead of throwing.
        if (value is string sv)
            return Product.ByName(sv);
        return base.ConvertFrom(context, culture, value);
    }

    public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
    {
        // The value is cast to Product, so a value of any other type throws InvalidCastException.
        if (destinationType == typeof(string))
            return ((Product)value).Name;
        return base.ConvertTo(context, culture, value, destinationType);
    }
}
