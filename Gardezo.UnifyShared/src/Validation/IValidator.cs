using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Gardezo.UnifyShared.Validation
{
    /// <summary>
    /// A rule over a view model's input that collects its errors; dependent validators rerun
    /// with it (LambdaValidator).
    /// </summary>
    public interface IValidator : INotifyPropertyChanged
    {
        Action<Action<object>> ValidationRule { get; }

        ICollection<IValidator> DependentValidators { get; }

        IEnumerable<object> Errors { get; set; }

        IEnumerable<string> ErrorMessages { get; }

        /// <summary>
        /// The errors in their own words, before ErrorMessages formats them.
        /// </summary>
        IEnumerable<string> OriginalErrorMessages { get; }

        bool IsValid { get; }

        event EventHandler Validated;

        IEnumerable<object> Validate();

        void FireValidated();
    }
}
