/*
 * Runs a validation rule that reports errors through a callback, stores them as a set, and raises
 * change notifications for Errors, IsValid and ErrorMessages. After its own run, Validate re-runs
 * each dependent validator's rule and keeps only the errors this validator did not already report.
 * It fires Validated on each dependent before firing its own. ValidatorExtensions uses reflection
 * to collect the values of an object's public properties whose type is IValidator.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using GalaSoft.MvvmLight;
using Gardezo.CaaCore;

namespace Gardezo.UnifyShared.Validation
{
    public class LambdaValidator : ObservableObject, IValidator
    {
        public LambdaValidator( Action<Action<object>> validationRule )
        {
            ValidationRule = validationRule;

            // By default each error object becomes its ToString text; callers can swap in another
            // formatter.
            ErrorMessageFormatter = errors => errors.Select( e => e.ToString() ).ToList();
        }

        public         Action<Action<object>>                               ValidationRule        { get; protected set; }
        public         Func<IEnumerable<object>, IEnumerable<string>>       ErrorMessageFormatter { get; set; }
        public         ICollection<IValidator>                              DependentValidators   => m_dependentValidators;

        public IEnumerable<object> Errors
        {
            get => m_errors;
            set
            {
                // This is a reference comparison, and Validate always assigns a fresh set, so
                // every validation run raises all three notifications.
                if ( m_errors != value )
                {
                    m_errors = value;

                    RaisePropertyChanged( "Errors" );
                    RaisePropertyChanged( "IsValid" ); // update property dependant on this one
                    RaisePropertyChanged( "ErrorMessages" );
                }
            }
        }
        public IEnumerable<string>                             ErrorMessages      => ErrorMessageFormatter( Errors );
        public IEnumerable<string>                             OriginalErrorMessages => Errors.Select( e => e.ToString() ).ToList();

        /// <summary>
        /// IsValid stays false before the first Validate, even though the initial error set is
        /// empty.
        /// </summary>
        public bool IsValid => m_validated && Errors.Count() == 0;

        public event EventHandler Validated;

        public IEnumerable<object> Validate()
        {
            var errors = new HashSet<object>();

            // Collecting into a HashSet drops an error that the rule reports more than once.
            ValidationRule( error => { errors.Add( error ); } );

            m_validated = true;
            Errors = errors;

            var dependentErrors = new HashSet<object>();
            foreach ( var validator in DependentValidators )
            {
                // can only fail, not succeed when dependent on other validators' results
                validator.ValidationRule( e => dependentErrors.Add( e ) );
                // For example, if this rule reports {A} and the dependent rule reports {A, B}, the
                // dependent validator ends up with {B}.
                validator.Errors = new HashSet<object>( dependentErrors.Where( e => !errors.Contains( e ) ) );
                validator.FireValidated();

                // The buffer is reused across dependents, so it must be emptied before the next
                // one runs.
                dependentErrors.Clear();
            }

            // raise event after DependentValidators are up-to-date
            FireValidated();

            // Returning a copy keeps callers from changing the set now held in Errors.
            var copy = new HashSet<object>( errors );
            return copy;
        }

        public void FireValidated()
        {
            Validated?.Invoke( this, EventArgs.Empty );
        }

        ObservableCollection<IValidator> m_dependentValidators = new ObservableCollection<IValidator>();
        private IEnumerable<object>      m_errors              = new HashSet<object>();
        private bool                     m_validated           = false;
    }

    public static class ValidatorExtensions
    {
        public static IEnumerable<IValidator> GetValidators( this object target )
        {
            // Any property of type IValidator is included, and an unset property adds a null entry
            // to the list.
            var validators = target.GetType().GetProperties()
                .Where( pinfo => typeof( IValidator).IsAssignableFrom( pinfo.PropertyType ) )
                .Select( pinfo => (IValidator)pinfo.GetValue( target ) )
                .ToList();

           return validators;
        }
    }
}
