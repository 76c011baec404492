/*
 * Converts a value to a double under the given culture and rejects text that isn't a number and
 * values below zero.
 */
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
            double val;
            try
            {
                val = Convert.ToDouble(value, cultureInfo);
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException)
            {
                // Other conversion errors, such as an InvalidCastException, are not caught here.
                return new ValidationResult(false, ex.Message);
            }
            // Zero is accepted; only values below zero are rejected.
            if (val < 0)
                return new ValidationResult(false, Strings.T("Warning_ValueCannotBeNegative"));
            return new ValidationResult(true, null);
        }
    }
}
