/*
 * Reports a two-port transmission calibration from the pair of receiver records that the two CAA
 * devices keep about each other. Each port's DeviceChanged moves the ReceiversChanged subscription
 * to the new device. Every receivers change rebinds m_rx0 and m_rx1 and their StatusChanged
 * handlers, then raises Status. Status and Date are derived from the two receivers on each read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gardezo.CaaCommon;
using Gardezo.CaaCore.Calibration;
using Gardezo.Platform;
using Gardezo.UnifyShared.Enums;


namespace Gardezo.UnifyShared.Models.Calibration
{
    /// <summary>
    /// Represents a Transometer cal
    /// </summary>
    public class TransometerCal : Cal
    {
        #region Members

        /// <summary>
        /// Receiver record held by the device on port 0 for the device on port 1; m_rx1 is the
        /// reverse.
        /// </summary>
        private TransometerData.Receiver m_rx0;
        private TransometerData.Receiver m_rx1;
        #endregion

        #region Constructors

        public TransometerCal(List<PortModel> ports) : base(CalibrationType.Transmission, ports)
        {
            foreach (PortModel port in Ports)
            {
                port.DeviceChanged += OnDeviceChanged;
                // A null previous device makes the handler only attach to the current device and
                // build the receiver pair.
                OnDeviceChanged(port, new ChangeEventArgs<DeviceModel>(null, port.Device));
            }
        }
        #endregion

        #region Methods

        public override void Dispose()
        {
            foreach (PortModel port in Ports)
            {
                port.DeviceChanged -= OnDeviceChanged;
            }
        }
        #endregion

        #region Properties

        /// <summary>
        /// Transometer Cal status is derived from Receiver statuses
        /// </summary>
        public override CalStatus? Status
        {
            get
            {
                // The fields are copied to locals so the checks and the result use one pair even
                // if a handler swaps the fields meanwhile.
                TransometerData.Receiver rx0 = m_rx0;
                TransometerData.Receiver rx1 = m_rx1;
                // Valid only when both directions are Valid, and Invalid for any other pair, e.g.
                // Valid with Expired; a missing receiver gives null.
                if (rx0 != null && rx1 != null)
                    return rx0.Status == CalStatus.Valid && rx1.Status == CalStatus.Valid ? CalStatus.Valid : CalStatus.Invalid;
                return null;
            }
        }

        /// <summary>
        /// Transometer Cal date is the latest calibration date from the two Receivers tied to this Cal
        /// </summary>
        public override DateTime? Date
        {
            get
            {
                TransometerData.Receiver rx0 = m_rx0;
                TransometerData.Receiver rx1 = m_rx1;
                // Gives the later of the two receiver dates, and only when both receivers are
                // Valid.
                if (rx0 != null && rx1 != null && rx0.Status == CalStatus.Valid && rx1.Status == CalStatus.Valid)
                    return rx0.CalDate > rx1.CalDate ? rx0.CalDate : rx1.CalDate;
                return null;
            }
        }

        /// <summary>
        /// Transometer Cal no due date
        /// </summary>
        public override DateTime? DueDate => null;

        #endregion

        #region Methods

        /// <summary>
        /// Handler for port DeviceChanged events
        /// </summary>
        private void OnDeviceChanged(object sender, ChangeEventArgs<DeviceModel> e)
        {
            // Stop monitoring ReceiversChanged events on the previous device
            CaaDeviceModel fromDevice = e.From as CaaDeviceModel;
            if (fromDevice != null)
                fromDevice.TransometerCalibration.ReceiversChanged -= OnReceiversChanged;

            // Add event handlers for ReceiversChanged on the new device
            CaaDeviceModel toDevice = e.To as CaaDeviceModel;
            if (toDevice != null)
                toDevice.TransometerCalibration.ReceiversChanged += OnReceiversChanged;

            // Rebuilds the receiver pair because a device swap changes which receivers apply; the
            // handler does not use its arguments.
            OnReceiversChanged(null, null);
        }

        /// <summary>
        /// Handler for TransometerCalibration ReceiversChanged events
        /// </summary>
        private void OnReceiversChanged(object sender, EventArgs e)
        {
            // Old receivers are unhooked first, so a replaced pair no longer raises Status here.
            if (m_rx0 != null)
                m_rx0.StatusChanged -= OnStatusChanged;
            if (m_rx1 != null)
                m_rx1.StatusChanged -= OnStatusChanged;

            CaaDeviceModel device0 = Ports[0].Device as CaaDeviceModel;
            CaaDeviceModel device1 = Ports[1].Device as CaaDeviceModel;
            // Both ports need a CAA device, and each device gets or creates its receiver keyed by
            // the other's Identifier; e.g. device A on port 0 and B on port 1 give m_rx0 from A
            // for B and m_rx1 from B for A. Otherwise both fields are cleared and Status reads
            // null.
            if (device0 != null && device1 != null)
            {
                m_rx0 = device0.TransometerCalibration.GetOrAddReceiver(device1.Identifier);
                m_rx1 = device1.TransometerCalibration.GetOrAddReceiver(device0.Identifier);
                m_rx0.StatusChanged += OnStatusChanged;
                m_rx1.StatusChanged += OnStatusChanged;
            }
            else
                m_rx0 = m_rx1 = null;

            RaisePropertyChanged("Status");
        }


        /// <summary>
        /// Handler for Gardezo.Platform.ChangeEventArgs<CalStatus> events
        /// </summary>
        private void OnStatusChanged(object sender, ChangeEventArgs<CalStatus> e)
        {
            RaisePropertyChanged("Status");
        }

        #endregion
    }
}
