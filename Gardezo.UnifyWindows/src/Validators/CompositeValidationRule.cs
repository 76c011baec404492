/*
 * A WPF ValidationRule that runs several validators in list order and returns the first failing
 * result. Later validators never see a value an earlier one rejected, and an empty list always
 * passes.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Markup;

namespace Gardezo.UnifyWindows.Validators
{
    /// <summary>
    /// Child elements written inside the rule in XAML are added to Validators.
    /// </summary>
    [ContentProperty("Validators")]
    public class CompositeValidationRule : ValidationRule
    {
        public CompositeValidationRule()
        {
            Validators = new List<IValidator>();
        }
        
        public List<IValidator> Validators { get; set; }
        
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            foreach (var validator in Validators)
            {
                var result = validator.Validate(value, cultureInfo);
                
                if (!result.IsValid)
                    return result;
            }
            
            return new ValidationResult(true, null);
        }
    }
}
