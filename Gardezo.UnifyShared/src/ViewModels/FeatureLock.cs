/*
 * Decides whether a trace may use a feature, based on the features reported by the devices
 * attached to the trace's ports. Update chooses which ports count for the feature and sets Status
 * and a localized Error. It runs at construction and again whenever the trace's instrument type,
 * its device, or the identity's preview or purchased features change. Dispose detaches those three
 * handlers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using GalaSoft.MvvmLight;
using Gardezo.NimbusCommon.Models;
using Gardezo.UnifyShared.Enums;
using Gardezo.UnifyShared.Models;

namespace Gardezo.UnifyShared.ViewModels
{
    [Gardezo.Platform.Preserve(AllMembers = true)]
    public class FeatureLock : GalaSoft.MvvmLight.ViewModelBase, IDisposable
    {
        /// <summary>
        /// Resource keys for the feature names inserted into the lock messages.
        /// </summary>
        private static Dictionary<Feature, string> m_featureNames = new Dictionary<Feature, string>
        {
            [Feature.ChannelPower] = "ChannelPower",
            [Feature.Transmission] = "TransmissionMeasurements",

            [Feature.PimFinder] = "PIMFinder",
            [Feature.Theremin] = "Theremin",
            [Feature.Experimental] = "Experimental",
        };

        private FeatureLockStatus m_status;

        private string m_error;

        public TraceViewModel Trace { get; private set; }
        public Feature Feature { get; private set; }

        /// <summary>
        /// MVVM Light's Set raises PropertyChanged only when the value actually changes, so
        /// repeated Update calls with the same outcome stay silent.
        /// </summary>
        public FeatureLockStatus Status { get => m_status; private set => Set(ref m_status, value); }
        public string Error { get => m_error; private set => Set(ref m_error, value); }

        public FeatureLock(TraceViewModel trace, Feature feature)
        {
            Trace = trace;
            Feature = feature;

            Trace.PropertyChanged += OnTracePropertyChanged;
            Trace.Model.DeviceChanged += OnTraceDeviceChanged;
            AppResources.ConfigurationManager.AppState.Identity.PropertyChanged += OnIdentityPropertyChanged;

            // Runs after the subscriptions, so Status and Error hold a real value from the start.
            Update();
        }

        public void Dispose()
        {
            Trace.PropertyChanged -= OnTracePropertyChanged;
            Trace.Model.DeviceChanged -= OnTraceDeviceChanged;
            AppResources.ConfigurationManager.AppState.Identity.PropertyChanged -= OnIdentityPropertyChanged;
        }

        private void OnTracePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == nameof(TraceViewModel.InstrumentType))
            {
                Update();
            }
        }

        private void OnTraceDeviceChanged(object sender, EventArgs e)
        {
            Update();
        }

        private void OnIdentityPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (string.IsNullOrEmpty(e?.PropertyName)
                || e.PropertyName == nameof(Models.IdentityModel.DevicePreviewFeatures)
                || e.PropertyName == nameof(Models.IdentityModel.DevicePurchasedFeatures))
            {
                Update();
            }
        }

        private void Update()
        {
            // Transmission needs both ports and ChannelPower needs port 1. PimFinder needs port 1
            // on an IVA trace and port 2 otherwise. Any other feature is Lockless with no error.
            switch (Feature)
            {
                case Feature.Transmission: Update(Trace.Model.Port1, Trace.Model.Port2); break;
                case Feature.ChannelPower: Update(Trace.Model.Port1); break;
                case Feature.PimFinder:
                    Update(Trace.InstrumentType == InstrumentType.IVA ? Trace.Model.Port1 : Trace.Model.Port2);
                    break;
                default: Error = ""; Status = FeatureLockStatus.Lockless; break;
            }
        }

        private void Update(PortModel port)
        {
            if (PortUnlocked(port))
            {
                Error = "";
                Status = FeatureLockStatus.Unlocked;
            }
            else
            {
                // The message names the feature, localized through m_featureNames, and the port
                // that lacks it.
                Error = Strings.T("FeatureLockedOnePort_Message", Strings.T(m_featureNames[Feature]), port?.Name);
                Status = FeatureLockStatus.Locked;
            }
        }

        private void Update(PortModel port1, PortModel port2)
        {
            var first = PortUnlocked(port1);
            var second = PortUnlocked(port2);

            if (first && second)
            {
                Error = "";
                Status = FeatureLockStatus.Unlocked;
            }
            else
            {
                // If both ports lack the feature, the two-port message is used; otherwise the
                // one-port message names whichever port failed.
                if (!first && !second)
                {
                    Error = Strings.T("FeatureLockedTwoPorts_Message", Strings.T(m_featureNames[Feature]), port1?.Name, port2?.Name);
                }
                else
                {
                    Error = Strings.T("FeatureLockedOnePort_Message", Strings.T(m_featureNames[Feature]), !first ? port1?.Name : port2?.Name);
                }
                Status = FeatureLockStatus.Locked;
            }
        }

        /// <summary>
        /// A missing port, or a port without a device, counts as unlocked; only a device whose
        /// feature list lacks Feature locks it.
        /// </summary>
        private bool PortUnlocked(PortModel port) => port?.Device?.Features.Contains(Feature) ?? true;
    }

    public static class FeatureLockStatusExtensions
    {
        /// <summary>
        /// Any status other than Lockless or Unlocked counts as locked.
        /// </summary>
        public static bool IsLocked(this FeatureLockStatus status) => status != FeatureLockStatus.Lockless && status != FeatureLockStatus.Unlocked;
    }
}
