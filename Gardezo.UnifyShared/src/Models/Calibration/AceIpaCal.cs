/*
 * Reports the calibration state of whatever IPADeviceModel is attached to a single port, as a
 * PimPal calibration. The constructor subscribes to the port's DeviceChanged and runs the handler
 * once, so the device already on the port is picked up at once. Each device swap moves the
 * PropertyChanged subscription from the old device to the new one. Status, Date and DueDate are
 * read live from the attached device, and Dispose removes both subscriptions.
 */
using System;
using Gardezo.CaaCommon;
using Gardezo.UnifyShared.Capabilities;
using Gardezo.UnifyShared.Enums;

namespace Gardezo.UnifyShared.Models.Calibration
{
    public class AceIpaCal : Cal
    {
        public AceIpaCal(PortModel port) : base(CalibrationType.PimPal, new System.Collections.Generic.List<PortModel>{port})
        {
            Ports[0].DeviceChanged += OnDeviceChanged;
            OnDeviceChanged(Ports[0], EventArgs.Empty);
        }

        public override void Dispose()
        {
            Ports[0].DeviceChanged -= OnDeviceChanged;
            if (m_ipaDevice != null)
            {
                m_ipaDevice.PropertyChanged -= OnPropertyChanged;
            }
        }

        /// <summary>
        /// Null when no IPA device is attached or it has no due date. Otherwise only the day parts
        /// are compared with today's UTC date, so a due date of today is still Valid and one from
        /// yesterday is Expired.
        /// </summary>
        public override CalStatus? Status => m_ipaDevice?.CalibrationDueDate == null
            ? default(CalStatus?)
            : m_ipaDevice.CalibrationDueDate.Value.Date >= DateTime.UtcNow.Date
                ? CalStatus.Valid
                : CalStatus.Expired;

        public override DateTime? Date => m_ipaDevice?.CalibrationDate;
        public override DateTime? DueDate => m_ipaDevice?.CalibrationDueDate;

        public void RefreshCalibrationDates()
        {
            m_ipaDevice?.RefreshCalibrationDates();
        }

        private void OnDeviceChanged(object sender, EventArgs e)
        {
            if (m_ipaDevice != null)
            {
                m_ipaDevice.PropertyChanged -= OnPropertyChanged;
            }

            m_ipaDevice = Ports[0].Device as IPADeviceModel;
            if (m_ipaDevice != null)
            {
                m_ipaDevice.PropertyChanged += OnPropertyChanged;
            }

            RaisePropertyChanged(nameof(Status));
        }

        private void OnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e?.PropertyName == nameof(IPADeviceModel.CalibrationDueDate))
            {
                RaisePropertyChanged(nameof(Status));
                RaisePropertyChanged(nameof(DueDate));
            }
        }

        private IPADeviceModel m_ipaDevice;
    }
}
