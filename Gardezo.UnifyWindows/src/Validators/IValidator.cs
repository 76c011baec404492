using System.Globalization;
using System.Windows.Controls;

namespace Gardezo.UnifyWindows.Validators
{
    /// <summary>
    /// One rule of a CompositeValidationRule: checks a bound value.
    /// </summary>
    public interface IValidator
    {
        ValidationResult Validate(object value, CultureInfo cultureInfo);
    }
}
