/*
 * Keeps the shared registry of calibrations, grouped into CalCollections by port set, and hands
 * out reference-counted calibrations to traces and ports. GetCal and GetSinglePortCalCollection
 * find or create the calibration that matches a trace type or device type and raise its count.
 * ReleaseCal lowers the count and, at zero, removes the calibration from its collection, drops the
 * collection if it is empty, and disposes the calibration. The public entry points take the same
 * lock, and the private helpers are only called inside it.
 */
using GalaSoft.MvvmLight;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using Gardezo.CaaCommon;
using Gardezo.Platform;
using Gardezo.UnifyShared.Enums;
using Gardezo.UnifyShared.Capabilities;

namespace Gardezo.UnifyShared.Models.Calibration
{
    /// <summary>
    /// This class represents the set of all calibrations in the UI and is the primary API for interacting with calibrations
    /// </summary>
    public class CalibrationModel : ObservableObject, IEnumerable<CalCollection>, INotifyCollectionChanged
    {
        #region Members

        /// <summary>
        /// Returned to every trace that cannot be calibrated; it is never put into a collection and
        /// never disposed.
        /// </summary>
        private readonly NoCal m_noCal = new NoCal();
        /// <summary>
        /// Swapped for a new immutable list on each change, so enumerators already handed out are
        /// unaffected by later adds and removes.
        /// </summary>
        private ImmutableList<CalCollection> m_calCollections = ImmutableList.Create<CalCollection>();
        /// <summary>
        /// Guards the registry and the reference counts; Monitor locks are reentrant, which
        /// ReleaseCal's recursion and its calls from the other locked methods depend on.
        /// </summary>
        private object m_lock = new object();

        #endregion

        #region Constructors

        public CalibrationModel()
        {

        }

        #endregion

        #region Methods

        /// <summary>
        /// Get the appropriate calibration for a trace
        /// </summary>
        /// <param name="trace">Trace object</param>
        /// <returns>Cal object</returns>
        public Cal GetCal(TraceModel trace)
        {
            lock (m_lock)
            {
                Cal cal = null;
                // The chosen calibration's count is raised once after the switch, so each
                // successful call must be balanced by one ReleaseCal.
                switch (trace.Type)
                {
                    case MeasurementType.DTF:
                    case MeasurementType.ReturnLoss:
                    case MeasurementType.CableLoss:
                        // Reflection measurements use the port's OSL calibration only when the
                        // first instrument is IVA; any other case gets the shared uncalibrated
                        // object.
                        if (trace.Port1 != null && trace.InstrumentType1 == InstrumentType.IVA)
                        {
                            cal = GetCal<OslCal>(trace.Port1);
                            if (cal == null)
                                AddCal(cal = new OslCal(trace.Port1));
                        }
                        else
                        {
                            cal = m_noCal;
                        }
                        break;
                    case MeasurementType.Transmission:
                        // Needs two distinct ports; a missing port or the same port twice gives
                        // the uncalibrated object.
                        if (trace.Port1 != null && trace.Port2 != null && trace.Port1 != trace.Port2)
                        {
                            // Ports are passed as Port1, Port2, while the stored collection ports
                            // come from the cal's list, which CalCollection sorts. The lookup
                            // therefore tries both orders so that one cal is shared.
                            cal = GetCal<TransometerCal>(trace.Port1, trace.Port2) ?? GetCal<TransometerCal>(trace.Port2, trace.Port1);
                            if (cal == null)
                                AddCal(cal = new TransometerCal(new List<PortModel> { trace.Port1, trace.Port2 }));
                        }
                        else
                        {
                            cal = m_noCal;
                        }
                        break;
                    case MeasurementType.Spectrum:
                        if (trace.Port1 != null && trace.InstrumentType1 == InstrumentType.IVA)
                        {
                            cal = GetCal<BandwidthCal>(trace.Port1);
                            if (cal == null)
                                AddCal(cal = new BandwidthCal(trace.Port1));
                        }
                        else
                        {
                            cal = m_noCal;
                        }
                        break;
                    case MeasurementType.PIM:
                        cal = m_noCal;
                        break;
                    // Example: two DTP traces on port P with different props give one DtpCal with
                    // count 2 and two DtpSweepCals with count 1 each; releasing both sweep cals
                    // walks the DtpCal back to 0 and removes it.
                    case MeasurementType.DTP:
                        if (trace.Port1 != null)
                        {
                            DtpCal dtpCal = GetCal<DtpCal>(trace.Port1);
                            if (dtpCal == null)
                                AddCal(dtpCal = new DtpCal(trace.Port1));
                            // The parent DtpCal is counted once per DTP trace here, while the
                            // sweep cal returned below gets its count from the shared increment
                            // after the switch.
                            dtpCal.ReferenceCount++;

                            RTFPimometerProps props = new RTFPimometerProps(trace);
                            // Traces whose props compare equal share one sweep cal; a new one is
                            // added to the DtpCal, not to a CalCollection.
                            DtpSweepCal dtpSweepCal = dtpCal.AllDtpSweepCals.FirstOrDefault(c => c.Props.Equals(props));
                            if (dtpSweepCal == null)
                                dtpCal.Add(dtpSweepCal = new DtpSweepCal(dtpCal, trace.Port1, props));
                            cal = dtpSweepCal;
                        }
                        else
                        {
                            cal = m_noCal;
                        }
                        break;
                    case MeasurementType.PIMFinder:
                        cal = m_noCal;
                        break;
                    default:
                        throw new Exception($"Unsupported measurement type: {trace.Type}");

                }
                cal.ReferenceCount++;
                return cal;
            }
        }

        /// <summary>
        /// Get the calibration corresponding to the supplied ports
        /// </summary>
        /// <param name="ports">Ports for which a calibration is needed</param>
        /// <returns>Newly instantiated calibration or existing calibration for the supplied ports (null if not existing calibration)</returns>
        private T GetCal<T>(params PortModel[] ports) where T : Cal
        {
            // Finds the collection whose port list matches in the same order, then a calibration
            // of exactly type T, so subclasses do not match; returns null when either is missing.
            return (T)m_calCollections.FirstOrDefault(c => c.Ports.SequenceEqual(ports))?.FirstOrDefault(c => c.GetType() == typeof(T));
        }

        /// <summary>
        /// Handler for property changed events fired by calibrations
        /// </summary>
        private void OnCalPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Update all CalCollection status when any calibration status changes
            if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "Status")
            {
                // Every collection is refreshed, not only the one holding the sender; a null or
                // empty property name counts as all properties changed.
                foreach (CalCollection calCollection in m_calCollections)
                {
                    calCollection.UpdateStatus();
                }
            }
        }

        /// <summary>
        /// Adds calibration to the appropriate CalCollection
        /// </summary>
        /// <param name="cal">Calibration to add</param>
        private void AddCal(Cal cal)
        {
            // Subscribed here and removed only in ReleaseCal once the count reaches zero.
            cal.PropertyChanged += OnCalPropertyChanged;
            CalCollection calCollection = m_calCollections.FirstOrDefault(c => c.Ports.SequenceEqual(cal.Ports));
            // If cal collection doesn't exist for this set of ports, create it
            if (calCollection == null)
            {
                // CalCollection sorts the list it is given in place by port name and keeps it as
                // its Ports, so later lookups compare against the sorted order.
                calCollection = new CalCollection(cal.Ports);
                m_calCollections = m_calCollections.Add(calCollection);
                // Raised only for a new collection; adding to an existing one is reported by that
                // collection's own CollectionChanged.
                CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, calCollection));
            }
            // Add calibration to appropriate cal collection
            calCollection.Add(cal);
        }
        /// <summary>
        /// Get the RTL/IPA single device calibrations
        /// </summary>
        /// <param name="port">Port</param>
        public void GetSinglePortCalCollection(PortModel port)
        {
            // Returns nothing, but takes one reference on each of two per-port calibrations:
            // OslCal and BandwidthCal for a CAA device, AceIpaCal and AceRtfCal for an IPA device;
            // other devices get nothing.
            lock (m_lock)
            {
                if (port.Device is CaaDeviceModel)
                {
                    OslCal oslCal = GetCal<OslCal>(port);
                    if (oslCal == null)
                        AddCal(oslCal = new OslCal(port));
                    oslCal.ReferenceCount++;

                    BandwidthCal bwCal = GetCal<BandwidthCal>(port);
                    if (bwCal == null)
                        AddCal(bwCal = new BandwidthCal(port));
                    bwCal.ReferenceCount++;
                }
                else if (port.Device is IPADeviceModel)
                {
                    AceIpaCal ipaCal = GetCal<AceIpaCal>(port);
                    if (ipaCal == null)
                        AddCal(ipaCal = new AceIpaCal(port));
                    ipaCal.ReferenceCount++;

                    AceRtfCal rtfCal = GetCal<AceRtfCal>(port);
                    if (rtfCal == null)
                        AddCal(rtfCal = new AceRtfCal(port));
                    rtfCal.ReferenceCount++;
                }
            }
        }

        /// <summary>
        /// Releases the RTL/IPA single device calibrations
        /// </summary>
        /// <param name="port">Port</param>
        public void ReleaseSinglePortCalCollection(PortModel port)
        {
            // Must follow a matching GetSinglePortCalCollection for the same device type, since
            // each lookup goes straight to ReleaseCal, which needs the calibration to exist with a
            // count of at least 1.
            lock (m_lock)
            {
                if (port.Device is CaaDeviceModel)
                {
                    ReleaseCal(GetCal<OslCal>(port));
                    ReleaseCal(GetCal<BandwidthCal>(port));
                }
                else if (port.Device is IPADeviceModel)
                {
                    ReleaseCal(GetCal<AceIpaCal>(port));
                    ReleaseCal(GetCal<AceRtfCal>(port));
                }
            }
        }

        /// <summary>
        /// Release the calibration by decrementing it's reference count and destroying it
        /// </summary>
        /// <param name="cal">Cal to release</param>
        public void ReleaseCal(Cal cal)
        {
            lock (m_lock)
            {
                // A count below 1 means more releases than gets; this is raised as an exception
                // instead of letting the count go negative.
                if (cal.ReferenceCount < 1)
                {
                    throw new InvalidOperationException($"Cal has an invalid reference count ({cal.ReferenceCount}).");
                }
                cal.ReferenceCount--;
                // A sweep cal leaves its DtpCal when its own count reaches zero, and every release
                // of it also releases one reference on the parent, matching the extra increment in
                // GetCal.
                if (cal is DtpSweepCal dtpSweepCal)
                {
                    if (dtpSweepCal.ReferenceCount == 0)
                    {
                        dtpSweepCal.DTPCal.Remove(dtpSweepCal);
                    }
                    ReleaseCal(dtpSweepCal.DTPCal);
                }
                else if (cal.ReferenceCount == 0 && cal != m_noCal)
                {
                    // At zero, other calibrations are removed from their collection, the
                    // collection is dropped once empty, the handler is detached and the
                    // calibration disposed; the shared uncalibrated object is excluded, so its
                    // count only rises and falls.
                    CalCollection calCollection = m_calCollections.FirstOrDefault(c => c.Ports.SequenceEqual(cal.Ports));
                    if (calCollection != null)
                    {
                        calCollection.Remove(cal);
                        if (calCollection.Count <= 0)
                        {
                            m_calCollections = m_calCollections.Remove(calCollection);
                            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, calCollection));
                        }
                    }
                    cal.PropertyChanged -= OnCalPropertyChanged;
                    cal.Dispose();

                }
            }
        }

        #endregion

        #region IEnumerable Implementation

        public IEnumerator<CalCollection> GetEnumerator()
        {
            return m_calCollections.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return m_calCollections.GetEnumerator();
        }

        #endregion

        #region INotifyCollectionChanged Implementation

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        #endregion
    }
}
