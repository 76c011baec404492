/*
 * Represents a named port that can hold one device, and keeps that device's single-port
 * calibration in step with the user state's calibration list. The constructor subscribes to the
 * calibration list's change events when one exists. It also subscribes to its own tag collection,
 * so tag edits raise a "Tags" property change. Setting Device detaches the old device's
 * calibration and, for CaaDeviceModel and IPADeviceModel devices, releases or acquires the
 * per-port calibration collection. It then reassigns the calibration and raises DeviceChanged with
 * the old and new values.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using Gardezo.Platform;
using Gardezo.UnifyShared.Models.Calibration;
using GalaSoft.MvvmLight;

namespace Gardezo.UnifyShared.Models
{
    public class PortModel : ObservableObject
    {
        private UserStateModel m_userState = null;
        private DeviceModel m_device = null;

        /// <summary>
        /// Delegates to the full constructor with a fresh id from ConfigurationManager.NewId.
        /// </summary>
        public PortModel(string name, UserStateModel userState) : this(ConfigurationManager.NewId(), name, userState)
		{
		}

	    public PortModel(string id, string name, UserStateModel userState)
	    {
	        Id = id;
	        Name = name;
	        m_userState = userState;
            // No handler is attached when Calibration is null at construction, so calibration
            // changes then reach this port only through the Device setter.
            if (userState.Calibration != null)
            {
                userState.Calibration.CollectionChanged += OnCalibrationCollectionChanged;
            }

	        Tags = new ObservableCollection<string>();
	        Tags.CollectionChanged += OnTagsChanged;
        }

        public event EventHandler<ChangeEventArgs<DeviceModel>> DeviceChanged = null;

        public string Id { get; private set; }
        public string Name { get; private set; }
        public ObservableCollection<string> Tags { get; private set; }

        public DeviceModel Device
        {
	        get { return m_device; }
            set
            {
                if (m_device != value)
                {
                    var oldValue = m_device;
                    // The field is cleared before the old device is released, so a calibration
                    // change raised during the release finds no device in
                    // OnCalibrationCollectionChanged and cannot write a calibration back onto the
                    // outgoing device.
                    m_device = null;

                    if (oldValue != null)
                    {
                        oldValue.SinglePortCalCollection = null;
                        if (oldValue is CaaDeviceModel || oldValue is IPADeviceModel)
                        {
                            m_userState.Calibration?.ReleaseSinglePortCalCollection(this);
                        }
                    }

                    if (value != null)
                    {
                        // The new device is stored before GetSinglePortCalCollection runs, so any
                        // collection change raised by that call already targets it.
                        m_device = value;
                        
                        if (value is CaaDeviceModel || value is IPADeviceModel)
                        {
                            m_userState.Calibration?.GetSinglePortCalCollection(this);
                        }

                        // Called directly with null arguments to give the new device its
                        // calibration even when no collection change follows.
                        OnCalibrationCollectionChanged(null, null);                        
                    }

                    // Raised for every real change, including to or from null; setting the same
                    // device again does nothing.
                    DeviceChanged?.Invoke(this, new ChangeEventArgs<DeviceModel>(oldValue, value));
                }
            }
        }

        public string Identifier => Device?.Identifier;

        public int ReferenceCount { get; set; }

        private void OnCalibrationCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (m_device != null)
            {
                // Picks the first calibration covering exactly one port that is this instance (a
                // reference comparison), or null when there is none.
                m_device.SinglePortCalCollection = m_userState.Calibration?.FirstOrDefault(c => c.Ports.Count == 1 && c.Ports[0] == this);
            }
        }

        private void OnTagsChanged(object sender, EventArgs e)
        {
            this.RaisePropertyChanged($"Tags");
        }
    }
}
