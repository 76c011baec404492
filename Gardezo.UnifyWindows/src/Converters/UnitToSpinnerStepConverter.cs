/*
 * Gives the step size for a unit, accepting either a Unit value or its name as a string, and
 * falling back to 10 for anything else.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Gardezo.Platform.Units;

namespace Gardezo.UnifyWindows.Converters
{
    public class UnitToSpinnerStepConverter :  IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Unit parsedUnit;
            if (value is string text)
            {
                // Enum.TryParse here is case-sensitive, so a name in the wrong case also falls
                // back to 10.
                if (!Enum.TryParse(text, out parsedUnit))
                {
                    // Non-standard scale values have a step of 10 assigned.
                    return 10;
                }
            }
            else if (value is Unit unit)
            {
                parsedUnit = unit;
            }
            else
            {
                // Shouldn't normally happen, but we default to step 10.
                return 10;
            }

            // Results are boxed ints, except the mA step, which is the double 0.001.
            switch (parsedUnit)
            {
                case Unit.EGC:
                    return 1000000;
                case Unit.eV:
                    return 1000;
                case Unit.nA:
                    return 1;
                case Unit.mA:
                    return 0.001;
                default:
                    return 10;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
