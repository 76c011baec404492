using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Linq;
using GalaSoft.MvvmLight;
using Gardezo.CaaCommon;
using Gardezo.UnifyShared.Capabilities;
using Gardezo.UnifyShared.Enums;

namespace Gardezo.UnifyShared.Models.Calibration
{
    /// <summary>
    /// Represents the entire DTP calibration for a port made up of DtpSweepCals each representing a band, port pair
    /// </summary>
    public class DtpCal : Cal
    {
        #region Members

        private IRTF m_rtf;
        private CalStatus? m_calStatus;
        private ImmutableList<DtpSweepCal> m_allDtpSweepCals = ImmutableList.Create<DtpSweepCal>();
        private List<DtpSweepCal> m_filteredDtpSweepCals = new List<DtpSweepCal>();
        private object m_lock = new object();

        #endregion

        #region Constructors

        public DtpCal(PortModel port) : base (CalibrationType.DTP, new List<PortModel>() { port })
        {
            // The device is evaluated once right away so the initial state matches the port's
            // current device.
            Ports[0].DeviceChanged += OnDeviceChanged;
            OnDeviceChanged(Ports[0], EventArgs.Empty);
        }

        #endregion

        #region Methods

        public override void Dispose()
        {
            Ports[0].DeviceChanged -= OnDeviceChanged;
            // Clearing m_rtf is not needed, because the cal is unreachable after ReleaseCal.
            if (m_rtf != null)
            {
                m_rtf.PropertyChanged -= OnRtfPropertyChanged;
            }
        }
        #endregion

        #region Properties

        /// <summary>
        /// All possible DTP sweep Cal for this port
        /// </summary>
        public IReadOnlyList<DtpSweepCal> AllDtpSweepCals => m_allDtpSweepCals;


        /// <summary>
        /// DTP sweep Cals appropriate for the RTF connected to this port
        /// </summary>
        public IReadOnlyList<DtpSweepCal> FilteredDtpSweepCals => m_filteredDtpSweepCals;

        /// <summary>
        /// DTP Cal status is the lowest status of any DTP sweep Cal
        /// </summary>
        public override CalStatus? Status => m_calStatus;

        /// <summary>
        /// Localization key identifying status of this cal
        /// </summary>
        public override string CalStatusString => "DTPMode_ZERO";

        /// <summary>
        /// DTP Cals have no date
        /// </summary>
        public override DateTime? Date => null;

        /// <summary>
        /// DTP Cals have no due date
        /// </summary>
        public override DateTime? DueDate => null;

        #endregion

        #region Methods

        /// <summary>
        /// Add a DTP sweep cal to the current DTP cal
        /// </summary>
        /// <param name="dtpSweepCal">DTP sweep cal to add</param>
        public void Add(DtpSweepCal dtpSweepCal)
        {
            lock (m_lock)
            {
                m_allDtpSweepCals = m_allDtpSweepCals.Add(dtpSweepCal);
                // If RTF is available, retrieve calibration keys for the sweep cal
                if (m_rtf != null)
                {
                    try
                    {
                        // Keys are fetched only when an RTF is attached. Otherwise OnDeviceChanged
                        // fills them in later.
                        dtpSweepCal.CalibrationKeys = m_rtf.GetCalibrationKeys(dtpSweepCal.Props);
                    }
                    catch
                    {
                        // Could have a moment where assignment is successful and then unsuccessful if RTF is unplugged during the assignment
                    }
                }
                UpdateFilteredDtpSweepCals();
                UpdateStatus();
            }
        }

        /// <summary>
        /// Remove a DTP sweep cal from the current DTP cal
        /// </summary>
        /// <param name="dtpSweepCal">DTP sweep cal to remove</param>
        public void Remove(DtpSweepCal dtpSweepCal)
        {
            lock (m_lock)
            {
                m_allDtpSweepCals = m_allDtpSweepCals.Remove(dtpSweepCal);
                UpdateFilteredDtpSweepCals();
                UpdateStatus();
            }
        }

        /// <summary>
        /// Update the filtered collection of DTP sweep cals based on the current RTF device
        /// </summary>
        private void UpdateFilteredDtpSweepCals()
        {
            // If no RTF is connected than show no DTP sweep cals
            var rtfDevice = Ports[0].Device;
            var rtf = rtfDevice as IRTF;
            // With no RTF, or an instrument model missing from the manager, the filtered list is
            // emptied and the status becomes null.
            if (rtfDevice == null || rtf == null || !AppResources.InstrumentManager.InstrumentsByModel.TryGetValue(rtfDevice.InstrumentModel, out var instrument))
            {
                m_filteredDtpSweepCals = new List<DtpSweepCal>();
            }
            else
            {
                // If RTF is connected then filter by all DTP sweep cals that match this RTF
                string rtfModel = rtf.Model;
                // A sweep cal is kept only if its band/port pair exists on the instrument and that
                // band lists the current RTF model.
                m_filteredDtpSweepCals = m_allDtpSweepCals.Where(c => instrument.RxBands.TryGetValue(c.Props.BandPortPairName, out var rxBand) && rxBand.RTFModels.Contains(rtfModel)).ToList();
            }
            RaisePropertyChanged("FilteredDtpSweepCals");
        }

        /// <summary>
        /// Update the calibration status based on filtered DTP sweep cal statuses and RTF CalibrationKeys
        /// </summary>
        public void UpdateStatus()
        {
            lock (m_lock)
            {
                // A disconnected or missing RTF clears every sweep status, including those
                // filtered out.
                if (m_rtf?.Connected ?? false)
                {
                    List<int> calibrationKeys = m_rtf.CalibrationKeys;
                    // With no applicable sweep cals, the overall status stays null instead of
                    // Valid.
                    CalStatus? dtpCalStatus = m_filteredDtpSweepCals.Count > 0 ? (CalStatus?)CalStatus.Valid : (CalStatus?)null;
                    foreach (var c in m_filteredDtpSweepCals)
                    {
                        // If all of the DTP sweep cal keys are present in the RTF cal keys then this DTP sweep cal is valid
                        if (calibrationKeys != null && c.CalibrationKeys != null && c.CalibrationKeys.All(key => calibrationKeys.Contains(key)))
                        {
                            c.SetStatus(CalStatus.Valid);
                        }
                        else
                        {
                            // If any DTP sweep cal is invalid then the overall DTP cal is invalid
                            c.SetStatus(CalStatus.Invalid);
                            dtpCalStatus = CalStatus.Invalid;
                        }
                    }
                    SetStatus(dtpCalStatus);
                }
                else
                {
                    // If no RTF is connected than set all DTP sweep cal statuses to null
                    foreach (var c in m_allDtpSweepCals)
                    {
                        c.SetStatus(null);
                    }
                    SetStatus(null);
                }
            }
        }

        /// <summary>
        /// Set the overall DTP cal status and notify consumers that the status changed
        /// </summary>
        private void SetStatus(CalStatus? calStatus)
        {
            if (m_calStatus != calStatus)
            {
                m_calStatus = calStatus;
                RaisePropertyChanged("Status");
            }
        }

        /// <summary>
        /// Handler for device changed event of the DTP cal's port.  Ensures the DTP cal is monitoring the correct RTF device.
        /// </summary>
        private void OnDeviceChanged(object sender, EventArgs e)
        {
            lock (m_lock)
            {
                // Remove the property changed handler for the existing RTF device
                if (m_rtf != null)
                {
                    m_rtf.PropertyChanged -= OnRtfPropertyChanged;
                    // The status is cleared before switching devices, so the old RTF's result
                    // never shows against the new one.
                    SetStatus(null);
                }

                // Hook up the property changed handler to the new RTF device
                m_rtf = Ports[0].Device as IRTF;
                if (m_rtf != null)
                {
                    // Update all DTPSweepCal calibration keys
                    foreach (var c in m_allDtpSweepCals)
                    {
                        try
                        {
                            // If fetching fails, the previous keys stay. UpdateStatus then judges
                            // against the new RTF's key list.
                            c.CalibrationKeys = m_rtf.GetCalibrationKeys(c.Props);
                        }
                        catch
                        {
                            // Could have a moment where assignment is successful and then unsuccessful if RTF is unplugged during the assignment
                        }
                        c.SetStatus(null);
                    }
                    // The handler is attached after the keys are refreshed, so events arriving
                    // mid-refresh see consistent keys.
                    m_rtf.PropertyChanged += OnRtfPropertyChanged;
                }
                else
                {
                    // Update all DTPSweepCal calibration keys
                    foreach (var c in m_allDtpSweepCals)
                    {
                        c.CalibrationKeys = null;
                        c.SetStatus(null);
                    }
                }
                UpdateFilteredDtpSweepCals();
                UpdateStatus();
            }
        }

        /// <summary>
        /// Handler for property changed event of the RTF object for the DTP cal's port.
        /// </summary>
        private void OnRtfPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            lock (m_lock)
            {
                // Update the filtered DTP sweep cals when the RTF model changes
                if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == "Model")
                {
                    UpdateFilteredDtpSweepCals();
                    UpdateStatus();
                }

                // Update calibration statuses when RTF changes connected status or calibration keys
                if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == "Connected" || e.PropertyName == "CalibrationKeys")
                {
                    UpdateStatus();
                }
            }
        }
        #endregion
    }
}
