/*
 * Keeps AvailableFeatures equal to the union of the features granted by the app identity and the
 * features of each device that is currently Connected. The set is recomputed at construction and
 * when the identity reports a change to its features. It is also recomputed when a device seen
 * through DeviceAdded changes State to Connected or Disconnecting. Device handlers are attached on
 * DeviceAdded and detached on DeviceRemoved.
 */
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using Gardezo.NimbusCommon.Models;
using Gardezo.UnifyShared.Enums;
using Gardezo.UnifyShared.Models;
using GalaSoft.MvvmLight;
using Gardezo.Platform;

namespace Gardezo.UnifyShared
{
    public class FeatureManager : ObservableObject
    {
        public FeatureManager(ConfigurationManager configurationManager, DeviceManager deviceManager)
        {
            m_configurationManager = configurationManager;
            m_deviceManager = deviceManager;

            configurationManager.AppState.Identity.PropertyChanged += OnIdentityPropertyChanged;

            deviceManager.DeviceAdded += (s, e) =>
            {
                e.Value.PropertyChanged += OnDevicePropertyChanged;
            };

            deviceManager.DeviceRemoved += (s, e) =>
            {
                e.Value.PropertyChanged -= OnDevicePropertyChanged;
            };

            UpdateAvailableFeatures();
        }

        private void OnIdentityPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A null or empty property name is treated as a change to every property, so it also
            // triggers a recompute.
            if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == (nameof(Models.IdentityModel.AvailableFeatures)))
            {
                UpdateAvailableFeatures();
            }
        }
        private void OnDevicePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e?.PropertyName == nameof(DeviceModel.State))
            {
                var device = (DeviceModel)sender;
                // On Disconnecting the device no longer counts as Connected, so the recompute
                // drops its features.
                if (device.State == DeviceState.Connected || device.State == DeviceState.Disconnecting)
                {
                    UpdateAvailableFeatures();
                }
            }
        }

        private void UpdateAvailableFeatures()
        {
            // Duplicates between identity features and device features collapse into a single
            // entry in the HashSet. A new set instance is assigned each time, so PropertyChanged
            // for AvailableFeatures is raised even when the contents are unchanged.
            AvailableFeatures = new HashSet<Feature>(
                    m_configurationManager.AppState.Identity.AvailableFeatures
                    .Concat(m_deviceManager.Devices.Values.Where(d => d.State == DeviceState.Connected)
                    .SelectMany(d => d.Features)));
        }

        public ISet<Feature> AvailableFeatures
        {
            get { return m_availableFeatures; }
            private set { Set(ref m_availableFeatures, value); }
        }

        private ConfigurationManager m_configurationManager;
        private DeviceManager m_deviceManager;

        private ISet<Feature> m_availableFeatures;

    }
}
