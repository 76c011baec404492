using Gardezo.UnifyShared;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace Gardezo.UnifyWindows.Validators
{
    public class PositiveNumberValidator : DependencyObject, IValidator
    {
        public ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            double val = Convert.ToDouble(value);
            // Zero is accepted; only values below zero are rejected.
            if (val < 0)
                return new ValidationResult(false, Strings.T("Warning_ValueCannotBeNegative"));
            return new ValidationResult(true, null);
        }
    }
}
