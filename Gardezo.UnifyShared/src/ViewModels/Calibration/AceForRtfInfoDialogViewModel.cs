/*
 * Info dialog for the ACE-for-RTF calibration flow whose title and picture change as the current
 * step changes. Setting Step looks up both tables and passes the pair to the base Setup, and
 * clearing it restores the intro content. Whether the dialog opens by itself is kept in the shared
 * app state, and changes there are forwarded as ShowAutomatically changes.
 */
using System;
using System.Collections.Generic;
using Gardezo.Platform;
using Gardezo.UnifyShared.Ace;

namespace Gardezo.UnifyShared.ViewModels.Calibration
{
    [Preserve(AllMembers = true)]
    public class AceForRtfInfoDialogViewModel : InfoDialogViewModel
    {
        private AceRtfCalStep? m_step = null;
        /// <summary>
        /// Localization keys per step: the four RTF sweeps share one title and the two iPA sweeps
        /// share another, while the image table below has a distinct entry for every step.
        /// </summary>
        private Dictionary<AceRtfCalStep, String> m_titles = new Dictionary<AceRtfCalStep, string>()
        {
            {AceRtfCalStep.RtfOpenCircuit, "PimPalRtfOpenCircuitTest"},
            {AceRtfCalStep.RtfSweep1, "PimPalRtfAceTest"},
            {AceRtfCalStep.RtfSweep2, "PimPalRtfAceTest"},
            {AceRtfCalStep.RtfSweep3, "PimPalRtfAceTest"},
            {AceRtfCalStep.RtfSweep4, "PimPalRtfAceTest"},
            {AceRtfCalStep.IpaSweep1, "PimPalIpaAceTest"},
            {AceRtfCalStep.IpaSweep2, "PimPalIpaAceTest"},
            {AceRtfCalStep.Apply, "PimPalAnalysisPaymentAndProgramming"},
        };
        private Dictionary<AceRtfCalStep, String> m_imageSources = new Dictionary<AceRtfCalStep, string>()
        {
            {AceRtfCalStep.RtfOpenCircuit, "aceForRtfOpenCircuit"},
            {AceRtfCalStep.RtfSweep1, "aceForRtfSweep1"},
            {AceRtfCalStep.RtfSweep2, "aceForRtfSweep2"},
            {AceRtfCalStep.RtfSweep3, "aceForRtfSweep3"},
            {AceRtfCalStep.RtfSweep4, "aceForRtfSweep4"},
            {AceRtfCalStep.IpaSweep1, "aceForRtfIpaSweep1"},
            {AceRtfCalStep.IpaSweep2, "aceForRtfIpaSweep2"},
            {AceRtfCalStep.Apply, "aceForRtfApply"},
        };


        public AceForRtfInfoDialogViewModel() : base()
        {
            AppResources.ConfigurationManager.AppState.PropertyChanged += (s, e) =>
            {
                // A null name means all app state changed, so it is treated as a change to this
                // setting too.
                if (e.PropertyName == null || "ShowPopupOnAceForRtfStepTransition".Equals(e.PropertyName))
                {
                    RaisePropertyChanged(nameof(ShowAutomatically));
                }
            };

            SetupDefault();
        }

        public AceRtfCalStep? Step 
        { 
            get 
            { 
                return m_step; 
            } 
            set 
            {
                var oldValue = m_step;
                var newValue = value;

                // Setting the same step again does nothing, so the dialog content is not rebuilt.
                if(oldValue != newValue)
                {
                    m_step = value;
                    if (value == null)
                    {
                        SetupDefault();
                    }
                    else
                    {
                        // A step missing from either table throws KeyNotFoundException; both
                        // tables list the same eight steps.
                        Setup(m_titles[value.Value], m_imageSources[value.Value]);
                    }
                }
            }
        }

        public override Boolean ShowAutomatically
        {
            get
            {
                return AppResources.ConfigurationManager.AppState.ShowPopupOnAceForRtfStepTransition;
            }
            set
            {
                // Writes through to the app state, whose change event the constructor's handler
                // turns back into a ShowAutomatically notification.
                AppResources.ConfigurationManager.AppState.ShowPopupOnAceForRtfStepTransition = value;
            }
        }

        public override string MoreInfoUrl => "https://www.vendor.example/en/test-measurement-solutions/analyzer-calibration-extender-(ace)";

        private void SetupDefault()
        {
            // Intro content, used at construction and whenever Step is cleared.
            Setup("AceForRtf", "aceForRtfIntro");
        }
    }
}
