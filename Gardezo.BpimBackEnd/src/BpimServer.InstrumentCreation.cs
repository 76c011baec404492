/*
 * Builds live instruments and instrument groups from the system configuration, and handles ACE
 * device queries and iQA registration for the server. CreateInstrument checks the configured
 * instrument, front end and transceiver, stops any live instrument that uses the same modules, and
 * pairs transceiver and front end into a Bpim for the instrument type. It then routes the new
 * instrument's events to the server's broadcast handlers, marks both modules InUse and registers
 * the instrument in Instruments. CreateInstrumentGroup and StartInstruments call CreateInstrument
 * while already holding m_systemConfigLock; this works because C# lock (Monitor) is reentrant on
 * the same thread. GetSystemConfiguration returns at once and rescans hardware in the background.
 */
using Gardezo.AceDriver;
using Gardezo.BpimCommon;
using Gardezo.BpimCommon.PimPal;
using Gardezo.BpimCommon.Production;
using Gardezo.BpimCore;
using Gardezo.BpimCore.Dtp;
using Gardezo.BpimCore.FrontEnd;
using Gardezo.BpimCore.Transceiver;
using Gardezo.FtdiSharp;
using Gardezo.McpUsb;
using Gardezo.Platform;
using NLog;
using Nito.AsyncEx;
using Nito.Disposables;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.Xml;
using System.Threading;
using System.Threading.Tasks;
using Instrument = Gardezo.BpimBackEnd.Instrument;
using System.Runtime.ConstrainedExecution;
using System.ComponentModel;
using Gardezo.PimPalClient;

namespace Gardezo.BpimBackEnd
{
    public partial class BpimServer : Wellebex.Bpim.Server, INotifyPropertyChanged
    {
        /// <summary>
        /// Returns the registered instrument for the id if there is one; otherwise it validates the
        /// configuration, builds the instrument and registers it. Failed lookups throw
        /// KeyNotFoundException, and failed hardware or state checks throw
        /// InvalidOperationException. On any throw, no module status changes and nothing is added
        /// to Instruments.
        /// </summary>
        public Instrument CreateInstrument(int instrumentId)
        {
            Instrument instr;
            // This fast path runs outside the lock and does not recheck module status, so an
            // instrument that is already registered is returned as is.
            if (Instruments.TryGetValue(instrumentId, out instr))
            {
                return instr;
            }

            // Every configuration read and every module status change below happens under this
            // lock. A caller that already holds it, such as CreateInstrumentGroup, can enter again
            // on the same thread.
            lock (m_systemConfigLock)
            {
                m_logger?.LogDebug($"[BPIMServer] CreateInstrument: {instrumentId}");

                //validate instrument
                Gardezo.BpimCommon.SystemConfiguration.Instrument instrumentInfo;
                // Lookups chain through the configured instrument: its FrontEndDeviceId keys
                // FrontEnds and its TransceiverSerialNumber keys Transceivers.
                if (!SystemConfiguration.Instruments.TryGetValue(instrumentId, out instrumentInfo))
                {
                    throw new KeyNotFoundException($"The Instrument with ID {instrumentId} was not found in the system configuration.");
                }

                //validate front end
                Gardezo.BpimCommon.SystemConfiguration.FrontEnd frontEndInfo;
                if (!SystemConfiguration.FrontEnds.TryGetValue(instrumentInfo.FrontEndDeviceId, out frontEndInfo))
                {
                    throw new KeyNotFoundException("The FrontEnd (" + instrumentInfo.FrontEndDeviceId + ") was not found in the system configuration.");
                }

                //validate transceiver
                Gardezo.BpimCommon.SystemConfiguration.Transceiver transceiverInfo;
                if (!SystemConfiguration.Transceivers.TryGetValue(instrumentInfo.TransceiverSerialNumber, out transceiverInfo))
                {
                    throw new KeyNotFoundException("The Transceiver (" + instrumentInfo.TransceiverSerialNumber + ") was not found in the system configuration.");
                }

                //validate instrument type
                if (frontEndInfo.InstrumentType != transceiverInfo.InstrumentType)
                {
                    // A front end and transceiver of different types, for example a Bpim front end
                    // with an Iqa transceiver, are rejected before any hardware manager is
                    // queried.
                    throw new InvalidOperationException($"The FrontEnd and Transceiver need to be the same instrument type. FE: {frontEndInfo.InstrumentType}, TR: {transceiverInfo.InstrumentType}");
                }

                //validate status
                if (frontEndInfo.Status != ModuleStatus.Available)
                {
                    // For the Bpim type the message names the module ("FrontEnd"); for every other
                    // type it says "Instrument". The same rule applies to the transceiver check
                    // below.
                    var str = frontEndInfo.InstrumentType == Gardezo.BpimCommon.InstrumentType.Bpim ? "FrontEnd" : "Instrument";
                    throw new InvalidOperationException($"{str} not available. Status: \"{frontEndInfo.Status}\".");
                }
                if (transceiverInfo.Status != ModuleStatus.Available)
                {
                    var str = transceiverInfo.InstrumentType == Gardezo.BpimCommon.InstrumentType.Bpim ? "Transceiver" : "Instrument";
                    throw new InvalidOperationException($"{str} not available. Status: \"{transceiverInfo.Status}\".");
                }

                //validate RTF
                Gardezo.BpimCommon.SystemConfiguration.Rtf rtfInfo = null;
                // The RTF is optional. The result of TryGetValue is ignored, so rtfInfo stays null
                // when the serial is not configured, and the RTF linking step near the end is
                // skipped.
                SystemConfiguration.Rtfs.TryGetValue(instrumentInfo.RtfSerialNumber, out rtfInfo);

                string name = instrumentInfo.Name;

                // Collects live instruments that would share hardware with the new one. Bpim
                // instruments match on front end DeviceID or transceiver serial; Iqa and Iba
                // instruments match on front end serial only. Simulated instruments have no case
                // and never conflict. Example: if instrument 3 uses front end "A" and instrument 5
                // is configured with front end "A", id 3 is collected.
                var conflictingInstruments = new List<int>();
                foreach (var e in Instruments.Values)
                {
                    switch (e.InstrumentType)
                    {
                        case Gardezo.BpimCommon.InstrumentType.Bpim:
                            {
                                // The casts assume the front end and transceiver objects match the
                                // instrument's type. A mismatch throws InvalidCastException out of
                                // CreateInstrument.
                                var bpim = (BpimFrontEnd)e.Bpim.FrontEnd;
                                var transceiver = (BpimTransceiver)e.Bpim.Transceiver;
                                if (bpim.DeviceID == instrumentInfo.FrontEndDeviceId || transceiver.SerialNumber == instrumentInfo.TransceiverSerialNumber)
                                {
                                    conflictingInstruments.Add(e.Id);
                                }
                                break;
                            }
                        case Gardezo.BpimCommon.InstrumentType.Iqa:
                            {
                                var fe = (IqaFrontEnd)e.Bpim.FrontEnd;
                                if (fe.SerialNumber == instrumentInfo.FrontEndDeviceId)
                                {
                                    conflictingInstruments.Add(e.Id);
                                }
                            }
                            break;
                        case Gardezo.BpimCommon.InstrumentType.Iba:
                            {
                                var fe = (IbaFrontEnd)e.Bpim.FrontEnd;
                                if (fe.SerialNumber == instrumentInfo.FrontEndDeviceId)
                                {
                                    conflictingInstruments.Add(e.Id);
                                }
                            }
                            break;
                    }
                }

                // Each conflicting instrument is removed from Instruments and then stopped
                // synchronously while holding its own lock. Any other caller that locks the same
                // instrument waits until Stop finishes. An exception from Stop propagates out of
                // CreateInstrument.
                foreach (int id in conflictingInstruments)
                {
                    Instrument removed;
                    if (Instruments.TryRemove(id, out removed))
                    {
                        lock (removed)
                        {
                            removed.Stop().GetAwaiter().GetResult();
                        }
                    }
                }

                // The front end type is the same as the transceiver type, as checked above. A type
                // with no case here leaves instr null, which ends in the "Unable to create
                // instrument." exception.
                switch (frontEndInfo.InstrumentType)
                {
                    case Gardezo.BpimCommon.InstrumentType.Simulated:
                        {
                            if (SystemConfiguration.EnableSimulatedInstruments)
                            {
                                SimulatedDevice sim;
                                // When no simulated device is registered under the transceiver
                                // serial, instr stays null and the null check after the switch
                                // throws.
                                if (m_simDevices.TryGetValue(instrumentInfo.TransceiverSerialNumber, out sim))
                                {
                                    var bpim = new Bpim(sim.Transceiver, sim.FrontEnd);
                                    instr = new Instrument(instrumentId, name, bpim, this, m_ace, m_logger, Gardezo.BpimCommon.InstrumentType.Simulated);
                                }
                            }
                            else
                            {
                                throw new InvalidOperationException("Simulated instruments are not enabled.");
                            }
                            break;
                        }
                    case Gardezo.BpimCommon.InstrumentType.Bpim:
                        {
                            // BpimFrontEndManager is searched by DeviceID value rather than by
                            // key, and the first match wins.
                            var fe = (BpimFrontEnd)null;
                            foreach (var f in BpimFrontEndManager.FrontEnds)
                            {
                                if (f.Value.DeviceID == instrumentInfo.FrontEndDeviceId)
                                {
                                    fe = f.Value;
                                    break;
                                }
                            }

                            if (fe == null)
                            {
                                throw new InvalidOperationException("Unable to create the BPIM instrument. The FrontEnd module (" + instrumentInfo.FrontEndDeviceId + ") was not found.");
                            }

                            BpimTransceiver trx;
                            if (!BpimTransceiverManager.Transceivers.TryGetValue(instrumentInfo.TransceiverSerialNumber, out trx))
                            {
                                throw new InvalidOperationException("Unable to create the BPIM instrument. The Transceiver module (" + instrumentInfo.TransceiverSerialNumber + ") was not found.");
                            }

                            // A transceiver can be used only with a calibration whose CalFile is
                            // non-empty and exists on disk. A missing object, an empty path or a
                            // deleted file all refuse creation.
                            if (trx.Calibration == null || string.IsNullOrEmpty(trx.Calibration.CalFile) || !File.Exists(trx.Calibration.CalFile))
                            {
                                throw new InvalidOperationException("BPIM Transceiver module (" + instrumentInfo.TransceiverSerialNumber + ") calibration file was not found.");
                            }

                            var bpim = new Bpim(trx, fe);
                            instr = new Instrument(instrumentId, name, bpim, this, m_ace, m_logger, Gardezo.BpimCommon.InstrumentType.Bpim);
                            break;
                        }
                    case Gardezo.BpimCommon.InstrumentType.Iba:
                        {
                            // Unlike Bpim, Iba front ends are looked up directly by
                            // FrontEndDeviceId as the dictionary key.
                            if (!IbaFrontEndManager.FrontEnds.TryGetValue(instrumentInfo.FrontEndDeviceId, out IbaFrontEnd fe))
                            {
                                throw new InvalidOperationException("[CreateInstrument] The FrontEnd module was not found.");
                            }

                            if (!IbaTransceiverManager.Transceivers.TryGetValue(instrumentInfo.TransceiverSerialNumber, out IbaTransceiver trx))
                            {
                                throw new InvalidOperationException("[CreateInstrument] The Transceiver module was not found.");
                            }

                            if (trx.Calibration == null || string.IsNullOrEmpty(trx.Calibration.CalFile) || !File.Exists(trx.Calibration.CalFile))
                            {
                                throw new InvalidOperationException("iBA Transceiver (" + instrumentInfo.TransceiverSerialNumber + ") calibration file was not found.");
                            }

                            var bpim = new Bpim(trx, fe);
                            instr = new Instrument(instrumentId, name, bpim, this, m_ace, m_logger, Gardezo.BpimCommon.InstrumentType.Iba);
                            break;
                        }
                    case Gardezo.BpimCommon.InstrumentType.Iqa:
                        {
                            if (!IqaFrontEndManager.FrontEnds.TryGetValue(instrumentInfo.FrontEndDeviceId, out IqaFrontEnd fe))
                            {
                                throw new InvalidOperationException("[CreateInstrument] The FrontEnd module was not found.");
                            }

                            if (!IqaTransceiverManager.Transceivers.TryGetValue(instrumentInfo.TransceiverSerialNumber, out IqaTransceiver trx))
                            {
                                throw new InvalidOperationException("[CreateInstrument] The Transceiver module was not found.");
                            }

                            // Before the check, the iQA calibration is replaced with one built
                            // from the newest calibration file the manager reports. If none is
                            // found, the existing Calibration is kept, and it must still pass the
                            // same file check.
                            var calFile = IqaTransceiverManager.GetLatestCalibrationFile(instrumentInfo.TransceiverSerialNumber);
                            if (!string.IsNullOrEmpty(calFile))
                            {
                                trx.Calibration = new TransceiverCalibration(
                                    instrumentInfo.TransceiverSerialNumber,
                                    calFile,
                                    trx.Configuration);
                            }

                            if (trx.Calibration == null || string.IsNullOrEmpty(trx.Calibration.CalFile) || !File.Exists(trx.Calibration.CalFile))
                            {
                                throw new InvalidOperationException("iQA Transceiver (" + instrumentInfo.TransceiverSerialNumber + ") calibration file was not found.");
                            }

                            var bpim = new Bpim(trx, fe);
                            instr = new Instrument(instrumentId, name, bpim, this, m_ace, m_logger, Gardezo.BpimCommon.InstrumentType.Iqa);
                            break;
                        }
                }

                if (instr == null)
                {
                    throw new InvalidOperationException("Unable to create instrument.");
                }

                // Each handler forwards to the server's matching On… method with instr.Clients.
                // The lambdas capture instr, so Clients is read when an event fires, not when it
                // is subscribed, and clients that join later still receive events.
                instr.NotificationManager.NotificationAdded += (s, e) => { OnNotificationAdded(e.Notification, instr.Clients); };
                instr.NotificationManager.NotificationRemoved += (s, e) => { OnNotificationRemoved(e.ID, instr.Clients); };
                instr.NotificationManager.NotificationsCleared += (s, e) => { OnNotificationsCleared(instr.Clients); };
                instr.Runner.TestChanged += (s, e) => { OnTestChanged(e.Value, instr.Clients); };
                instr.Runner.TestManager.TestStepEvent += (s, e) => { OnTestStepEvent(e.Value, instr.Clients); };
                instr.Runner.TestManager.StepEvent += (s, e) => { OnStepEvent(e.Value, instr.Clients); };
                instr.Runner.TestManager.TestMetadataChanged += (s, e) => { OnTestMetadataChanged(e.Value, instr.Clients); };
                instr.Runner.TestComplete += (s, e) => { OnTestComplete(e.Value, instr.Clients); };
                instr.Runner.TestStepComplete += (s, e) => { OnTestStepComplete(e.Value, instr.Clients); };
                instr.Runner.TestStepStarted += (s, e) => { OnTestStepStarted(e.Value, instr.Clients); };
                instr.Runner.ResultChanged += (s, e) => { OnStepResultChanged(e, instr.Clients); };
                instr.AisgModemConnected += (id) => { OnAISGModemConnectionChanged(id, true, instr.Clients); };
                instr.AisgModemDisconnected += (id) => { OnAISGModemConnectionChanged(id, false, instr.Clients); };
                instr.AisgNodeDiscovered += (id) => { OnAISGNodeDiscovered(id, instr.Clients); };
                instr.AisgNodeConnected += (id) => { OnAISGNodeConnected(id, instr.Clients); };
                // The timeout and scan events carry an argument, but these handlers ignore it and
                // only pass the client list.
                instr.AisgNodeConnectTimeout += (id) => { OnAISGNodeConnectTimeout(instr.Clients); };
                instr.AisgNodeTimeout += (id) => { OnAISGNodeTimeout(instr.Clients); };
                instr.AisgNodeDisconnected += (id) => { OnAISGNodeDisconnected(id, instr.Clients); };
                instr.AisgModemPowerStateChanged += () => { OnAISGModemPowerStateChanged(instr.Clients); };
                instr.AisgModemOverCurrentStateChanged += (oc) => { OnAISGModemOverCurrentStateChanged(oc, instr.Clients); };
                instr.AisgScanStarted += (dt) => { OnAISGScanStarted(instr.Clients); };
                instr.AisgScanComplete += (dt) => { OnAISGScanComplete(instr.Clients); };
                instr.PimPalSweepProgress += (s, e) => { OnPimPalSweepProgress(e, instr.Clients); };
                instr.PimPalSweepResult += (s, e) => { OnPimPalSweepResult(e, instr.Clients); };
                instr.PimPalStepProgress += (s, e) => { OnPimPalStepProgress(e, instr.Clients); };
                instr.PimPalStepsUpdated += (s, e) => { OnPimPalStepsUpdated(e, instr.Clients); };
                instr.PimPalCalibrationStateChanged += (s, e) => { OnPimPalCalibrationStateChanged(e.Value, instr.Clients); };
                instr.CalibrationInfoUpdated += (s, e) => { OnCalibrationInfoUpdated(e.Value, instr.Clients); };

                // Modules are marked InUse only after the instrument is fully built and wired. A
                // later CreateInstrument for another instrument with these modules then fails the
                // Available check, while StartInstruments still accepts InUse.
                frontEndInfo.Status = ModuleStatus.InUse;
                transceiverInfo.Status = ModuleStatus.InUse;

                // RTF linking happens only when an RTF is configured and its model is in the
                // transceiver's supported list.
                if (rtfInfo != null && instr.Bpim.Transceiver.SupportedRtfModels.Contains(rtfInfo.Model))
                {
                    if (instr.InstrumentType == Gardezo.BpimCommon.InstrumentType.Iba)
                    {
                        // wait until RTF is powered on 
                        int checkStartTime = Environment.TickCount;
                        // Polls every 10 ms for at most 1000 ms while the transceiver is still
                        // checking power. The TickCount difference stays correct even if the
                        // counter wraps, because int subtraction wraps the same way. RTF power is
                        // then switched on whether or not the wait timed out.
                        while (instr.Bpim.Transceiver.CheckingPower && (Environment.TickCount - checkStartTime) < 1000)
                        {
                            Thread.Sleep(10);
                        }

                        //turn on rtf power
                        ((IbaFrontEnd)instr.Bpim.FrontEnd).RtfPowerOn = true;
                    }
                    //link transceiver to ip address
                    foreach (var v in m_rtfManager.RtfModules.Values)
                    {
                        // The IP address is linked only for a matching RTF module in IP mode, and
                        // the last matching module wins. The serial is linked below in every case.
                        if (instrumentInfo.RtfSerialNumber == v.SerialNumber)
                        {
                            if(v.Mode == RtfModule.RtfMode.IP)
                            {
                                instr.Bpim.Transceiver.LinkedRtfIpAddress = v.IpAddress;
                            }
                        }
                    }
                    instr.Bpim.Transceiver.LinkedRtfSerial = instrumentInfo.RtfSerialNumber;
                }

                // Copies the instrument's test names into the configuration entry, sorted with the
                // default string comparer, so the configuration reflects what this instrument can
                // run.
                instrumentInfo.Tests = new List<string>(instr.Runner.TestManager.Tests.Keys);
                instrumentInfo.Tests.Sort();

                // The status change is raised while still holding m_systemConfigLock, after the
                // module statuses have been updated.
                InstrumentStatusChanged();
            }

            // Registration happens after the lock is released. TryAdd leaves an existing entry for
            // the same id in place.
            Instruments.TryAdd(instr.Id, instr);
            return instr;
        }

        /// <summary>
        /// Returns the registered group, or resolves each member id into an instrument and builds
        /// the group. Existing instruments are reused, and missing ones are created through
        /// CreateInstrument, which re-enters the lock this method holds.
        /// </summary>
        public InstrumentGroup CreateInstrumentGroup(int groupId)
        {
            InstrumentGroup group;
            if (InstrumentGroups.TryGetValue(groupId, out group))
            {
                return group;
            }

            lock (m_systemConfigLock)
            {
                //validate instrument group
                Gardezo.BpimCommon.SystemConfiguration.InstrumentGroup instrGroup;
                if (!SystemConfiguration.InstrumentGroups.TryGetValue(groupId, out instrGroup))
                {
                    throw new KeyNotFoundException($"The Instrument Group with ID {groupId} was not found in the system configuration.");
                }

                var instruments = new List<Instrument>();
                foreach (var instrId in instrGroup.InstrumentIds)
                {
                    // Any member id missing from the configuration aborts the whole group with
                    // InvalidOperationException. Members created earlier in this loop stay
                    // registered in Instruments.
                    if (SystemConfiguration.Instruments.ContainsKey(instrId))
                    {
                        Instrument instr;
                        if (!Instruments.TryGetValue(instrId, out instr))
                        {
                            instr = CreateInstrument(instrId);
                            if (instr == null)
                            {
                                throw new Exception($"Unable to create instrument (id: {instrId}) in group {instrGroup.Name}");
                            }
                        }
                        instruments.Add(instr);
                    }
                    else
                    {
                        throw new InvalidOperationException("Unable to create instrument group. Instrument ID not found in the system configuration.");
                    }
                }


                //create the group and setup event handling
                group = new InstrumentGroup(groupId, instrGroup.Name, instrGroup.GroupMode, instruments, this, m_logger, SystemConfigurationManager.EnableLogging ? NLog.LogLevel.Debug : NLog.LogLevel.Info);
                // Group events are forwarded to the group's own clients, separately from each
                // member instrument's clients.
                group.GroupTestingStatusChanged += (s, e) => { OnGroupTestingStatusChanged(e.Value, group.Clients); };
                group.GroupTestProgress += (s, e) => { OnGroupTestProgress(e.Value, group.Clients); };

                group.NotificationManager.NotificationAdded += (s, e) => { OnNotificationAdded(e.Notification, group.Clients); };
                group.NotificationManager.NotificationRemoved += (s, e) => { OnNotificationRemoved(e.ID, group.Clients); };
                group.NotificationManager.NotificationsCleared += (s, e) => { OnNotificationsCleared(group.Clients); };

                group.Runner.TestChanged += (s, e) => { OnTestChanged(e.Value, group.Clients); };
                group.Runner.TestManager.TestStepEvent += (s, e) => { OnTestStepEvent(e.Value, group.Clients); };
                group.Runner.TestManager.StepEvent += (s, e) => { OnStepEvent(e.Value, group.Clients); };
                group.Runner.TestManager.TestMetadataChanged += (s, e) => { OnTestMetadataChanged(e.Value, group.Clients); };
                group.Runner.TestComplete += (s, e) => { OnTestComplete(e.Value, group.Clients); };
                group.Runner.TestStepComplete += (s, e) => { OnTestStepComplete(e.Value, group.Clients); };
                group.Runner.TestStepStarted += (s, e) => { OnTestStepStarted(e.Value, group.Clients); };
                group.Runner.ResultChanged += (s, e) => { OnStepResultChanged(e, group.Clients); };

                // Unlike instruments, the group is registered while still holding the lock.
                InstrumentGroups.TryAdd(groupId, group);

                return group;
            }
        }

        /// <summary>
        /// Works in two phases under m_systemConfigLock. First it creates every configured
        /// instrument that is not yet registered and whose modules are Available. Then it starts
        /// every registered instrument in parallel, including instruments that existed before this
        /// call. Failures are logged per instrument and never abort the rest.
        /// </summary>
        public override void StartInstruments(string connectionId)
        {
            m_logger?.LogDebug("Start all instruments");
            lock (m_systemConfigLock)
            {
                foreach (var instrumentId in SystemConfiguration.Instruments.Keys)
                {
                    m_logger?.LogDebug($"Create instrument {instrumentId}");
                    Instrument instrument;
                    // Already registered instruments are skipped here but still started in the
                    // second phase.
                    if (!Instruments.TryGetValue(instrumentId, out instrument))
                    {
                        try
                        {
                            Gardezo.BpimCommon.SystemConfiguration.Instrument instrInfo;
                            if (SystemConfiguration.Instruments.TryGetValue(instrumentId, out instrInfo))
                            {
                                Gardezo.BpimCommon.SystemConfiguration.Transceiver transceiverInfo;
                                if (SystemConfiguration.Transceivers.TryGetValue(instrInfo.TransceiverSerialNumber, out transceiverInfo))
                                {
                                    // A module that is present in the configuration but not
                                    // Available skips the instrument. A module that is absent does
                                    // not skip it: CreateInstrument then throws, and the catch
                                    // below logs the error.
                                    if (transceiverInfo.Status != ModuleStatus.Available)
                                    {
                                        continue;
                                    }
                                }
                                Gardezo.BpimCommon.SystemConfiguration.FrontEnd frontEndInfo;
                                if (SystemConfiguration.FrontEnds.TryGetValue(instrInfo.FrontEndDeviceId, out frontEndInfo))
                                {
                                    if (frontEndInfo.Status != ModuleStatus.Available)
                                    {
                                        continue;
                                    }
                                }
                            }
                            instrument = CreateInstrument(instrumentId);
                        }
                        catch (Exception ex)
                        {
                            m_logger?.LogDebug($"Failed to create instrument {instrumentId}. {ex}");
                        }
                    }
                }
                // Parallel.ForEach blocks until every instrument has been handled. Worker threads
                // do not take m_systemConfigLock; they only take each instrument's own lock while
                // blocking on Start(false, false).
                Parallel.ForEach(Instruments.Values, (instrument) =>
                {
                    try
                    {
                        m_logger?.LogDebug($"Starting instrument {instrument.Id}");
                        Gardezo.BpimCommon.SystemConfiguration.Instrument instrInfo;
                        Gardezo.BpimCommon.SystemConfiguration.Transceiver transceiverInfo;
                        if (SystemConfiguration.Instruments.TryGetValue(instrument.Id, out instrInfo) &&
                            SystemConfiguration.Transceivers.TryGetValue(instrInfo.TransceiverSerialNumber, out transceiverInfo))
                        {
                            // Only transceivers that are Available or InUse are started. InUse
                            // covers instruments created in the first phase, which
                            // CreateInstrument has just marked.
                            if ((transceiverInfo.Status == ModuleStatus.Available || transceiverInfo.Status == ModuleStatus.InUse))
                            {
                                lock (instrument)
                                {
                                    bool rc = instrument.Start(false, false).GetAwaiter().GetResult();
                                    m_logger?.LogDebug($"Started instrument {instrument.Id}: {rc}");
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        m_logger?.LogDebug($"Failed to start instrument {instrument.Id}. {ex}");
                    }
                });
            }
            m_logger?.LogDebug($"Start all instruments done");
        }
        /// <summary>
        /// Returns the current SystemConfiguration immediately. A background task then rescans FTDI
        /// USB devices, refreshes modules and, if the ACE device is open, re-announces it through
        /// OnPimPalConnected. The returned value does not wait for that scan. RefreshModules still
        /// runs when the USB scan throws, because the exception is caught and logged.
        /// </summary>
        public override SystemConfiguration GetSystemConfiguration(string connectionId)
        {
            Task.Run(() => 
            {
                try
                {
                    m_ftdiMonitor.ScanConnectedDevices();
                }
                catch (Exception e)
                {
                    m_logger?.LogDebug($"Error scanning for USB devices. {e}");
                }

                RefreshModules();

                if (m_ace.IsOpen)
                {
                    base.OnPimPalConnected(m_ace.SerialNumber, m_ace.Model, null);
                }
            });

            return SystemConfiguration;
        }

        /// <summary>
        /// Closes the ACE device before rescanning, so a device that is no longer present stays
        /// closed. When devices are found, only the first one in the list is passed to
        /// OnAceConnected.
        /// </summary>
        public override void CheckConnectedPimPal(string connectionId)
        {
            m_ace.Close();
            
            m_ace.Scan();

            if (m_ace.Devices.Count > 0)
                OnAceConnected(this, m_ace.Devices[0]);
        }

        public override string GetConnectedAceModel(string connectionId)
        {
            return m_ace.Model;
        }
        public override string GetConnectedAceSerialNumber(string connectionId)
        {
            return m_ace.SerialNumber;
        }
        
        /// <summary>
        /// Applies only when the connection is mapped to an instrument; otherwise the call does
        /// nothing. Errors are logged rather than returned to the caller.
        /// </summary>
        public override void SetSupportedAceBands(string connectionId, string aceSerialNumber, List<string> supportedBands)
        {
            Instrument instr;
            if (m_instrumentConnections.TryGetValue(connectionId, out instr))
            {
                try 
                {
                    lock (instr)
                    {
                        instr.SetSupportedAceBands(connectionId, aceSerialNumber, supportedBands);
                    }
                }
                catch (Exception e)
                {
                    m_logger?.LogDebug($"Error setting supported ACE bands - {e}");
                }
            }
        }

        /// <summary>
        /// Downloads Instrument.xml from the given address and reads its "Model" property. It
        /// returns "" on any failure, including an address that is rejected.
        /// </summary>
        public override string GetIqaModel(string connectionId, string ipAddress)
        {
            WebClient client = new WebClient();

            string model;
            try
            {
                var uri = new Uri("http://" + ipAddress + "/Instrument.xml");
                // The address is spliced into the URL, so anything that changes the path or adds a
                // query or user info is rejected. Example: "host/x" gives the path
                // "/x/Instrument.xml", which fails the path check, and "host?x=1" moves the file
                // name into the query.
                if (uri.AbsolutePath != "/Instrument.xml" || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.UserInfo))
                {
                    throw new ArgumentException("Invalid iQA address.", nameof(ipAddress));
                }
                // A random file name in the app data folder keeps concurrent downloads from
                // overwriting each other. The file is deleted once the model has been read.
                string filePath = Path.Combine(m_appDataPath, "Instrument_" + Path.GetRandomFileName() + ".xml");
                client.DownloadFile(uri, filePath);
                PropertyBag configPropertyBag = new PropertyBag(filePath);
                model = configPropertyBag.Get("Model", "");
                File.Delete(filePath);
            }
            catch (Exception e)
            {
                m_logger?.LogError("Failed to download Instrument.xml from iQA (" + ipAddress + ").", e);
                model = "";
            }

            return model;
        }

        /// <summary>
        /// Registers an iQA's transceiver and front end by IP address, then returns its
        /// configuration entry. Every failure path returns a new, empty Instrument instead of
        /// throwing: an exception when adding the transceiver, a blank serial, or front end and
        /// transceiver serials that differ. Only the exception path also sends an error
        /// notification to the calling portal client.
        /// </summary>
        public override Gardezo.BpimCommon.SystemConfiguration.Instrument AddIqa(string connectionId, string ipAddress, string model, string name)
        {
            string serial;
            try
            {
                serial = IqaTransceiverManager.AddDevice(ipAddress);
            }
            catch (Exception e)
            {
                PortalClient client;
                if (connectionId != null && m_portalConnections.TryGetValue(connectionId, out client))
                {
                    client.AddNotification(new Gardezo.BpimCommon.Notification(NotificationType.Error, "Add iQA", $"Error adding iQA ({ipAddress}) to the PIM Server", e.Message));
                }
                return new Gardezo.BpimCommon.SystemConfiguration.Instrument();
            }

            if (string.IsNullOrWhiteSpace(serial))
            {
                m_logger?.LogWarning($"Failed to add iQA with IP Address {ipAddress}");
                return new Gardezo.BpimCommon.SystemConfiguration.Instrument();
            }

            string feSerial = IqaFrontEndManager.AddDevice(ipAddress);

            if (feSerial != serial)
            {
                m_logger?.LogWarning($"Failed to add iQA with IP Address {ipAddress}. Frontend and transceiver serials don't match");
                return new Gardezo.BpimCommon.SystemConfiguration.Instrument();
            }

            //Check and see if we already have this instrument in the list
            foreach (var inst in SystemConfiguration.Instruments.Values)
            {
                if (inst.TransceiverSerialNumber == serial)
                {
                    inst.Name = name;
                    UpdateSystemConfiguration(false); 
                    return inst;
                }
            }

            UpdateSystemConfiguration(false);

            m_logger?.LogInfo($"iQA added to server - IP Address: {ipAddress}, Model: {model}");
            // The serials were checked equal above, so the same serial is passed in both serial
            // positions.
            return AddInstrument(connectionId, name, model, serial, serial);
        }
    }
}
