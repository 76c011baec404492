/*
 * Shows a port by its name, adding the attached device's identifier in parentheses when there is
 * one. When the model reports a device change, the dependent properties are re-announced.
 */
using Gardezo.Platform;
using Gardezo.UnifyShared.Models;

namespace Gardezo.UnifyShared.ViewModels
{
    public class PortViewModel : GalaSoft.MvvmLight.ViewModelBase
    {
        public PortViewModel(PortModel model)
        {
            Model = model;
            model.DeviceChanged += OnDeviceChanged;
        }

        private void OnDeviceChanged(object sender, ChangeEventArgs<DeviceModel> e)
        {
            RaisePropertyChanged(nameof(Device));
            RaisePropertyChanged(nameof(HasDevice));
            RaisePropertyChanged(nameof(NameAndDevice));
        }

        public PortModel Model { get; private set; }

        public string Name { get => Model.Name; }

        public string Device { get => Model.Device?.Identifier; }
        
        /// <summary>
        /// A device with an empty or null identifier counts as no device.
        /// </summary>
        public bool HasDevice { get => !string.IsNullOrEmpty(Device); }

        /// <summary>
        /// Example: name "P1" with device "D7" gives "P1 (D7)". With no device it gives just "P1".
        /// </summary>
        public string NameAndDevice { get => HasDevice ? Name + " (" + Device + ")" : Name; }

        public override string ToString()
        {
            return NameAndDevice;
        }
    }
}
