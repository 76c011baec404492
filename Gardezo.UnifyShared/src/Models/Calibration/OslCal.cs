/*
 * Tracks the OSL reference-plane calibration of one port by following whatever CAA device sits on
 * that port. The constructor subscribes to the port's DeviceChanged and runs the handler once to
 * bind the current device; each rebind moves the ReferencePlaneStatusChanged subscription to the
 * new device and raises Status. Status and Date are read from the device's reference plane on each
 * access, and status transitions post or clear notifications.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using GalaSoft.MvvmLight;
using Gardezo.CaaCommon;
using Gardezo.Platform;
using Gardezo.UnifyShared.Enums;
using Gardezo.UnifyShared.Notifications;

namespace Gardezo.UnifyShared.Models.Calibration
{
    /// <summary>
    /// Represents the OSL calibration for a port containing all ReferencePlanes
    /// </summary>
    public class OslCal : Cal
    {
        #region Members

        private CaaDeviceModel m_caaDevice;
        /// <summary>
        /// Each notification is created once per calibration, so the same instance can later be
        /// passed to RemoveNotification.
        /// </summary>
        private readonly Notification m_oslExpiredNotification        = new Notification(NotificationType.Message, Strings.T("OSLCalibration"), Strings.T("OSLCalibration_Expired"), null);
        private readonly Notification m_oslInvalidTimeNotification    = new Notification(NotificationType.Message, Strings.T("OSLCalibration"), Strings.T("OSLCalibration_InvalidTime"), null);
        private readonly Notification m_oslInvalidTempNotification    = new Notification(NotificationType.Message, Strings.T("OSLCalibration"), Strings.T("OSLCalibration_InvalidTemp"), null);

        #endregion

        #region Constructors
        public OslCal(PortModel port) : base(CalibrationType.OSL, new List<PortModel>() { port })
        {
            Ports[0].DeviceChanged += OnDeviceChanged;
            // Binds the device already on the port, since no DeviceChanged event will arrive for
            // it.
            OnDeviceChanged(Ports[0], EventArgs.Empty);
        }
        #endregion

        #region Methods
        public override void Dispose()
        {
            // The ReferencePlaneStatusChanged handler on m_caaDevice is detached on Dispose.
            Ports[0].DeviceChanged -= OnDeviceChanged;
            if (m_caaDevice != null)
                m_caaDevice.ReferencePlaneStatusChanged -= OnStatusChanged;
        }
        #endregion

        #region Properties
        /// <summary>
        /// Status is retrieved from all device ReferencePlanes
        /// </summary>
        public override CalStatus? Status => m_caaDevice?.ReferencePlane.Status;
        /// <summary>
        /// Null while the port has no CAA device.
        /// </summary>
        public override DateTime? Date => m_caaDevice?.ReferencePlane.CalDate;

        /// <summary>
        /// OSL Cals have no single due date
        /// </summary>
        public override DateTime? DueDate => null;
        #endregion

        #region Methods
        /// <summary>
        /// The old device is detached before the field is replaced, so a device that leaves the
        /// port stops driving this calibration.
        /// </summary>
        private void OnDeviceChanged(object sender, EventArgs e)
        {
            if (m_caaDevice != null)
                m_caaDevice.ReferencePlaneStatusChanged -= OnStatusChanged;
            
            m_caaDevice = Ports[0].Device as CaaDeviceModel;
            if (m_caaDevice != null)
                m_caaDevice.ReferencePlaneStatusChanged += OnStatusChanged;

            RaisePropertyChanged("Status");
        }

        /// <summary>
        /// Handler for CaaDeviceModel ReferencePlaneStatusChanged events
        /// </summary>
        private void OnStatusChanged(object sender, ChangeEventArgs<CalStatus> e)
        {
            RaisePropertyChanged("Status");
            // Expired posts m_oslExpiredNotification, Invalid posts m_oslInvalidTimeNotification
            // and CalibratingVerify posts m_oslInvalidTempNotification; only the last is removed
            // here, and only on a move from CalibratingVerify straight to Valid.
            switch (e.To)
            {
                case CalStatus.Expired:
                    AppResources.NotificationManager.AddNotification(m_oslExpiredNotification);
                    break;
                case CalStatus.Invalid:
                    AppResources.NotificationManager.AddNotification(m_oslInvalidTimeNotification);
                    break;
                case CalStatus.CalibratingVerify:
                    AppResources.NotificationManager.AddNotification(m_oslInvalidTempNotification);
                    break;
                case CalStatus.Valid:
                    if (e.From == CalStatus.CalibratingVerify) AppResources.NotificationManager.RemoveNotification(m_oslInvalidTempNotification);
                    break;
            }
        }
        #endregion
    }
}
