/*
 * Holds experimental option flags in an observable settings object identified by a string Id, so
 * bound views update when a flag changes.
 */
using GalaSoft.MvvmLight;
using Gardezo.Platform;
using Gardezo.CaaCommon;
using Gardezo.UnifyShared.Enums;
using System.Runtime.CompilerServices;

namespace Gardezo.UnifyShared.Models
{
    public class ExperimentalSettingsModel : ObservableObject
    {
        /// <summary>
        /// Chains to the string constructor with a new Id from ConfigurationManager.NewId.
        /// </summary>
        public ExperimentalSettingsModel() : this(ConfigurationManager.NewId()) { }

        private bool m_pimFinderLatchOnFailure = false;


        public ExperimentalSettingsModel(string id)
        {
            Id = id;
        }

        public string Id { get; private set; }   

        public bool PimFinderLatchOnFailure
        {
            get => m_pimFinderLatchOnFailure;
            set => Set(ref m_pimFinderLatchOnFailure, value);
        }

    }
}
