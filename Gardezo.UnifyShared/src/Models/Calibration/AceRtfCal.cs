/*
 * Reports the calibration state of an IRTF device attached to a single port, as a PimPal
 * calibration. It follows the port's device by moving its PropertyChanged subscription on each
 * swap. It re-raises Status when the device's connection or due date changes.
 */
using System;
using Gardezo.CaaCommon;
using Gardezo.UnifyShared.Capabilities;
using Gardezo.UnifyShared.Enums;

namespace Gardezo.UnifyShared.Models.Calibration
{
    public class AceRtfCal : Cal
    {
        public AceRtfCal(PortModel port) : base(CalibrationType.PimPal, new System.Collections.Generic.List<PortModel>{port})
        {
            Ports[0].DeviceChanged += OnDeviceChanged;
            OnDeviceChanged(Ports[0], EventArgs.Empty);
        }

        public override void Dispose()
        {
            Ports[0].DeviceChanged -= OnDeviceChanged;

            if (m_rtf != null)
            {
                m_rtf.PropertyChanged -= OnRTFPropertyChanged;
            }
        }

        /// <summary>
        /// Gives a status only while the device is connected and has a due date. A due date before
        /// today's UTC date yields Warning rather than Expired, and a due date of today is still
        /// Valid.
        /// </summary>
        public override CalStatus? Status =>
            m_rtf?.Connected == true && m_rtf?.CalDueDate != null
                ? m_rtf.CalDueDate.Value.Date >= DateTime.UtcNow.Date ? CalStatus.Valid : CalStatus.Warning
                : default(CalStatus?);

        public override DateTime? Date => m_rtf?.CalDate;
        public override DateTime? DueDate => m_rtf?.CalDueDate;

        private void OnDeviceChanged(object sender, EventArgs e)
        {
            if (m_rtf != null)
            {
                m_rtf.PropertyChanged -= OnRTFPropertyChanged;
            }

            m_rtf = Ports[0].Device as IRTF;
            if (m_rtf != null)
            {
                m_rtf.PropertyChanged += OnRTFPropertyChanged;
            }

            RaisePropertyChanged(nameof(Status));
        }

        private void OnRTFPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // A null or empty property name means every property may have changed, so it is
            // handled like the two named ones.
            if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == nameof(IRTF.Connected) ||
                e.PropertyName == nameof(IRTF.CalDueDate))
            {
                RaisePropertyChanged(nameof(Status));
            }
        }

        private IRTF m_rtf;
    }
}
