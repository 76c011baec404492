/*
 * Holds a named, unit-tagged numeric check in which Validate consults only ValidateFunc and
 * accepts every value when none is set.
 */
using Gardezo.Platform;
using Range = Gardezo.Platform.Range;

namespace Gardezo.UnifyShared;
public class NumericRangeValidator
{
    public NumericRangeValidator(string name, string unit)
    {
        Name = name;
        Unit = unit;
    }

    public string Name { get; private set; }
    public string Unit { get; private set; }
    public Range? Range { get; set; }    
    public Func<double, bool>? ValidateFunc { get; set; }

    public bool Validate(double value)
    {
        // Copying to a local keeps a concurrent reset from causing a null call.
        var func = ValidateFunc;
        if (func == null) return true;
        return func(value);
    }
}
