/*
 * Forwards each change to the shared experimental settings model as this view model's own change
 * notification, and reads and writes the one setting on that model directly.
 */
using GalaSoft.MvvmLight;
using Gardezo.UnifyShared.Models;

namespace Gardezo.UnifyShared.ViewModels
{
    [Gardezo.Platform.Preserve(AllMembers = true)]
    public class ExperimentalSettingsViewModel : ViewModelBase
    {
        private ExperimentalSettingsModel m_model;

        public ExperimentalSettingsViewModel()
        {
            // The model's property name is passed on unchanged, so a property here must share the
            // model's name for its bindings to refresh.
            AppResources.ConfigurationManager.AppState.ExperimentalSettings.PropertyChanged += (s, e) => OnModelChanged(s, e.PropertyName);
            // A null name raises change for all properties, so bindings read their initial values.
            OnModelChanged(this, null);
        }

        public bool PimFinderLatchOnFailure
        {
            get => AppResources.ConfigurationManager.AppState.ExperimentalSettings.PimFinderLatchOnFailure;
            set => AppResources.ConfigurationManager.AppState.ExperimentalSettings.PimFinderLatchOnFailure = value;
        }

        private void OnModelChanged(object sender, string propertyName)
        {
            RaisePropertyChanged(propertyName);
        }
    }
}
