/*
 * Presents the devices known to a DeviceManager as DeviceViewModels and offers commands to toggle
 * details, start or stop discovery, and add a network device by host name. The list is seeded from
 * the manager's current devices in the constructor and then kept in step by its DeviceAdded and
 * DeviceRemoved events, both applied on the main thread. Scanning state is not stored here: it is
 * read from the manager, and its property changes are relayed to the UI.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Gardezo.Platform;
using Gardezo.UnifyShared.Models;
using Gardezo.UnifyShared.ViewModels;

namespace Gardezo.UnifyShared.ViewModels
{
    /// <summary>
    /// The DevicesViewModel class acts as the interface between the DeviceManager and the devices
    /// frontend. It provides DetailsCommand, ScanCommand and AddCommand and keeps the list of devices
    /// in step with the DeviceManager.
    /// </summary>
    [Preserve(AllMembers = true)]
    public class DevicesViewModel : ViewModelBase
    {
        RelayCommand m_detailsCommand;
        RelayCommand m_scanCommand;
        RelayCommand m_addCommand;

        DeviceManager m_deviceManager;
        bool m_detailsVisible;
        public RelayCommand DetailsCommand
        {
            // All three commands are enabled only while the navigation pane is pinned or hidden.
            get => m_detailsCommand ??
                       (m_detailsCommand = new RelayCommand(() =>
                       {
                           AppResources.Sentry.TrackEvent("Device.Details");
                           DetailsVisible = !DetailsVisible;
                       },
                       () => AppResources.NavigationViewModel.NavPinned || !AppResources.NavigationViewModel.NavVisible));
        }
        public RelayCommand ScanCommand
        {
            get => m_scanCommand ??
                       (m_scanCommand = new RelayCommand(async () =>
                       {
                           AppResources.Sentry.TrackEvent("Device.Scan");
                           // Scanning toggles only when discovery permission is granted; otherwise
                           // the user is asked to change the Bluetooth permission and nothing else
                           // happens.
                           if (await AppResources.Permitter.CheckAndRequestBluetoothDiscoveryPermission())
                           {
                               IsScanning = !IsScanning;
                           }
                           else
                           {
                               await AppResources.Permitter.RequestBluetoothPermissionChange();
                           }
                       },
                       () => AppResources.NavigationViewModel.NavPinned || !AppResources.NavigationViewModel.NavVisible));
        }
        public RelayCommand AddCommand
        {
            get => m_addCommand ??
                   (m_addCommand = new RelayCommand(async () =>
                   {
                       AppResources.Sentry.TrackEvent("Device.Add");

                       // The validation callback always returns null.
                       string host = await AppResources.Popupper.PromptSingleLineTextInput("Devices_AddNetworkDevicePrompt_Title",
                                                                                           "Devices_AddNetworkDevicePrompt_Message",
                                                                                           "Add",
                                                                                           "Cancel",
                                                                                           (input) => { return null; },
                                                                                           "");

                       // Skips cancel and blank input; the manager returns an error string on
                       // failure and null otherwise.
                       if (!String.IsNullOrWhiteSpace(host))
                       {
                           String errorMessage = await AppResources.DeviceManager.AddNetworkDevice(host, true);
                           if (errorMessage != null && AppResources.Popupper != null)
                           {
                               await AppResources.Popupper.Alert("Error_ConnectionFailure", errorMessage, "Ok");
                           }
                       }
                   },
                   () => AppResources.NavigationViewModel.NavPinned || !AppResources.NavigationViewModel.NavVisible));
        }

        public DevicesViewModel(DeviceManager deviceManager)
        {
            m_deviceManager = deviceManager;
            Devices = new ObservableCollection<DeviceViewModel>();

            // Only IsScanning changes are relayed, updating both the flag and the button text that
            // depends on it.
            m_deviceManager.PropertyChanged += (s, e) =>
            {
                switch (e.PropertyName)
                {
                    case nameof(m_deviceManager.IsScanning):
                        RaisePropertyChanged(nameof(IsScanning));
                        RaisePropertyChanged(nameof(ScanButtonText));
                        break;
                }
            };

            // Subscribed before existing devices are seeded; OnDeviceAdded skips serial numbers
            // already listed, so a device reported both ways appears once.
            m_deviceManager.DeviceAdded += OnDeviceAdded;
            m_deviceManager.DeviceRemoved += OnDeviceRemoved;

            foreach (DeviceModel device in m_deviceManager.Devices.Values)
            {
                OnDeviceAdded(this, new Gardezo.Platform.EventArgs<DeviceModel>(device));
            }
        }

        public ObservableCollection<DeviceViewModel> Devices { get; private set; }
        public bool DetailsVisible
        {
            get => m_detailsVisible;
            private set
            {
                // Only a real change updates the button text and pushes the new value to every
                // device.
                if (Set(ref m_detailsVisible, value))
                {
                    RaisePropertyChanged(nameof(DetailsButtonText));

                    foreach (DeviceViewModel device in Devices)
                    {
                        device.DetailsVisible = m_detailsVisible;
                    }
                }
            }
        }
        public string DetailsButtonText
        {
            get => DetailsVisible ? "HideDetails" : "ShowDetails";
        }
        public string IVANotListedNote
        {
            get => "Devices_CaaNotListedNote";
        }
        public bool IsScanning
        {
            get => m_deviceManager.IsScanning;
            // Starts or stops discovery on the manager without storing anything; the getter reads
            // the manager, and the change notice comes from the relay set up in the constructor.
            private set
            {
                if (value)
                {
                    m_deviceManager.StartDiscovery(true);
                }
                else
                {
                    m_deviceManager.StopDiscovery();
                }
            }
        }

        public string ScanButtonText
        {
            get => IsScanning ? "Devices_StopScanning" : "Devices_Scan";
        }

        private void OnDeviceAdded(object sender, Gardezo.Platform.EventArgs<DeviceModel> e)
        {
            // The collection is only touched on the main thread; matching uses the device
            // identifier against each view model's serial number.
            AppResources.MainThreadDispatcher.Invoke(() =>
            {
                DeviceViewModel viewModel = Devices.FirstOrDefault(item => item.SerialNumber == e.Value.Identifier);
                if (viewModel == null)
                {
                    Devices.Add(new DeviceViewModel(this, e.Value, m_deviceManager));
                }
            });
        }

        private void OnDeviceRemoved(object sender, Gardezo.Platform.EventArgs<DeviceModel> e)
        {
            AppResources.MainThreadDispatcher.Invoke(() =>
            {
                DeviceViewModel viewModel = Devices.FirstOrDefault(item => item.SerialNumber == e.Value.Identifier);
                // A removal for a device not in the list does nothing; a matched view model is
                // disposed after removal.
                if (viewModel != null)
                {
                    Devices.Remove(viewModel);
                    viewModel.Dispose();
                }
            });
        }
    }
}
