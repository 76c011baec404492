/*
 * Tracks the bandwidth calibration date of a CaaDeviceModel attached to a single port, as a
 * ChannelPower calibration. On each device swap the old device's subscriptions are dropped and the
 * date cleared. The new device's date is then fetched asynchronously from its receiver before
 * subscriptions are added. Later BandwidthCalDateChanged events fetch the date again, and feature
 * changes re-raise Status and IsLocked. There is never a due date, only a date that is either
 * present or absent.
 */
using System;
using Gardezo.CaaCommon;
using Gardezo.NimbusCommon.Models;
using Gardezo.UnifyShared.Enums;
using ProtoManDeviceType = Gardezo.Platform.ProtoMan.DeviceType;

namespace Gardezo.UnifyShared.Models.Calibration
{
    public class BandwidthCal : Cal
    {
        public BandwidthCal(PortModel port) : base(CalibrationType.ChannelPower, new System.Collections.Generic.List<PortModel>{port})
        {
            Ports[0].DeviceChanged += OnDeviceChanged;
            OnDeviceChanged(Ports[0], EventArgs.Empty);
        }

        public override void Dispose()
        {
            Ports[0].DeviceChanged -= OnDeviceChanged;
            if (m_caaDevice != null)
            {
                m_caaDevice.PropertyChanged -= OnDevicePropertyChanged;
                m_caaDevice.Caa.Receiver.BandwidthCalDateChanged -= OnBandwidthCalDateChanged;
            }
        }

        /// <summary>
        /// Only Iva devices that are not locked get a status: Valid when a usable date was read,
        /// Expired when none was.
        /// </summary>
        public override CalStatus? Status => m_caaDevice == null ||
                                             m_caaDevice.DeviceType != ProtoManDeviceType.Iva ||
                                             IsLocked
            ? default(CalStatus?)
            : Date.HasValue ? CalStatus.Valid : CalStatus.Expired;

        /// <summary>
        /// True only when a device is attached and its features lack BasicAcquisition; with no
        /// device the null-to-false comparison gives false.
        /// </summary>
        public bool IsLocked => m_caaDevice?.Features.Contains(Feature.BasicAcquisition) == false;
        public override DateTime? Date => m_calDate;
        public override DateTime? DueDate => null;

        /// <summary>
        /// With a device attached, the constructor returns before the date is fetched, and Status
        /// and IsLocked are raised only after the lookup finishes or fails.
        /// </summary>
        private async void OnDeviceChanged(object sender, EventArgs e)
        {
            if (m_caaDevice != null)
            {
                m_calDate = null;
                m_caaDevice.PropertyChanged -= OnDevicePropertyChanged;
                m_caaDevice.Caa.Receiver.BandwidthCalDateChanged -= OnBandwidthCalDateChanged;
            }

            m_caaDevice = Ports[0].Device as CaaDeviceModel;
            if (m_caaDevice != null)
            {
                try
                {
                    // Iwa devices skip the receiver query and keep no date.
                    if (m_caaDevice == null || m_caaDevice.DeviceType == ProtoManDeviceType.Iwa)
                    {
                        m_calDate = null;
                    }
                    else
                    {
                        DateTime date = await m_caaDevice.Caa.Receiver.GetBandwidthCalDateAsync();
                        // A receiver reporting a date in 2015 leaves Date null, so an unlocked Iva
                        // device shows Expired; a year of 2016 gives Valid.
                        m_calDate = date.Year <= 2015 ? null : (DateTime?) date;
                    }
                }
                catch
                {
                    m_calDate = null;
                }

                // Subscriptions are attached only after the awaited lookup, so changes raised
                // during the fetch do not reach these handlers.
                m_caaDevice.PropertyChanged += OnDevicePropertyChanged;
                m_caaDevice.Caa.Receiver.BandwidthCalDateChanged += OnBandwidthCalDateChanged;
            }

            RaisePropertyChanged(nameof(Status));
            RaisePropertyChanged(nameof(IsLocked));
        }

        private void OnDevicePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == nameof(CaaDeviceModel.Features))
            {
                RaisePropertyChanged(nameof(Status));
                RaisePropertyChanged(nameof(IsLocked));
            }
        }

        private async void OnBandwidthCalDateChanged(object sender, EventArgs e)
        {
            try
            {
                // Like the device-change path, dates in 2015 or earlier are treated as no calibration.
                DateTime date = await m_caaDevice.Caa.Receiver.GetBandwidthCalDateAsync();
                m_calDate = date.Year <= 2015 ? null : (DateTime?) date;
            }
            catch
            {
                m_calDate = null;
            }

            RaisePropertyChanged(nameof(Status));
        }

        private CaaDeviceModel m_caaDevice;
        private DateTime? m_calDate;
    }
}
