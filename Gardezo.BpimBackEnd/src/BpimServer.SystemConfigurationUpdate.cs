/*
 * Rebuilds the module and instrument status held in the shared SystemConfiguration from the live
 * BPIM, iQA and iBA managers, the RTF manager, any simulated devices and the running instruments,
 * then saves it. Under m_systemConfigLock it snapshots transceiver statuses and resets every
 * module to NotConnected. It then refreshes test lists and raises each discovered module to
 * Available or Uncalibrated. Running instruments with clients claim their modules as InUse, and
 * the method throws when two instruments claim the same one. It can then create one default BPIM
 * instrument, fill in supported RTF models, iQA IP addresses, calibration dates and multi-IBA
 * licence data for each configured instrument, and finally restore statuses from the snapshot. The
 * transceiver managers' power-check timers are paused for the whole run; an exception stops the
 * remaining steps and is logged, but the save and the timer re-enable still follow.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Gardezo.BpimCommon;
using Gardezo.BpimCore;
using Gardezo.BpimCore.Dtp;
using Gardezo.BpimCore.FrontEnd;
using Gardezo.BpimCore.Transceiver;
using Gardezo.IqaCore;
using Gardezo.NimbusCommon.Models;
using Gardezo.Platform;
using Instrument = Gardezo.BpimBackEnd.Instrument;
using Notification = Gardezo.BpimCommon.Notification;
using NotificationType = Gardezo.BpimCommon.NotificationType;
using Path = System.IO.Path;

namespace Gardezo.BpimBackEnd
{
    /// <summary>
    /// Used to communicate between a Web client GUI and a BPIM device.
    /// </summary>
    public partial class BpimServer : Wellebex.Bpim.Server, INotifyPropertyChanged
    {
        /// <summary>
        /// Update server persistent state with SystemConfiguration data.
        /// </summary>
        /// <param name="createDefaultInstrument">If true and only one FrontEnd and one Transceiver exist in SytemConfiguration, create an Instrument.</param>
        public void UpdateSystemConfiguration(bool createDefaultInstrument)
        {
            // Everything from the status snapshot to the status restore runs inside this try. Any
            // exception, including the SystemException thrown when two instruments claim one
            // module, abandons the remaining steps and is logged by the catch at the end. The save
            // and the timer re-enable below still run afterwards.
            try
            {
                // Temporarily disable detection of removed transceivers.
                IbaTransceiverManager?.DisableCheckPowerTimer();
                BpimTransceiverManager?.DisableCheckPowerTimer();
                IqaTransceiverManager?.DisableCheckPowerTimer();

                // The whole rebuild holds m_systemConfigLock, so two calls of this method never
                // interleave their reset and rebuild of the shared SystemConfiguration. If an
                // exception escapes, the lock is released before the outer catch runs.
                lock (m_systemConfigLock)
                {
                    m_logger?.LogDebug($"[BPIMServer] Updating System Configuration.");

                    // With no SystemConfiguration there is nothing to rebuild. An error
                    // notification is queued, the paused timers are re-enabled here, and the
                    // method returns before SaveSystemConfiguration, so nothing is written.
                    if (SystemConfiguration == null)
                    {
                        m_notificationManager.AddNotification(
                            new Notification(NotificationType.Error,
                                "Unable to update SystemConfiguration",
                                "The SystemConfiguration has not yet been created"
                            ));
                        IbaTransceiverManager?.EnableCheckPowerTimer();
                        BpimTransceiverManager?.EnableCheckPowerTimer();
                        IqaTransceiverManager?.EnableCheckPowerTimer();
                        return;
                    }

                    // Records each configured transceiver's current status under its configuration
                    // key before the reset below wipes it. The snapshot is read back at the end to
                    // restore the status of modules still reported by the hardware managers. Keys
                    // added later in this pass are not in the snapshot, so those modules keep the
                    // status computed for them here.
                    foreach (var (key, transceiver) in SystemConfiguration.Transceivers)
                    {
                        // An existing snapshot entry is overwritten and a missing one is added, so
                        // the snapshot holds this call's starting status for every configured
                        // transceiver. Entries for keys that are no longer in
                        // SystemConfiguration.Transceivers are left untouched.
                        if (m_systemTransceiversStatus.TryGetValue(key, out var moduleStatus))
                        {
                            m_systemTransceiversStatus[key] = transceiver.Status;
                        }
                        else
                        {
                            m_systemTransceiversStatus.TryAdd(key, transceiver.Status);
                        }
                    }

                    // reset all
                    foreach (var frontEnd in SystemConfiguration.FrontEnds.Values)
                    {
                        // Every module starts as NotConnected. Only modules found below by a
                        // hardware manager, by the simulated-device pass or by the RTF manager are
                        // raised to Available or Uncalibrated; configured modules that nothing
                        // reports stay NotConnected.
                        frontEnd.Status = ModuleStatus.NotConnected;
                        // Options is cleared because the BPIM pass below rebuilds it by appending
                        // letters. Without this, each call would append the same letters again,
                        // e.g. "DB" would become "DBDB" on the second call.
                        frontEnd.Options = "";
                    }

                    foreach (var transceiver in SystemConfiguration.Transceivers.Values)
                    {
                        transceiver.Status = ModuleStatus.NotConnected;
                    }

                    foreach (var rtf in SystemConfiguration.Rtfs.Values)
                    {
                        rtf.Status = ModuleStatus.NotConnected;
                    }

                    // We need to update the instruments configured tests BEFORE the InstrumentGroups are checked,
                    // because a group assigned to a tests list will get its list updated when checked
                    foreach (var (key, instrument) in SystemConfiguration.Instruments)
                    {
                        // Only configured instruments that also exist in the live Instruments map
                        // get their list replaced. The list is rebuilt from the runner's
                        // test-manager keys and sorted with the default string comparer, so its
                        // order doesn't depend on the order in which the keys are enumerated.
                        if (Instruments.TryGetValue(key, out Instrument? value))
                        {
                            instrument.Tests = new List<string>(value.Runner.TestManager.Tests.Keys);
                            instrument.Tests.Sort();
                        }
                    }

                    foreach (var (id, instrumentGroup) in SystemConfiguration.InstrumentGroups)
                    {
                        // The same refresh is applied to groups, matched by id against
                        // InstrumentGroups. A configured group with no live counterpart keeps its
                        // previous test list.
                        if (InstrumentGroups.TryGetValue(id, out var group))
                        {
                            instrumentGroup.Tests = new List<string>(group.Runner.TestManager.Tests.Keys);
                            instrumentGroup.Tests.Sort();
                        }
                    }

                    //Add simulated hardware, if any
                    if (SystemConfiguration.EnableSimulatedInstruments)
                    {
                        // Each simulated device's key is used below as both its front-end key and
                        // its transceiver key in SystemConfiguration.
                        foreach (var device in m_simDevices)
                        {
                            // Devices lacking either part are skipped before any entry is created,
                            // so no front end is added without a transceiver, or the reverse.
                            if (device.Value.Transceiver == null || device.Value.FrontEnd == null)
                            {
                                // this is a Zero Touch simulated instrument
                                m_logger?.LogDebug($"Simulated device {device.Key} does not have a Transceiver or FrontEnd configured.");
                                continue;
                            }

                            // A failure for one device is logged at debug level and the loop
                            // continues with the next device; entries already added for the
                            // failing device stay in SystemConfiguration.
                            try
                            {
                                // A new front-end entry is created only when the key is missing.
                                // An existing entry keeps its model, build standard and type and
                                // only has its status set.
                                if (!SystemConfiguration.FrontEnds.TryGetValue(device.Key, out var frontEndInfo))
                                {
                                    frontEndInfo = new Gardezo.BpimCommon.SystemConfiguration.FrontEnd()
                                    {
                                        SerialNumber = device.Key,
                                        Model = device.Value.Model,
                                        BuildStandard = device.Value.FrontEnd.Configuration.BuildStandard,
                                        InstrumentType = InstrumentType.Simulated
                                    };
                                    SystemConfiguration.FrontEnds.TryAdd(device.Key, frontEndInfo);
                                }
                                // even if already existing in the system configuration, make the FE available
                                // as it was reset to DISABLED above, after a UpdateSystemConfiguration call
                                frontEndInfo.Status = SystemConfiguration.EnableSimulatedInstruments ? ModuleStatus.Available : ModuleStatus.NotConnected;

                                // A new transceiver entry takes its model and build standard from
                                // the device's transceiver configuration; unlike the front end, no
                                // SerialNumber is set on it.
                                if (!SystemConfiguration.Transceivers.TryGetValue(device.Key, out var transceiverInfo))
                                {
                                    transceiverInfo = new Gardezo.BpimCommon.SystemConfiguration.Transceiver()
                                    {
                                        Model = device.Value.Transceiver.Configuration.Model,
                                        BuildStandard = device.Value.Transceiver.Configuration.BuildStandard,
                                        InstrumentType = InstrumentType.Simulated
                                    };
                                    SystemConfiguration.Transceivers.TryAdd(device.Key, transceiverInfo);
                                }

                                // The status follows the simulated calibration alone: no
                                // Calibration object gives Uncalibrated, and any Calibration
                                // object gives Available.
                                if (device.Value.Transceiver?.Calibration == null)
                                    transceiverInfo.Status = ModuleStatus.Uncalibrated;
                                else
                                    transceiverInfo.Status = ModuleStatus.Available;

                                // An instrument already bound to this transceiver serial
                                // suppresses creation, so repeated calls don't add a second
                                // instrument for the same simulated device.
                                var existingInstrumentFound = false;
                                foreach (var (_, existingInstrument) in SystemConfiguration.Instruments)
                                {
                                    if (existingInstrument.TransceiverSerialNumber == device.Key)
                                    {
                                        existingInstrumentFound = true;
                                        break;
                                    }
                                }
                                if (!existingInstrumentFound)
                                {
                                    // The device key is passed in both serial-number positions,
                                    // matching the keys used for the front-end and transceiver
                                    // entries above.
                                    AddInstrument(null, device.Value.Name, device.Value.Model, device.Key, device.Key);
                                }
                            }
                            catch (Exception e)
                            {
                                m_logger?.LogDebug($"Error adding simulated instruments. {e}");
                            }
                        }
                    }

                    // Check BPIM front ends status
                    foreach (var (_, bpimFrontEnd) in BpimFrontEndManager.FrontEnds)
                    {
                        // BPIM front ends are keyed by DeviceID in SystemConfiguration.FrontEnds,
                        // while the entry's SerialNumber comes from the calibration, so the key
                        // and the SerialNumber of one entry can differ.
                        if (!SystemConfiguration.FrontEnds.TryGetValue(bpimFrontEnd.DeviceID, out var frontEndInfo))
                        {
                            frontEndInfo = new Gardezo.BpimCommon.SystemConfiguration.FrontEnd();
                            SystemConfiguration.FrontEnds.TryAdd(bpimFrontEnd.DeviceID, frontEndInfo);
                        }

                        // Without calibration the SerialNumber is blanked and the module is marked
                        // Uncalibrated; with a calibration it takes the calibrated serial and
                        // becomes Available.
                        if (bpimFrontEnd.Calibration == null)
                        {
                            frontEndInfo.SerialNumber = "";
                            frontEndInfo.Status = ModuleStatus.Uncalibrated;
                        }
                        else
                        {
                            frontEndInfo.SerialNumber = bpimFrontEnd.Calibration.SerialNumber;
                            frontEndInfo.Status = ModuleStatus.Available;
                        }

                        // Model, build standard and type are overwritten on every call, including
                        // for entries that existed before, so they match what the manager reports
                        // now.
                        frontEndInfo.Model = bpimFrontEnd.Configuration.Model;
                        frontEndInfo.BuildStandard = bpimFrontEnd.Configuration.BuildStandard;
                        frontEndInfo.InstrumentType = InstrumentType.Bpim;

                        // Options is built in a fixed order: D, then B, then F, then the custom
                        // option number. Example: with OptionD and OptionF set and CustomOption 3,
                        // Options becomes "DF3"; with no options it stays empty.
                        if (bpimFrontEnd.OptionD)
                        {
                            frontEndInfo.Options += "D";
                        }

                        if (bpimFrontEnd.OptionB)
                        {
                            frontEndInfo.Options += "B";
                        }

                        if (bpimFrontEnd.OptionF)
                        {
                            frontEndInfo.Options += "F";
                        }

                        // A CustomOption of zero or less adds nothing; a positive value is
                        // appended as its decimal text after any letters.
                        if (bpimFrontEnd.CustomOption > 0)
                        {
                            frontEndInfo.Options += $"{bpimFrontEnd.CustomOption}";
                        }
                    }

                    // Check BPIM transceivers status
                    foreach (var (_, bpimTransceiver) in BpimTransceiverManager.Transceivers)
                    {
                        // BPIM transceivers are keyed by SerialNumber. A transceiver counts as
                        // calibrated only when both the Calibration object and its CalFile path
                        // are non-null.
                        if (!SystemConfiguration.Transceivers.TryGetValue(bpimTransceiver.SerialNumber, out var transceiverInfo))
                        {
                            transceiverInfo = new Gardezo.BpimCommon.SystemConfiguration.Transceiver();
                            SystemConfiguration.Transceivers.TryAdd(bpimTransceiver.SerialNumber, transceiverInfo);
                        }

                        if (bpimTransceiver.Calibration == null || bpimTransceiver.Calibration.CalFile == null)
                            transceiverInfo.Status = ModuleStatus.Uncalibrated;
                        else
                            transceiverInfo.Status = ModuleStatus.Available;

                        // As with the front ends, model, build standard and type are refreshed on
                        // each call.
                        transceiverInfo.Model = bpimTransceiver.Configuration.Model;
                        transceiverInfo.BuildStandard = bpimTransceiver.Configuration.BuildStandard;
                        transceiverInfo.InstrumentType = InstrumentType.Bpim;
                    }

                    // Check iQA front ends status
                    foreach (var (_, iqaFrontEnd) in IqaFrontEndManager.FrontEnds)
                    {
                        // iQA front ends are keyed and labelled by their SerialNumber and are
                        // marked Available with no calibration check at this stage.
                        if (!SystemConfiguration.FrontEnds.TryGetValue(iqaFrontEnd.SerialNumber, out var frontEndInfo))
                        {
                            frontEndInfo = new Gardezo.BpimCommon.SystemConfiguration.FrontEnd();
                            SystemConfiguration.FrontEnds.TryAdd(iqaFrontEnd.SerialNumber, frontEndInfo);
                        }

                        frontEndInfo.SerialNumber = iqaFrontEnd.SerialNumber;
                        frontEndInfo.Status = ModuleStatus.Available;
                        frontEndInfo.Model = iqaFrontEnd.Configuration.Model;
                        frontEndInfo.BuildStandard = iqaFrontEnd.Configuration.BuildStandard;
                        frontEndInfo.InstrumentType = InstrumentType.Iqa;
                    }

                    // Check iQA transceivers status
                    foreach (var (_, iqaTransceiver) in IqaTransceiverManager.Transceivers)
                    {
                        // Same rule as for BPIM transceivers: a null Calibration or a null CalFile
                        // gives Uncalibrated, anything else gives Available.
                        if (!SystemConfiguration.Transceivers.TryGetValue(iqaTransceiver.SerialNumber, out var transceiverInfo))
                        {
                            transceiverInfo = new Gardezo.BpimCommon.SystemConfiguration.Transceiver();
                            SystemConfiguration.Transceivers.TryAdd(iqaTransceiver.SerialNumber, transceiverInfo);
                        }

                        if (iqaTransceiver.Calibration == null || iqaTransceiver.Calibration.CalFile == null)
                            transceiverInfo.Status = ModuleStatus.Uncalibrated;
                        else
                            transceiverInfo.Status = ModuleStatus.Available;

                        transceiverInfo.Model = iqaTransceiver.Configuration.Model;
                        transceiverInfo.BuildStandard = iqaTransceiver.Configuration.BuildStandard;
                        transceiverInfo.InstrumentType = InstrumentType.Iqa;
                    }
                    // Check iBA front ends status
                    foreach (var (_, ibaFrontEnd) in IbaFrontEndManager.FrontEnds)
                    {
                        // iBA front ends follow the iQA rule. They are keyed by SerialNumber,
                        // marked Available without a calibration check, and each one is logged at
                        // debug level.
                        if (!SystemConfiguration.FrontEnds.TryGetValue(ibaFrontEnd.SerialNumber, out var frontEndInfo))
                        {
                            frontEndInfo = new Gardezo.BpimCommon.SystemConfiguration.FrontEnd();
                            SystemConfiguration.FrontEnds.TryAdd(ibaFrontEnd.SerialNumber, frontEndInfo);
                        }

                        frontEndInfo.SerialNumber = ibaFrontEnd.SerialNumber;
                        frontEndInfo.Status = ModuleStatus.Available;
                        frontEndInfo.Model = ibaFrontEnd.Configuration.Model;
                        frontEndInfo.BuildStandard = ibaFrontEnd.Configuration.BuildStandard;
                        frontEndInfo.InstrumentType = InstrumentType.Iba;
                        m_logger?.LogDebug($"[UpdateSystemConfiguration] Setting {frontEndInfo.InstrumentType} {frontEndInfo.SerialNumber} FE to available");

                    }

                    // Check iBA transceivers status
                    foreach (var (_, ibaTransceiver) in IbaTransceiverManager.Transceivers)
                    {
                        // iBA transceivers use the same Calibration/CalFile rule as the other
                        // transceivers.
                        if (!SystemConfiguration.Transceivers.TryGetValue(ibaTransceiver.SerialNumber, out var transceiverInfo))
                        {
                            transceiverInfo = new Gardezo.BpimCommon.SystemConfiguration.Transceiver();
                            SystemConfiguration.Transceivers.TryAdd(ibaTransceiver.SerialNumber, transceiverInfo);
                        }

                        if (ibaTransceiver.Calibration == null || ibaTransceiver.Calibration.CalFile == null)
                            transceiverInfo.Status = ModuleStatus.Uncalibrated;
                        else
                            transceiverInfo.Status = ModuleStatus.Available;

                        transceiverInfo.Model = ibaTransceiver.Configuration.Model;
                        transceiverInfo.BuildStandard = ibaTransceiver.Configuration.BuildStandard;
                        transceiverInfo.InstrumentType = InstrumentType.Iba;
                    }

                    // Check RTFs status
                    foreach (var (_, rtfModule) in m_rtfManager.RtfModules)
                    {
                        // Every RTF the RTF manager reports becomes Available and takes its model.
                        // Configured RTFs it doesn't report stay NotConnected from the reset.
                        if (!SystemConfiguration.Rtfs.TryGetValue(rtfModule.SerialNumber, out var rtfInfo))
                        {
                            rtfInfo = new Gardezo.BpimCommon.SystemConfiguration.Rtf();
                            SystemConfiguration.Rtfs.TryAdd(rtfModule.SerialNumber, rtfInfo);
                        }

                        rtfInfo.Status = ModuleStatus.Available;
                        rtfInfo.Model = rtfModule.Model;
                    }

                    // Now check instrument status from Nimbus POV
                    m_logger?.LogDebug($"[BPIMServer.UpdateSystemConfiguration] Checking instruments in use.");
                    // Each live instrument is matched to its modules through the concrete
                    // front-end and transceiver types for its InstrumentType. If an instrument's
                    // parts are not of those types, the cast throws InvalidCastException, which
                    // ends the pass the same way as the SystemException below.
                    foreach (var instrument in Instruments.Values)
                    {
                        var frontEndSerialNumber = "";
                        var transceiverSerialNumber = "";
                        // Instruments whose type has no case here, such as Simulated, are not
                        // checked and claim nothing.
                        switch (instrument.InstrumentType)
                        {
                            case InstrumentType.Bpim:
                                // check front end
                                frontEndSerialNumber = ((BpimFrontEnd)instrument.Bpim.FrontEnd).DeviceID;
                                // Only modules present in the configuration are checked. An
                                // instrument whose front-end key is missing gets no warning and
                                // marks nothing.
                                if (SystemConfiguration.FrontEnds.TryGetValue(frontEndSerialNumber, out var feSysInfo))
                                {
                                    // InUse can only have been set by an earlier instrument in
                                    // this loop, since the reset and the discovery passes above
                                    // never set it. Example: two running instruments with clients
                                    // share front end X; the first marks X InUse, and the second
                                    // throws here and ends the whole pass.
                                    if (feSysInfo.Status == ModuleStatus.InUse)
                                    {
                                        throw new SystemException("Two instruments are using the same front end module (" +
                                            frontEndSerialNumber + ") at the same time.");
                                    }

                                    if (feSysInfo.Status == ModuleStatus.Uncalibrated)
                                    {
                                        // Not a BAD ERROR for producing an instrument list for user: a warning, so the other instruments are still checked
                                        m_logger?.LogWarning($"The front end module for instrument {instrument.Id} is not calibrated.");
                                    }

                                    // A NotConnected module only produces a warning while the
                                    // instrument isn't Stopped; the module's status is not
                                    // changed.
                                    if (feSysInfo.Status == ModuleStatus.NotConnected && instrument.Status != InstrumentStatus.Stopped)
                                    {
                                        // Not a BAD ERROR for producing an instrument list for user
                                        m_logger?.LogWarning($"The front end module for instrument {instrument.Id} ({instrument.Model}) is not connected.");
                                    }

                                    // A module is claimed only by an instrument that is Running
                                    // with at least one client. An idle or client-less instrument
                                    // leaves the module's status as it was, so a second instrument
                                    // sharing that module doesn't trigger the exception above.
                                    if (instrument.Status == InstrumentStatus.Running && instrument.ClientsCount > 0)
                                    {
                                        feSysInfo.Status = ModuleStatus.InUse;
                                    }
                                }

                                // check transceiver
                                transceiverSerialNumber = ((BpimTransceiver)instrument.Bpim.Transceiver).SerialNumber;
                                // The transceiver goes through the same four checks as the front
                                // end, with the same rule for claiming it InUse.
                                if (SystemConfiguration.Transceivers.TryGetValue(transceiverSerialNumber, out var tsysinfo))
                                {
                                    if (tsysinfo.Status == ModuleStatus.InUse)
                                    {
                                        throw new SystemException("Two instruments are using the same transceiver module (" +
                                            transceiverSerialNumber + ") at the same time.");
                                    }

                                    if (tsysinfo.Status == ModuleStatus.Uncalibrated)
                                    {
                                        // Not a BAD ERROR for producing an instrument list for user: a warning, so the other instruments are still checked
                                        m_logger?.LogWarning($"The transceiver module for instrument {instrument.Id} is not calibrated.");
                                    }

                                    if (tsysinfo.Status == ModuleStatus.NotConnected && instrument.Status != InstrumentStatus.Stopped)
                                    {
                                        // Not a BAD ERROR for producing an instrument list for user
                                        m_logger?.LogWarning($"The transceiver module for instrument {instrument.Id} ({instrument.Model}) is not connected.");
                                    }

                                    if (instrument.Status == InstrumentStatus.Running && instrument.ClientsCount > 0)
                                    {
                                        tsysinfo.Status = ModuleStatus.InUse;
                                    }
                                }
                                break;

                            case InstrumentType.Iqa:
                                // check front end
                                frontEndSerialNumber = ((IqaFrontEnd)instrument.Bpim.FrontEnd).SerialNumber;
                                // iQA front ends are looked up by SerialNumber rather than
                                // DeviceID.
                                if (SystemConfiguration.FrontEnds.TryGetValue(frontEndSerialNumber, out var iqaFeSysInfo))
                                {
                                    if (iqaFeSysInfo.Status == ModuleStatus.InUse)
                                    {
                                        throw new SystemException("Two instruments are using the same front end module at the same time.");
                                    }

                                    // Unlike BPIM, an Uncalibrated iQA front end throws, which
                                    // stops the whole pass at this instrument.
                                    if (iqaFeSysInfo.Status == ModuleStatus.Uncalibrated)
                                    {
                                        // Not a BAD ERROR for producing an instrument list for user, but maybe should log a warning
                                        throw new SystemException($"The front end module for instrument {instrument.Id} is not calibrated.");
                                    }

                                    // DISABLED is when the front end support file is not found
                                    if (iqaFeSysInfo.Status == ModuleStatus.NotConnected && instrument.Status != InstrumentStatus.Stopped)
                                    {
                                        // Not a BAD ERROR for producing an instrument list for user
                                        m_logger?.LogWarning($"iQA ({instrument.Id}, {instrument.Model}) is not connected.");
                                        // This break leaves the switch, not the foreach. The
                                        // transceiver check below is skipped for this instrument,
                                        // and the loop moves on to the next one.
                                        break;
                                    }

                                    if (instrument.Status == InstrumentStatus.Running && instrument.ClientsCount > 0)
                                    {
                                        iqaFeSysInfo.Status = ModuleStatus.InUse;
                                    }
                                }

                                // check transceiver
                                transceiverSerialNumber = ((IqaTransceiver)instrument.Bpim.Transceiver).SerialNumber;
                                // The iQA transceiver check warns on Uncalibrated and on
                                // NotConnected while the instrument isn't Stopped. Because of the
                                // else-if, a transceiver that triggered the not-connected warning
                                // is never claimed InUse.
                                if (SystemConfiguration.Transceivers.TryGetValue(transceiverSerialNumber, out var iqaTsysinfo))
                                {
                                    if (iqaTsysinfo.Status == ModuleStatus.InUse)
                                    {
                                        throw new SystemException("Two instruments are using the same transceiver module at the same time.");
                                    }

                                    if (iqaTsysinfo.Status == ModuleStatus.Uncalibrated)
                                    {
                                        // Not a BAD ERROR for producing an instrument list for user: a warning, so the other instruments are still checked
                                        m_logger?.LogWarning($"The transceiver module for instrument {instrument.Id} is not calibrated.");
                                    }

                                    // DISABLED is when the transceiver support file is not found
                                    if (iqaTsysinfo.Status == ModuleStatus.NotConnected && instrument.Status != InstrumentStatus.Stopped)
                                    {
                                        // Not a BAD ERROR for producing an instrument list for user
                                        m_logger?.LogWarning($"iQA ({instrument.Id}, {instrument.Model}) is not connected.");
                                    }
                                    else if (instrument.Status == InstrumentStatus.Running && instrument.ClientsCount > 0)
                                    {
                                        iqaTsysinfo.Status = ModuleStatus.InUse;
                                    }
                                }
                                break;

                            case InstrumentType.Iba:
                                // check front end
                                frontEndSerialNumber = ((IbaFrontEnd)instrument.Bpim.FrontEnd).SerialNumber;
                                // iBA mirrors iQA: the front end is looked up by SerialNumber, an
                                // InUse or Uncalibrated front end throws, and a front end that is
                                // NotConnected while the instrument isn't Stopped breaks out of
                                // the switch.
                                if (SystemConfiguration.FrontEnds.TryGetValue(frontEndSerialNumber, out var ibaFeSysInfo))
                                {
                                    if (ibaFeSysInfo.Status == ModuleStatus.InUse)
                                    {
                                        throw new SystemException("Two instruments are using the same front end module at the same time.");
                                    }

                                    if (ibaFeSysInfo.Status == ModuleStatus.Uncalibrated)
                                    {
                                        // Not a BAD ERROR for producing an instrument list for user, but maybe should log a warning
                                        throw new SystemException($"The front end module for instrument {instrument.Id} is not calibrated.");
                                    }

                                    if (ibaFeSysInfo.Status == ModuleStatus.NotConnected && instrument.Status != InstrumentStatus.Stopped)
                                    {
                                        // Not a BAD ERROR for producing an instrument list for user
                                        m_logger?.LogWarning($"iBA ({instrument.Id}, {instrument.Model}) is not connected.");
                                        // Leaves the switch, skipping the transceiver check for
                                        // this instrument.
                                        break;
                                    }

                                    if (instrument.Status == InstrumentStatus.Running && instrument.ClientsCount > 0)
                                    {
                                        ibaFeSysInfo.Status = ModuleStatus.InUse;
                                    }
                                }

                                // check transceiver
                                transceiverSerialNumber = ((IbaTransceiver)instrument.Bpim.Transceiver).SerialNumber;
                                if (SystemConfiguration.Transceivers.TryGetValue(transceiverSerialNumber, out var ibaTsysinfo))
                                {
                                    // For the iBA transceiver, Uncalibrated only logs a warning,
                                    // so an uncalibrated transceiver can still be claimed InUse
                                    // below.
                                    if (ibaTsysinfo.Status == ModuleStatus.InUse)
                                    {
                                        throw new SystemException("Two instruments are using the same transceiver module at the same time.");
                                    }

                                    // To allow testing without a calibrated transceiver
                                    if (ibaTsysinfo.Status == ModuleStatus.Uncalibrated)
                                    {
                                        m_logger?.LogWarning($"The transceiver module for instrument {instrument.Id} is not calibrated.");
                                    }

                                    // DISABLED is when the transceiver support file is not found
                                    else if (ibaTsysinfo.Status == ModuleStatus.NotConnected && instrument.Status != InstrumentStatus.Stopped)
                                    {
                                        // Not a BAD ERROR for producing an instrument list for user
                                        m_logger?.LogWarning($"iBA ({instrument.Id}, {instrument.Model}) is not connected.");
                                        // This break ends the switch before the InUse claim, so a
                                        // transceiver that is NotConnected while its instrument
                                        // isn't Stopped is never marked InUse.
                                        break;
                                    }

                                    if (instrument.Status == InstrumentStatus.Running && instrument.ClientsCount > 0)
                                    {
                                        ibaTsysinfo.Status = ModuleStatus.InUse;
                                    }
                                }
                                break;
                        }
                    }

                    // Check need to create new Instrument
                    if (createDefaultInstrument &&
                        SystemConfiguration.Instruments.Count == 0 &&
                        SystemConfiguration.FrontEnds.Count > 0 &&
                        SystemConfiguration.Transceivers.Count > 0)
                    {
                        // A default instrument is considered only when one is requested, the
                        // configuration has no instruments yet, and at least one front end and one
                        // transceiver exist. Modules of any type count toward those totals, but
                        // only BPIM modules can be paired.
                        m_logger?.LogDebug($"[BPIMServer.UpdateSystemConfiguration] Creating default instrument.");
                        var instrumentCreated = false;
                        // Front ends are tried in the dictionary's enumeration order. The first
                        // Available BPIM front end is paired with the first Available BPIM
                        // transceiver, and instrumentCreated stops both loops after one creation,
                        // so at most one instrument is added per call.
                        foreach (var (bpimFrontEndSn, frontEndInfo) in SystemConfiguration.FrontEnds)
                        {
                            if (frontEndInfo.InstrumentType == InstrumentType.Bpim)
                            {
                                // The model loses everything from the first "-FE" onward, e.g.
                                // "ABC-FE2" becomes "ABC". A model that doesn't contain "-FE", or
                                // starts with it (index 0), is kept whole.
                                var model = frontEndInfo.Model;
                                if (model.IndexOf("-FE") > 0)
                                    model = model.Remove(model.IndexOf("-FE"));
                                foreach (var (bpimTransceiverSn, transceiverInfo) in SystemConfiguration.Transceivers)
                                {
                                    // The front end's status is re-checked for every transceiver,
                                    // so a front end that isn't Available finds no match and the
                                    // outer loop moves on. Modules claimed InUse by the check
                                    // above don't qualify.
                                    if (transceiverInfo.InstrumentType == InstrumentType.Bpim &&
                                        frontEndInfo.Status == ModuleStatus.Available &&
                                        transceiverInfo.Status == ModuleStatus.Available)
                                    {
                                        var fullInstrumentModel = model;
                                        // Non-blank Options are appended after a space, e.g. model
                                        // "ABC" with Options "DF3" gives "ABC DF3". That string is
                                        // used as both the instrument's name and its model.
                                        if (!String.IsNullOrWhiteSpace(frontEndInfo.Options))
                                        {
                                            fullInstrumentModel = model + " " + frontEndInfo.Options;
                                        }

                                        var instrumentName = fullInstrumentModel;
                                        AddInstrument(null, instrumentName, fullInstrumentModel, bpimFrontEndSn, bpimTransceiverSn);
                                        instrumentCreated = true;
                                        break;
                                    }
                                }
                            }

                            if (instrumentCreated)
                                break;
                        }
                    }

                    // Update RTF's supported by each instrument.
                    m_logger?.LogDebug($"[BPIMServer.UpdateSystemConfiguration] Checking RTFs.");
                    // Every configured instrument first gets a fresh empty list. BPIM and
                    // Simulated instruments, and iBA or iQA instruments whose transceiver isn't
                    // connected, therefore end with no supported RTF models rather than a stale
                    // list.
                    foreach (var (_, instrument) in SystemConfiguration.Instruments)
                    {
                        instrument.SupportedRtfModels = new List<string>();

                        if (instrument.InstrumentType == InstrumentType.Iba)
                        {
                            // iBA and iQA instruments take the list reported by their connected
                            // transceiver, looked up by TransceiverSerialNumber in the matching
                            // manager.
                            if (IbaTransceiverManager.Transceivers.TryGetValue(instrument.TransceiverSerialNumber, out var iba))
                            {
                                instrument.SupportedRtfModels = iba.SupportedRtfModels;
                            }
                        }
                        else if (instrument.InstrumentType == InstrumentType.Iqa)
                        {
                            if (IqaTransceiverManager.Transceivers.TryGetValue(instrument.TransceiverSerialNumber, out var iqa))
                            {
                                instrument.SupportedRtfModels = iqa.SupportedRtfModels;
                            }
                        }
                    }

                    foreach (var (_, instrument) in SystemConfiguration.Instruments)
                    {
                        // Only iQA instruments get an IP address, and only while their transceiver
                        // is connected; otherwise the previous IpAddress value is kept.
                        if (instrument.InstrumentType == InstrumentType.Iqa)
                        {
                            if (IqaTransceiverManager.Transceivers.TryGetValue(instrument.TransceiverSerialNumber, out var iqa))
                            {
                                instrument.IpAddress = iqa.IpAddress;
                            }
                        }
                    }

                    // Update instrument calibration date and Multi IBA testing status

                    foreach (var instrument in SystemConfiguration.Instruments.Values)
                    {
                        // Calibration dates are written through FormatCalibationDateString. A
                        // Simulated instrument missing from m_simDevices, or an instrument of a
                        // type without a case here, keeps its previous dates.
                        switch (instrument.InstrumentType)
                        {
                            case InstrumentType.Iba:
                                // The connected-transceiver path requires a Calibration, a CalFile
                                // path and that file existing on disk. If any of these is missing,
                                // the instrument gets the fallback dates instead.
                                if (IbaTransceiverManager.Transceivers.TryGetValue(instrument.TransceiverSerialNumber,
                                    out var ibaTransceiver))
                                {
                                    if (ibaTransceiver.Calibration != null &&
                                        ibaTransceiver.Calibration.CalFile != null &&
                                        File.Exists(ibaTransceiver.Calibration.CalFile))
                                    {
                                        instrument.CalibrationDueDate =
                                            FormatCalibationDateString(ibaTransceiver.Calibration.DueDate);
                                        // CalDate is converted to UTC when present. Otherwise the
                                        // calibration date is taken as 365 days before the due
                                        // date, e.g. a due date 30 days ahead gives a calibration
                                        // date 335 days ago.
                                        var calibrationDateUtc = ibaTransceiver.Calibration.CalDate.HasValue
                                            ? ibaTransceiver.Calibration.CalDate.Value.ToUniversalTime()
                                            : ibaTransceiver.Calibration.DueDate.Subtract(TimeSpan.FromDays(365)); // default to 1 year prior to calibration due date

                                        instrument.CalibrationDate = FormatCalibationDateString(calibrationDateUtc);

                                        instrument.CalibrationEventId = ibaTransceiver.Calibration.CalibrationEventId;
                                    }
                                    else
                                    {
                                        // The fallback puts the due date at yesterday and the
                                        // calibration 365 days back, so the due date is already
                                        // past. CalibrationEventId is left unchanged here.
                                        instrument.CalibrationDueDate = FormatCalibationDateString(DateTime.Today.AddDays(-1));
                                        instrument.CalibrationDate = FormatCalibationDateString(DateTime.Today.AddDays(-365));
                                    }
                                }
                                else
                                {
                                    // Instrument missing in IbaTransceiverManager.Transceivers? Check Transceivers and CalFiles folders:
                                    try
                                    {
                                        // A transceiver the manager doesn't report is rebuilt from
                                        // disk. The configuration file path comes from the
                                        // configured model and build standard, and the calibration
                                        // file is the serial plus ".xml" under
                                        // Calibration/Transceiver in m_appDataPath.
                                        var configFile =
                                            IbaTransceiverManager.GetConfigFilePath(
                                                SystemConfiguration.Transceivers[instrument.TransceiverSerialNumber].Model,
                                                SystemConfiguration.Transceivers[instrument.TransceiverSerialNumber].BuildStandard);
                                        var config = new TransceiverConfiguration(configFile);

                                        var calFile = Path.Combine(m_appDataPath, @"Calibration",
                                            "Transceiver",
                                            instrument.TransceiverSerialNumber + ".xml");
                                        // The rebuilt calibration feeds the same due-date,
                                        // calibration-date and event-id assignments as the
                                        // connected path, including the 365-day default for a
                                        // missing CalDate.
                                        var cal = new TransceiverCalibration(instrument.TransceiverSerialNumber, calFile,
                                            config);
                                        instrument.CalibrationDueDate = FormatCalibationDateString(cal.DueDate);
                                        var calDateUTC = cal.CalDate.HasValue
                                            ? cal.CalDate.Value.ToUniversalTime()
                                            : cal.DueDate.Subtract(TimeSpan.FromDays(365)); // default to 1 year prior to calibration due date

                                        instrument.CalibrationDate = FormatCalibationDateString(calDateUTC);

                                        instrument.CalibrationEventId = cal.CalibrationEventId;
                                    }
                                    catch (Exception ex)
                                    {
                                        // Any exception while building the configuration or the
                                        // calibration leads, after a debug log, to the same
                                        // fallback dates: due yesterday, calibrated 365 days ago.
                                        m_logger?.LogDebug($"Failed to read instrument calibration date. {ex}");
                                        instrument.CalibrationDueDate = FormatCalibationDateString(DateTime.Today.AddDays(-1));
                                        instrument.CalibrationDate = FormatCalibationDateString(DateTime.Today.AddDays(-365));
                                    }
                                }

                                break;

                            case InstrumentType.Iqa:
                                // iQA follows the iBA steps, except that the disk fallback looks
                                // up the configuration file by model alone.
                                if (IqaTransceiverManager.Transceivers.TryGetValue(instrument.TransceiverSerialNumber,
                                    out var iqaTransceiver))
                                {
                                    if (iqaTransceiver.Calibration != null &&
                                        iqaTransceiver.Calibration.CalFile != null &&
                                        File.Exists(iqaTransceiver.Calibration.CalFile))
                                    {
                                        instrument.CalibrationDueDate =
                                            FormatCalibationDateString(iqaTransceiver.Calibration.DueDate);
                                        var calibrationDateUtc = iqaTransceiver.Calibration.CalDate.HasValue
                                            ? iqaTransceiver.Calibration.CalDate.Value.ToUniversalTime()
                                            : iqaTransceiver.Calibration.DueDate.Subtract(TimeSpan.FromDays(365)); // default to 1 year prior to calibration due date

                                        instrument.CalibrationDate = FormatCalibationDateString(calibrationDateUtc);

                                        instrument.CalibrationEventId = iqaTransceiver.Calibration.CalibrationEventId;
                                    }
                                    else
                                    {
                                        instrument.CalibrationDueDate = FormatCalibationDateString(DateTime.Today.AddDays(-1));
                                        instrument.CalibrationDate = FormatCalibationDateString(DateTime.Today.AddDays(-365));
                                    }
                                }
                                else
                                {
                                    // Instrument missing in IqaTransceiverManager.Transceivers? Check Transceivers and CalFiles folders:
                                    try
                                    {
                                        var configFile =
                                            IqaTransceiverManager.GetConfigFilePath(
                                                SystemConfiguration.Transceivers[instrument.TransceiverSerialNumber].Model);
                                        var config = new TransceiverConfiguration(configFile);
                                        var calFile = Path.Combine(m_appDataPath, @"Calibration",
                                            "Transceiver",
                                            instrument.TransceiverSerialNumber + ".xml");
                                        var cal = new TransceiverCalibration(instrument.TransceiverSerialNumber, calFile, config);
                                        instrument.CalibrationDueDate = FormatCalibationDateString(cal.DueDate);
                                        var calDateUtc = cal.CalDate.HasValue
                                            ? cal.CalDate.Value.ToUniversalTime()
                                            : cal.DueDate.Subtract(TimeSpan.FromDays(365)); // default to 1 year prior to calibration due date

                                        instrument.CalibrationDate = FormatCalibationDateString(calDateUtc);

                                        instrument.CalibrationEventId = cal.CalibrationEventId;
                                    }
                                    catch (Exception ex)
                                    {
                                        m_logger?.LogDebug($"Failed to read instrument calibration date. {ex}");
                                        instrument.CalibrationDueDate = FormatCalibationDateString(DateTime.Today.AddDays(-1));
                                        instrument.CalibrationDate = FormatCalibationDateString(DateTime.Today.AddDays(-365));
                                    }
                                }

                                break;

                            case InstrumentType.Bpim:
                                // BPIM uses the same transceiver rule and then also folds in the
                                // front end's calibration.
                                if (BpimTransceiverManager.Transceivers.TryGetValue(instrument.TransceiverSerialNumber,
                                    out var bpimTransceiver))
                                {
                                    if (bpimTransceiver.Calibration != null &&
                                        bpimTransceiver.Calibration.CalFile != null &&
                                        File.Exists(bpimTransceiver.Calibration.CalFile))
                                    {
                                        instrument.CalibrationDueDate =
                                            FormatCalibationDateString(bpimTransceiver.Calibration.DueDate);
                                        var calibrationDateUtc = bpimTransceiver.Calibration.CalDate.HasValue
                                            ? bpimTransceiver.Calibration.CalDate.Value.ToUniversalTime()
                                            : bpimTransceiver.Calibration.DueDate.Subtract(TimeSpan.FromDays(365)); // default to 1 year prior to calibration due date

                                        instrument.CalibrationDate = FormatCalibationDateString(calibrationDateUtc);

                                        instrument.CalibrationEventId = bpimTransceiver.Calibration.CalibrationEventId;

                                        // BPIM also requires front end to be calibrated
                                        BpimFrontEnd? feCal = null;
                                        // The matching front end is found by comparing each
                                        // manager entry's DeviceID with the instrument's
                                        // FrontEndDeviceId. With no match, the transceiver's dates
                                        // and event id stand.
                                        foreach (var (_, bpimFe) in BpimFrontEndManager.FrontEnds)
                                        {
                                            if (bpimFe.DeviceID == instrument.FrontEndDeviceId)
                                            {
                                                feCal = bpimFe;
                                                break;
                                            }
                                        }

                                        if (feCal != null)
                                        {
                                            // Both due dates are compared in UTC and the earlier
                                            // one is kept. Example: a transceiver due in 200 days
                                            // and a front end due in 90 days give the front end's
                                            // due date. A front-end event id, when present,
                                            // replaces the transceiver's.
                                            try
                                            {
                                                // Get the Transceiver.Due Date or Front End Cal Due date depending o which is earlier
                                                if (bpimTransceiver.Calibration.DueDate.ToUniversalTime() >
                                                    feCal.Calibration.DueDate.ToUniversalTime())
                                                {
                                                    instrument.CalibrationDueDate =
                                                        FormatCalibationDateString(feCal.Calibration.DueDate);
                                                }

                                                // The calibration date likewise takes the front
                                                // end's CalDate when that is earlier. A front end
                                                // with no Calibration, or with a null CalDate,
                                                // raises an exception in this block that the catch
                                                // turns into the fallback dates.
                                                if (calibrationDateUtc > feCal.Calibration.CalDate.Value.ToUniversalTime())
                                                {
                                                    instrument.CalibrationDate =
                                                        FormatCalibationDateString(feCal.Calibration.CalDate.Value
                                                            .ToUniversalTime());
                                                }

                                                if (feCal.Calibration.CalibrationEventId.HasValue)
                                                {
                                                    instrument.CalibrationEventId =
                                                        feCal.Calibration.CalibrationEventId;
                                                }
                                            }
                                            catch (Exception e)
                                            {
                                                // The fallback replaces both dates but leaves
                                                // CalibrationEventId at whatever value the
                                                // transceiver assigned above.
                                                m_logger?.LogDebug($"Error reading instrument calibration due date. {e}");
                                                instrument.CalibrationDueDate = FormatCalibationDateString(DateTime.Today.AddDays(-1));
                                                instrument.CalibrationDate = FormatCalibationDateString(DateTime.Today.AddDays(-365));
                                            }
                                        }
                                    }
                                    else
                                    {
                                        instrument.CalibrationDueDate = FormatCalibationDateString(DateTime.Today.AddDays(-1));
                                        instrument.CalibrationDate = FormatCalibationDateString(DateTime.Today.AddDays(-365));
                                    }
                                }
                                else
                                {
                                    // Instrument missing in BpimTransceiverManager.Transceivers? Check Transceivers and CalFiles folders:
                                    try
                                    {
                                        // For a BPIM transceiver the manager doesn't report, the
                                        // calibration path comes from the manager's GetCalFilePath
                                        // rather than the m_appDataPath layout used for iBA and
                                        // iQA. The configuration path comes from the model alone.
                                        var calFile =
                                            BpimTransceiverManager.GetCalFilePath(instrument.TransceiverSerialNumber);
                                        var configFile =
                                            BpimTransceiverManager.GetConfigFilePath(
                                                SystemConfiguration.Transceivers[instrument.TransceiverSerialNumber].Model);
                                        var config = new TransceiverConfiguration(configFile);

                                        var cal = new TransceiverCalibration(instrument.TransceiverSerialNumber, calFile,
                                            config);
                                        instrument.CalibrationDueDate = FormatCalibationDateString(cal.DueDate);
                                        var calDateUtc = cal.CalDate.HasValue
                                            ? cal.CalDate.Value.ToUniversalTime()
                                            : cal.DueDate.Subtract(TimeSpan.FromDays(365)); // default to 1 year prior to calibration due date

                                        instrument.CalibrationDate = FormatCalibationDateString(calDateUtc);

                                        instrument.CalibrationEventId = cal.CalibrationEventId;
                                    }
                                    catch (Exception ex)
                                    {
                                        m_logger?.LogDebug($"Failed to read instrument calibration date. {ex}");
                                        instrument.CalibrationDueDate = FormatCalibationDateString(DateTime.Today.AddDays(-1));
                                        instrument.CalibrationDate = FormatCalibationDateString(DateTime.Today.AddDays(-365));
                                    }
                                }

                                break;

                            case InstrumentType.Simulated:
                                // Simulated instruments look up their device by
                                // TransceiverSerialNumber, the same key the simulated-device pass
                                // matched on.
                                if (m_simDevices.TryGetValue(instrument.TransceiverSerialNumber, out var sim))
                                {
                                    if (sim.Transceiver?.Calibration != null)
                                    {
                                        instrument.CalibrationDueDate = FormatCalibationDateString(sim.Transceiver.Calibration.DueDate);
                                        // If the calibration date does not exist set to one year prior to calibration due date.
                                        var calibrationDateUtc = sim.Transceiver.Calibration.CalDate.HasValue
                                            ? sim.Transceiver.Calibration.CalDate.Value.ToUniversalTime()
                                            : sim.Transceiver.Calibration.DueDate.Subtract(TimeSpan.FromDays(365)); // default to 1 year prior to calibration due date

                                        instrument.CalibrationDate = FormatCalibationDateString(calibrationDateUtc);
                                        instrument.CalibrationEventId = sim.Transceiver.Calibration.CalibrationEventId;
                                    }
                                    else
                                    {
                                        // Without a simulated calibration, both dates are set to
                                        // four days ago, so the due date is already past.
                                        instrument.CalibrationDueDate = FormatCalibationDateString(DateTime.Today.AddDays(-4));
                                        instrument.CalibrationDate = FormatCalibationDateString(DateTime.Today.AddDays(-4));
                                    }
                                }
                                break;
                        }
                    }

                    foreach (var instrument in SystemConfiguration.Instruments.Values)
                    {
                        // Only iBA instruments read a multi-IBA licence file. The code looks first
                        // for the serial plus "-License.xml" in m_signedFeaturesPath, then for a
                        // file named from the serial and Feature.MultiIbaTesting.
                        if (instrument.InstrumentType == InstrumentType.Iba)
                        {
                            try
                            {
                                var multiIbaFeatureFile = Path.Combine(m_signedFeaturesPath,
                                                          $"{instrument.TransceiverSerialNumber}-License.xml");
                                if (!File.Exists(multiIbaFeatureFile))
                                    multiIbaFeatureFile = Path.Combine(m_signedFeaturesPath,
                                        $"{instrument.TransceiverSerialNumber}_{Feature.MultiIbaTesting}.xml");

                                // If neither file is present, the instrument's multi-IBA fields
                                // are left as they were.
                                if (File.Exists(multiIbaFeatureFile))
                                {
                                    var signedFeature = new SignedFeature(multiIbaFeatureFile);
                                    // The file only counts when its Feature text matches
                                    // MultiIbaTesting, ignoring case. Support is then set from
                                    // FeatureIsValid, and the expiry date is formatted with the
                                    // same helper as the calibration dates.
                                    if (signedFeature.Feature != null &&
                                        signedFeature.Feature.Equals(Feature.MultiIbaTesting.ToString(), StringComparison.OrdinalIgnoreCase))
                                    {
                                        m_logger?.LogDebug($"Multi IBA Testing feature file found for {instrument.TransceiverSerialNumber}.");
                                        instrument.IsMultiIbaTestingSupported = signedFeature.FeatureIsValid;
                                        instrument.MultiIbaTestingExpiryDate =
                                            FormatCalibationDateString(signedFeature.FeatureExpiryDate);
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                // A failure reading or parsing the file is logged and leaves the
                                // fields unchanged, and the loop continues with the next
                                // instrument.
                                m_logger?.LogDebug($"Error reading Multi IBA Testing feature file for {instrument.TransceiverSerialNumber}. {e}");
                            }
                        }

                        else if (SystemConfiguration.EnableSimulatedInstruments
                            && instrument.InstrumentType == InstrumentType.Simulated)
                        {
                            // With simulation enabled, every Simulated instrument is treated as
                            // licensed, with an expiry date 365 days from today.
                            instrument.IsMultiIbaTestingSupported = true;
                            instrument.MultiIbaTestingExpiryDate = FormatCalibationDateString(DateTime.Today.AddDays(365));
                        }
                    }

                    // Restore the module status kept from before the reset.
                    m_logger?.LogDebug($"[BPIMServer.UpdateSystemConfiguration] Updating instrument status.");
                    // For each BPIM transceiver that the manager still reports and the snapshot
                    // holds, the status computed in this pass is replaced by the snapshot taken at
                    // the start. This runs after the instrument check, so a snapshot value
                    // overrides any InUse or Available set above.
                    foreach (var (key, transceiver) in BpimTransceiverManager.Transceivers)
                    {
                        if (SystemConfiguration.Transceivers.TryGetValue(key, out var systemTransceiver) &&
                            m_systemTransceiversStatus.TryGetValue(key, out var status))
                        {
                            systemTransceiver.Status = status;
                        }
                    }

                    // The same restore for iQA transceivers.
                    foreach (var (key, transceiver) in IqaTransceiverManager.Transceivers)
                    {
                        if (SystemConfiguration.Transceivers.TryGetValue(key, out var systemTransceiver) &&
                            m_systemTransceiversStatus.TryGetValue(key, out var status))
                        {
                            systemTransceiver.Status = status;
                        }
                    }

                    // Front ends are matched in SystemConfiguration by SerialNumber, but their
                    // status is looked up in the transceiver snapshot using the front-end
                    // manager's key. A snapshot value of ERROR becomes Available; any other value
                    // is copied as it is.
                    foreach (var (key, frontEnd) in IqaFrontEndManager.FrontEnds)
                    {
                        if (SystemConfiguration.FrontEnds.TryGetValue(frontEnd.SerialNumber, out var systemFrontEnd) &&
                            m_systemTransceiversStatus.TryGetValue(key, out var status))
                        {
                            // keep AVAILABLE or UNCALIBRATED imported from system configuration file
                            if (status != ModuleStatus.ERROR)
                            {
                                systemFrontEnd.Status = status;
                            }
                            else
                            {
                                systemFrontEnd.Status = ModuleStatus.Available;
                            }
                        }
                    }

                    // The same restore for iBA transceivers. BPIM front ends, RTFs and simulated
                    // modules get no restore and keep the status from this pass.
                    foreach (var (key, transceiver) in IbaTransceiverManager.Transceivers)
                    {
                        if (SystemConfiguration.Transceivers.TryGetValue(key, out var systemTransceiver) &&
                            m_systemTransceiversStatus.TryGetValue(key, out var status))
                        {
                            systemTransceiver.Status = status;
                        }
                    }

                    // iBA front ends use the same snapshot lookup and the same ERROR-to-Available
                    // mapping as iQA front ends.
                    foreach (var (key, frontEnd) in IbaFrontEndManager.FrontEnds)
                    {
                        if (SystemConfiguration.FrontEnds.TryGetValue(frontEnd.SerialNumber, out var systemFrontEnd) &&
                            m_systemTransceiversStatus.TryGetValue(key, out var status))
                        {
                            // keep AVAILABLE or UNCALIBRATED imported from system configuration file
                            if (status != ModuleStatus.ERROR)
                            {
                                systemFrontEnd.Status = status;
                            }
                            else
                            {
                                systemFrontEnd.Status = ModuleStatus.Available;
                            }
                        }
                    }
                }

            }
            catch (Exception e)
            {
                // Reached for any exception in the rebuild, including the duplicate-module and
                // uncalibrated-module exceptions. Whatever was updated before the throw stays in
                // SystemConfiguration and is saved below.
                m_logger?.LogError("Error updating System Configuration.", e);
            }

            // Runs after the lock is released, both after a completed rebuild and after one cut
            // short by an exception; only the null-configuration return skips it.
            SaveSystemConfiguration();

            // re-enable detection of removed transceivers.
            BpimTransceiverManager.EnableCheckPowerTimer();
            IqaTransceiverManager.EnableCheckPowerTimer();
            IbaTransceiverManager.EnableCheckPowerTimer();
        }
    }
}
