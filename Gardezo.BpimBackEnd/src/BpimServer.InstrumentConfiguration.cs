/*
 * Manages the server's saved instrument setup: it adds instruments after cross-checking the
 * frontend and transceiver against the configuration and the per-type managers, groups iBA or
 * simulated instruments, renames them, links RTF modules and removes instruments and groups. Each
 * change edits the SystemConfiguration dictionaries and then persists them through
 * UpdateSystemConfiguration(false) or SaveSystemConfiguration. Where a live object exists in
 * Instruments or InstrumentGroups, it is updated, stopped or disposed as well. CheckRtfAutoLink
 * and AutoDetectIba are sweeps that call LinkRtf and AddInstrument with a null connection id, so
 * no portal client receives per-call notifications; each sweep holds its own lock and logs errors
 * instead of throwing.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using System;
using Gardezo.BpimCommon;
using static Gardezo.BpimCommon.SystemConfiguration;
using Gardezo.BpimCore;
using Gardezo.BpimCore.FrontEnd;
using Gardezo.BpimCore.Transceiver;
using Gardezo.BpimCore.Dtp;
using Gardezo.IqaCore;
using Gardezo.Platform;
using ConfigInstrument = Gardezo.BpimCommon.SystemConfiguration.Instrument;
using ConfigInstrumentGroup = Gardezo.BpimCommon.SystemConfiguration.InstrumentGroup;

namespace Gardezo.BpimBackEnd
{
    public partial class BpimServer : Wellebex.Bpim.Server, INotifyPropertyChanged
    {
        /// <summary>
        /// ToUniversalTime treats a value of Unspecified kind as local time. Format "O" gives the
        /// ISO 8601 round-trip text, which for a UTC value ends in "Z".
        /// </summary>
        private static string FormatCalibationDateString(DateTime date)
        {
            return date.ToUniversalTime().ToString("O");
        }

        /// <summary>
        /// The calibration due date starts at the current time. It becomes the transceiver's due
        /// date and, for BPIM, the earlier of the transceiver and frontend dates. Duplicates are
        /// not an error: the method returns an empty ConfigInstrument and, when the caller is a
        /// connected portal client, sends that client a notification.
        /// </summary>
        public override ConfigInstrument AddInstrument(string connectionId, string name, string model, string frontEndDeviceID, string transceiverSerialNumber)
        {
            // Every path before the final assignment either throws or returns its own empty
            // instance, so this value is always replaced.
            var newInstrument = new ConfigInstrument();

            lock (m_systemConfigLock)
            {
                // This value stays as it is for instrument types with no calibration block below,
                // and whenever reading a calibration due date throws.
                DateTime dueDate = DateTime.UtcNow;

                // Both keys are checked before the indexers on the next lines, so a missing entry
                // gives this message rather than a KeyNotFoundException.
                if (!SystemConfiguration.FrontEnds.ContainsKey(frontEndDeviceID))
                    throw new InvalidOperationException("The specified frontend was not found in the system configuration.");
                if (!SystemConfiguration.Transceivers.ContainsKey(transceiverSerialNumber))
                    throw new InvalidOperationException("The specified transceiver was not found in the system configuration.");

                InstrumentType instType = SystemConfiguration.FrontEnds[frontEndDeviceID].InstrumentType;
                if (SystemConfiguration.Transceivers[transceiverSerialNumber].InstrumentType != instType)
                    throw new InvalidOperationException("The frontend and transceiver must be of the same instrument type");

                // An iQA is one device, so its frontend id and transceiver serial must be equal,
                // and it must also be known to both iQA managers.
                if (SystemConfiguration.Transceivers[transceiverSerialNumber].InstrumentType == InstrumentType.Iqa)
                {
                    if (frontEndDeviceID != transceiverSerialNumber)
                        throw new InvalidOperationException("For iQA, the FrontEnd and Transceiver must have the same serial number.");

                    if (!IqaFrontEndManager.FrontEnds.ContainsKey(frontEndDeviceID))
                        throw new InvalidOperationException("iQA frontend not found in the iQA FrontEnd Manager.");

                    if (IqaTransceiverManager.Transceivers.TryGetValue(transceiverSerialNumber, out var iqaTransceiver))
                    {
                        try
                        {
                            // A failure here is only logged at debug level; the instrument is
                            // still added, with the current time as its due date.
                            dueDate = iqaTransceiver.Calibration.DueDate.ToUniversalTime();
                        }
                        catch (Exception ex)
                        {
                            m_logger?.LogDebug($"Error reading instrument calibration due date. {ex}");
                        }
                    }
                    else
                        throw new InvalidOperationException("iQA transceiver not found in the iQA Transceiver Manager.");
                }

                // The checks for iBA match those for iQA, but an iBA also goes through a duplicate
                // check.
                if (SystemConfiguration.Transceivers[transceiverSerialNumber].InstrumentType == InstrumentType.Iba)
                {
                    if (frontEndDeviceID != transceiverSerialNumber)
                        throw new InvalidOperationException("For iBA, the FrontEnd and Transceiver must have the same serial number.");

                    if (!IbaFrontEndManager.FrontEnds.ContainsKey(frontEndDeviceID))
                        throw new InvalidOperationException("iBA frontend not found in the iBA FrontEnd Manager.");

                    if (!IbaTransceiverManager.Transceivers.ContainsKey(transceiverSerialNumber))
                        throw new InvalidOperationException("iBA transceiver not found in the iBA Transceiver Manager.");

                    if (IbaTransceiverManager.Transceivers.TryGetValue(transceiverSerialNumber, out IbaTransceiver ibaTransceiver))
                    {
                        try
                        {
                            dueDate = ibaTransceiver.Calibration.DueDate.ToUniversalTime();
                        }
                        catch (Exception ex)
                        {
                            m_logger?.LogDebug($"Error reading instrument calibration due date. {ex}");
                        }
                    }
                    else
                        throw new InvalidOperationException("iBA transceiver not found in the iBA Transceiver Manager.");

                    //if this instrument has already been added, do not add it again
                    foreach (KeyValuePair<int, ConfigInstrument> inst in SystemConfiguration.Instruments)
                    {
                        // For iBA a duplicate is matched on the transceiver serial alone, whatever
                        // frontend the existing entry uses.
                        if (inst.Value.TransceiverSerialNumber == transceiverSerialNumber)
                        {
                            if (connectionId != null)
                            {
                                // No notification is sent when the connection id is null, as with
                                // AutoDetectIba, or when that connection is no longer registered.
                                if (m_portalConnections.TryGetValue(connectionId, out PortalClient transceiverPortalClient))
                                {
                                    transceiverPortalClient.AddNotification(new Notification(NotificationType.Error, "Add iBA", "Unable to add iBA (" + transceiverSerialNumber + ") to the PIM Server", "This instrument has already been added"));
                                }
                            }
                            // Returning from inside the lock skips the ID allocation, the
                            // notification and UpdateSystemConfiguration, so the configuration is
                            // left unchanged.
                            return new ConfigInstrument();
                        }
                    }
                }

                if (SystemConfiguration.Transceivers[transceiverSerialNumber].InstrumentType == InstrumentType.Bpim)
                {
                    //if this instrument has already been added, do not add it again
                    foreach (KeyValuePair<int, ConfigInstrument> inst in SystemConfiguration.Instruments)
                    {
                        // For BPIM both ids must match. The same transceiver paired with a
                        // different frontend is accepted as a new instrument.
                        if (inst.Value.TransceiverSerialNumber == transceiverSerialNumber && inst.Value.FrontEndDeviceId == frontEndDeviceID)
                        {
                            if (connectionId != null)
                            {
                                if (m_portalConnections.TryGetValue(connectionId, out PortalClient transceiverPortalClient))
                                {
                                    transceiverPortalClient.AddNotification(new Notification(NotificationType.Error, "Add BPIM", "Unable to add BPIM to the PIM Server", "This instrument has already been added"));
                                }
                            }
                            return new ConfigInstrument();
                        }
                    }

                    if (BpimTransceiverManager.Transceivers.TryGetValue(transceiverSerialNumber, out BpimTransceiver bpimTransceiver))
                    {
                        try
                        {
                            dueDate = bpimTransceiver.Calibration.DueDate.ToUniversalTime();
                        }
                        catch (Exception ex)
                        {
                            m_logger?.LogDebug($"Error reading instrument calibration due date. {ex}");
                        }
                    }
                    else
                        throw new InvalidOperationException("BPIM transceiver not found in the BPIM Transceiver Manager.");

                    BpimFrontEnd bpimFrontEnd = null;

                    // BPIM frontends are matched on their DeviceID property rather than the
                    // dictionary key, so every entry is scanned until one matches.
                    foreach (KeyValuePair<string, BpimFrontEnd> fe in BpimFrontEndManager.FrontEnds)
                    {
                        if (fe.Value.DeviceID == frontEndDeviceID)
                        {
                            bpimFrontEnd = fe.Value;
                            break;
                        }
                    }

                    if (bpimFrontEnd == null)
                        throw new InvalidOperationException("BPIM frontend not found in the BPIM FrontEnd Manager.");
                    try
                    {
                        // The earlier of the two dates wins. For example, if the transceiver is
                        // due in 90 days and the frontend in 30, the instrument is due in 30 days.
                        if (dueDate > bpimFrontEnd.Calibration.DueDate.ToUniversalTime())
                            dueDate = bpimFrontEnd.Calibration.DueDate.ToUniversalTime();
                    }
                    catch (Exception ex)
                    {
                        m_logger?.LogDebug($"Error reading instrument calibration due date. {ex}");
                    }

                }

                // Only iBA and iQA fill these values: iBA sets the RTF models, and iQA sets the
                // RTF models and the IP address. Every other type keeps an empty list and an empty
                // address.
                List<string> instrumentRtfModels = new();
                string instIpAddress = "";
                if (instType == InstrumentType.Iba)
                {
                    if (IbaTransceiverManager.Transceivers.TryGetValue(transceiverSerialNumber, out IbaTransceiver ibaTransceiver))
                    {
                        instrumentRtfModels = ibaTransceiver.SupportedRtfModels;
                    }
                }
                else if (instType == InstrumentType.Iqa)
                {
                    if (IqaTransceiverManager.Transceivers.TryGetValue(transceiverSerialNumber, out IqaTransceiver iqaTransceiver))
                    {
                        instrumentRtfModels = iqaTransceiver.SupportedRtfModels;
                        instIpAddress = iqaTransceiver.IpAddress;
                    }
                }
                // RtfSerialNumber starts empty; LinkRtf sets it later.
                newInstrument = new ConfigInstrument
                {
                    Name = name,
                    Model = model,

                    InstrumentType = instType,
                    FrontEndDeviceId = frontEndDeviceID,
                    TransceiverSerialNumber = transceiverSerialNumber,

                    CalibrationDueDate = FormatCalibationDateString(dueDate),

                    SupportedRtfModels = instrumentRtfModels,
                    RtfSerialNumber = "",
                    IpAddress = instIpAddress
                };

                // Groups draw their ids from this same call in AddInstrumentGroup.
                var instId = SystemConfigurationManager.GetNextInstrumentId();

                m_logger?.LogDebug($"[BPIMServer] Adding Instrument ({newInstrument.Model}). ID: {instId}");
                m_notificationManager.AddNotification(new Notification(NotificationType.Message, "New instrument added", newInstrument.Model + " (" + newInstrument.TransceiverSerialNumber + ") has been added to the server", ""));

                SystemConfiguration.Instruments.TryAdd(instId, newInstrument);

            }
            // The configuration update runs after the lock is released.
            UpdateSystemConfiguration(false);

            return newInstrument;
        }

        /// <summary>
        /// Only instrument membership, instrument type and mode are checked here. The group is only
        /// recorded in the configuration; this method creates no live group object.
        /// </summary>
        public override ConfigInstrumentGroup AddInstrumentGroup(string connectionId, string name, InstrumentGroupMode groupMode, List<int> instrumentIds)
        {
            //remove duplicates from instrumentIds list
            instrumentIds = instrumentIds.Distinct().ToList();

            //check all instrumentIds exist and validate group
            foreach (int instrumentId in instrumentIds)
            {
                if (!SystemConfiguration.Instruments.ContainsKey(instrumentId))
                    throw new InvalidOperationException($"Instrument ID {instrumentId} does not exist in the system configuration.");

                InstrumentType instType = SystemConfiguration.Instruments[instrumentId].InstrumentType;
                // Simulated instruments pass this test as well as iBA.
                if (instType != InstrumentType.Simulated && instType != InstrumentType.Iba)
                {
                    // Only iBAs can be added to an instrument group
                    throw new InvalidOperationException("Only iBA's can be added to an instrument group.");
                }
            }

            // The mode is checked only after every id has passed, so an unknown or wrong-typed
            // instrument is reported first.
            if (groupMode == InstrumentGroupMode.None)
                throw new InvalidOperationException("An instrument group must have a mode.");

            if (groupMode == InstrumentGroupMode.MultiBand && instrumentIds.Count != 2)
                throw new InvalidOperationException("A multi-band instrument group must have exactly two instruments.");

            var groupId = SystemConfigurationManager.GetNextInstrumentId();
            var group = new ConfigInstrumentGroup
            {
                Name = name,
                GroupMode = groupMode,
                InstrumentIds = instrumentIds
            };

            SystemConfiguration.InstrumentGroups.TryAdd(groupId, group);

            UpdateSystemConfiguration(false);

            return group;
        }

        /// <summary>
        /// Adding an instrument that is already a member changes nothing, but the configuration is
        /// still updated.
        /// </summary>
        public override void AddInstrumentToGroup(string connectionId, int groupId, int instrumentId)
        {
            if (!SystemConfiguration.InstrumentGroups.TryGetValue(groupId, out ConfigInstrumentGroup group))
                throw new InvalidOperationException($"Instrument Group ID {groupId} does not exist in the system configuration.");

            if (!SystemConfiguration.Instruments.ContainsKey(instrumentId))
                throw new InvalidOperationException($"Instrument ID {instrumentId} does not exist in the system configuration.");

            InstrumentType instType = SystemConfiguration.Instruments[instrumentId].InstrumentType;
            if (instType != InstrumentType.Simulated && instType != InstrumentType.Iba)
            {
                // Only iBAs can be added to an instrument group
                throw new InvalidOperationException("Only iBA's can be added to an instrument group.");
            }

            if (!group.InstrumentIds.Contains(instrumentId))
                group.InstrumentIds.Add(instrumentId);

            UpdateSystemConfiguration(false);
        }

        /// <summary>
        /// The instrument must still exist in the configuration. Unlike the add, a missing member
        /// is an error here.
        /// </summary>
        public override void RemoveInstrumentFromGroup(string connectionId, int groupId, int instrumentId)
        {
            if (!SystemConfiguration.InstrumentGroups.TryGetValue(groupId, out ConfigInstrumentGroup group))
                throw new InvalidOperationException($"Instrument Group ID {groupId} does not exist in the system configuration.");

            if (!SystemConfiguration.Instruments.ContainsKey(instrumentId))
                throw new InvalidOperationException($"Instrument ID {instrumentId} does not exist in the system configuration.");

            if (group.InstrumentIds.Contains(instrumentId))
                group.InstrumentIds.Remove(instrumentId);
            else
                throw new InvalidOperationException($"Instrument ID {instrumentId} does not exist in group {groupId}.");

            UpdateSystemConfiguration(false);
        }

        /// <summary>
        /// The configuration entry is removed whether or not a live group exists. If the live group
        /// has clients, the method throws before anything is stopped or removed.
        /// </summary>
        public override void RemoveInstrumentGroup(string connectionId, int groupId)
        {
            if (!SystemConfiguration.InstrumentGroups.ContainsKey(groupId))
                throw new InvalidOperationException($"Instrument Group ID {groupId} does not exist in the system configuration.");

            if (InstrumentGroups.TryGetValue(groupId, out var instrumentGroup))
            {
                // GetInstrumentGroupConfiguration locks this same object, so a read of the group's
                // configuration cannot overlap the stop.
                lock (instrumentGroup)
                {
                    if (instrumentGroup.ClientsCount > 0)
                    {
                        throw new InvalidOperationException($"Cannot remove instrument group {groupId} ({instrumentGroup.Name}) while it is in use.");
                    }

                    // Shutdown the group
                    instrumentGroup.Stop().GetAwaiter().GetResult();
                }

                // Remove the Group from this server.
                if (InstrumentGroups.TryRemove(groupId, out var g))
                {
                    // Exceptions from Dispose are discarded so that the configuration entry below
                    // is still removed.
                    try
                    {
                        g.Dispose();
                        g = null;
                    }
                    catch
                    {

                    }
                }
            }
            SystemConfiguration.InstrumentGroups.TryRemove(groupId, out _);

            UpdateSystemConfiguration(false);
        }

        public override void RenameInstrumentGroup(string connectionId, int groupId, string newName)
        {
            if (!SystemConfiguration.InstrumentGroups.TryGetValue(groupId, out var group))
                throw new InvalidOperationException($"Instrument Group ID {groupId} does not exist in the system configuration.");

            // The name is changed on the configuration entry first, then on the running group if
            // there is one.
            group.Name = newName;

            if (InstrumentGroups.TryGetValue(groupId, out var instrumentGroup))
            {
                instrumentGroup.RenameInstrumentGroup(newName);
            }

            UpdateSystemConfiguration(false);
        }

        public override InstrumentGroupConfiguration GetInstrumentGroupConfiguration(string connectionId)
        {
            // Instrument group connections are looked up by connection id. An unknown id gets an
            // empty configuration object rather than an error.
            if (m_instrumentGroupConnections.TryGetValue(connectionId, out InstrumentGroup? instrumentGroup))
            {
                lock (instrumentGroup)
                {
                    return instrumentGroup.InstrumentGroupConfiguration;
                }
            }
            else
            {
                return new InstrumentGroupConfiguration();
            }
        }

        /// <summary>
        /// For each RTF module, the method looks for an iBA transceiver whose ParentPnpId equals
        /// the RTF's parent id. If there is none, it looks for an iQA transceiver whose IP address
        /// equals that same id. It then finds the configured instrument with that transceiver
        /// serial and links the RTF if the model is supported; otherwise it raises a user
        /// notification.
        /// </summary>
        public void CheckRtfAutoLink()
        {
            lock (m_rtfLinkLock)
            {
                foreach (RtfModule rtf in m_rtfManager.RtfModules.Values)
                {
                    try
                    {
                        // Empty parent ids are excluded, so an RTF with no parent id never matches
                        // an iBA that also has none.
                        IbaTransceiver? linkedIba = IbaTransceiverManager.Transceivers.Values
                            .Where(t => !string.IsNullOrEmpty(t.ParentPnpId) && t.ParentPnpId == rtf.RtfParentPnpId)
                            .FirstOrDefault();

                        if (linkedIba != null)
                        {
                            //iBA!
                            var ibaInstrument = SystemConfiguration.Instruments
                                .Where(i => i.Value.TransceiverSerialNumber == linkedIba.SerialNumber)
                                .FirstOrDefault();

                            // FirstOrDefault on key/value pairs returns a default pair whose Value
                            // is null, so the test is on Value rather than on the pair.
                            if (ibaInstrument.Value == null)
                            {
                                m_logger?.LogDebug("RTF Auto Linking: iBA not found for RTF " + rtf.SerialNumber);
                                continue;
                            }

                            // Skipping RTFs that are already linked keeps repeated sweeps from
                            // relinking them and cycling the RTF power.
                            if (ibaInstrument.Value.RtfSerialNumber == rtf.SerialNumber)
                                continue;   //already linked

                            if (ibaInstrument.Value.SupportedRtfModels.Contains(rtf.Model))
                            {
                                m_logger?.LogInfo("Linking RTF " + rtf.SerialNumber + " to iBA " + ibaInstrument.Value.TransceiverSerialNumber);
                                // LinkRtf takes m_systemConfigLock while m_rtfLinkLock is still
                                // held here. Its exceptions reach the per-RTF catch below.
                                LinkRtf(null, ibaInstrument.Key, rtf.SerialNumber);
                            }
                            else
                            {
                                // ToUpper makes the model prefix test case-insensitive. This
                                // message replaces the generic one when the RTF-1000B would fit
                                // the instrument but the RTF-1000A does not.
                                if (ibaInstrument.Value.Model.ToUpper().StartsWith("IBA-0600") && rtf.Model == "RTF-1000A" && ibaInstrument.Value.SupportedRtfModels.Contains("RTF-1000B"))
                                {
                                    //Send a notification to the user - RTF-1000A not supported by IBA-0600, but the RTF-1000B is!
                                    m_notificationManager.AddNotification(new Notification(NotificationType.Error, "RTF not supported", $"Instrument {ibaInstrument.Value.TransceiverSerialNumber} ({ibaInstrument.Value.Model}) does not support the connected RTF.", "Only the RTF-1000B is supported, as the RTF-1000A does not support this frequency band"));
                                }
                                else if (!string.IsNullOrEmpty(rtf.Model))
                                {
                                    //Send a notification to the user - RTF not supported (!)
                                    m_notificationManager.AddNotification(new Notification(NotificationType.Error, "RTF not supported", ibaInstrument.Value.Model + " does not support the connected RTF (" + rtf.Model + ").", ibaInstrument.Value.SupportedRtfModels.Count > 0 ? "Supported RTF Models: " + string.Join(", ", ibaInstrument.Value.SupportedRtfModels) : ""));
                                }
                            }

                        }
                        else
                        {
                            // Whitespace-only IP addresses are excluded, so a blank address cannot
                            // match a blank parent id.
                            IqaTransceiver? linkedIqa = IqaTransceiverManager.Transceivers.Values
                                .Where(t => !string.IsNullOrWhiteSpace(t.IpAddress) && t.IpAddress == rtf.RtfParentPnpId)
                                .FirstOrDefault();

                            if (linkedIqa != null)
                            {
                                //iQA!
                                var iqaInstrument = SystemConfiguration.Instruments
                                .Where(i => i.Value.TransceiverSerialNumber == linkedIqa.SerialNumber)
                                .FirstOrDefault();
                                if (iqaInstrument.Value == null)
                                {
                                    m_logger?.LogDebug("RTF Auto Linking: iQA not found for RTF " + rtf.SerialNumber);
                                    continue;
                                }

                                if (iqaInstrument.Value.RtfSerialNumber == rtf.SerialNumber)
                                    continue;   //already linked

                                if (iqaInstrument.Value.SupportedRtfModels.Contains(rtf.Model))
                                {
                                    m_logger?.LogInfo("Linking RTF " + rtf.SerialNumber + " to iQA " + iqaInstrument.Value.TransceiverSerialNumber);
                                    LinkRtf(null, iqaInstrument.Key, rtf.SerialNumber);
                                }
                                else
                                {
                                    //Send a notification to the user - RTF not supported (!)
                                    if (!string.IsNullOrEmpty(rtf.Model))
                                    {
                                        m_notificationManager.AddNotification(new Notification(NotificationType.Error, "RTF not supported", iqaInstrument.Value.Model + " does not support the connected RTF (" + rtf.Model + ").", iqaInstrument.Value.SupportedRtfModels.Count > 0 ? "Supported RTF Models: " + string.Join(", ", iqaInstrument.Value.SupportedRtfModels) : ""));
                                    }
                                }

                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The catch is inside the loop, so one failing RTF is logged and the
                        // remaining modules are still processed.
                        m_logger?.LogDebug($"RTF Auto Linking error. (SN: {rtf.SerialNumber}): {ex}");
                    }
                }
            }
        }

        /// <summary>
        /// The method adds an instrument for each iBA transceiver that is not yet in the
        /// configuration and whose frontend shares its serial number and model. The instrument's
        /// name and model are the frontend model, followed by the options text when there is any.
        /// </summary>
        public void AutoDetectIba()
        {
            lock (m_ibaDetectionLock)
            {
                try
                {
                    // Serials are taken from every configured instrument, not only iBAs, so a
                    // serial used by any instrument is skipped.
                    var currentIbaSerialNumbers = new List<string>();
                    foreach (var instrument in SystemConfiguration.Instruments.Values)
                    {
                        currentIbaSerialNumbers.Add(instrument.TransceiverSerialNumber);
                    }

                    foreach (var transceiver in SystemConfiguration.Transceivers)
                    {
                        //if not an iBA, don't care
                        if (transceiver.Value.InstrumentType != InstrumentType.Iba)
                            continue;

                        //skip iBAs that are already on the server
                        if (currentIbaSerialNumbers.Contains(transceiver.Key))
                            continue;

                        foreach (var frontend in SystemConfiguration.FrontEnds)
                        {
                            //find the frontend that matches the transceiver
                            if (frontend.Value.SerialNumber == transceiver.Key && frontend.Value.Model == transceiver.Value.Model)
                            {
                                //make sure the managers know about this iBA too...
                                if (!IbaFrontEndManager.FrontEnds.ContainsKey(frontend.Key) ||
                                    !IbaTransceiverManager.Transceivers.ContainsKey(transceiver.Key))
                                {
                                    m_logger?.LogDebug("Auto Detect Iba: FrontEnd or Transceiver not found in the manager. " + transceiver.Key);
                                    // The break moves on to the next transceiver, leaving this one
                                    // unconfigured.
                                    break;
                                }

                                string instrumentName = frontend.Value.Model;
                                if (!string.IsNullOrWhiteSpace(frontend.Value.Options))
                                {
                                    // For example, model "M1" with options "opt" gives both the
                                    // name and the model "M1 opt".
                                    instrumentName = frontend.Value.Model + " " + frontend.Value.Options;
                                }
                                string model = instrumentName;

                                // AddInstrument requires the frontend key to equal the transceiver
                                // serial for iBA. If it throws, the catch below ends the whole
                                // sweep, including any remaining transceivers.
                                AddInstrument(null, instrumentName, model, frontend.Key, transceiver.Key);

                                break;
                            }
                        }
                    }

                }
                catch (Exception ex)
                {
                    m_logger?.LogDebug($"iBA Auto Detection error: {ex}");
                }
            }
        }

        /// <summary>
        /// A missing instrument raises KeyNotFoundException here, not InvalidOperationException.
        /// </summary>
        public override void RenameInstrument(string connectionId, int instrumentId, string newName)
        {
            if (!SystemConfiguration.Instruments.TryGetValue(instrumentId, out var instrument))
                throw new KeyNotFoundException($"Unable to rename instrument. Instrument ID {instrumentId} was not found in the system configuration.");

            instrument.Name = newName;

            // A running instrument is renamed too; a configured instrument with no live object
            // only has its stored name changed.
            if (Instruments.TryGetValue(instrumentId, out var bpimInstrument))
            {
                bpimInstrument.RenameInstrument(newName);
            }

            UpdateSystemConfiguration(false);
        }

        /// <summary>
        /// The RTF and instrument are validated before the lock is taken. Inside the lock, any
        /// other instrument holding this RTF is unlinked and the new link is saved. The live
        /// instrument is updated after the lock is released.
        /// </summary>
        public override void LinkRtf(string connectionId, int instrumentId, string rtfSerialNumber)
        {
            if (!SystemConfiguration.Rtfs.TryGetValue(rtfSerialNumber, out var rtf))
                throw new KeyNotFoundException($"Unable to link RTF. The RTF with SN {rtfSerialNumber} was not found in the system configuration.");

            if (!SystemConfiguration.Instruments.TryGetValue(instrumentId, out var instrument))
                throw new KeyNotFoundException($"Unable to link RTF. The instrument with ID {instrumentId} was not found in the system configuration.");

            // BPIM instruments are rejected before the model check.
            if (instrument.InstrumentType == InstrumentType.Bpim)
                throw new InvalidOperationException($"Unable to link RTF. The instrument with ID {instrumentId} does not support RTFs.");

            if (!instrument.SupportedRtfModels.Contains(rtf.Model))
                throw new InvalidOperationException($"Unable to link RTF. The selected instrument ({instrument.Model}) does not support this RTF ({rtf.Model}).");

            Instrument bpimInstrument;
            
            lock (m_systemConfigLock)
            {
                //check if the RTF is already linked to another instrument, and unlink it first
                var existingLink = SystemConfiguration.Instruments.Where(i => i.Value.RtfSerialNumber == rtfSerialNumber && i.Key != instrumentId).FirstOrDefault();
                if (existingLink.Value != null)
                {
                    m_logger?.LogDebug("Unlinking RTF SN " + rtfSerialNumber + " from Instrument: " + existingLink.Value.TransceiverSerialNumber);
                    // The previous owner loses the link in the configuration. If it is running,
                    // its RTF power is cut (iBA only) and its transceiver link is cleared.
                    existingLink.Value.RtfSerialNumber = "";
                    if (Instruments.TryGetValue(existingLink.Key, out var existingBpimInstrument))
                    {
                        if (existingBpimInstrument.InstrumentType == InstrumentType.Iba)
                        {
                            ((IbaFrontEnd)existingBpimInstrument.Bpim.FrontEnd).RtfPowerOn = false;    //turn off the RTF power
                        }
                        existingBpimInstrument.Bpim.Transceiver.LinkedRtfSerial = "";
                    }
                }

                instrument.RtfSerialNumber = rtfSerialNumber;
                // Only the configuration is saved here; the hardware steps below run after the
                // lock is released.
                SaveSystemConfiguration();
            }

            // An instrument with no live object gets only the saved link, with no power cycling
            // and no notification.
            if (Instruments.TryGetValue(instrumentId, out bpimInstrument))
            {
                // Clearing the serial first means the later assignment always changes it from an
                // empty value, even when the same serial is linked again.
                bpimInstrument.Bpim.Transceiver.LinkedRtfSerial = "";
                if (instrument.InstrumentType == InstrumentType.Iba)
                {
                    ((IbaFrontEnd)bpimInstrument.Bpim.FrontEnd).RtfPowerOn = false; //make sure RTF power is off so it resets correctly
                }
                bpimInstrument.Bpim.Transceiver.LinkedRtfSerial = rtfSerialNumber;

                m_notificationManager.AddNotification(new Notification(NotificationType.Message, "RTF Linked", "RTF " + rtfSerialNumber + " linked to Instrument " + bpimInstrument.Bpim.Transceiver.SerialNumber, ""));

                // Power is switched on only after the new serial is set, completing the
                // off-then-on cycle for iBA.
                if (instrument.InstrumentType == InstrumentType.Iba)
                {
                    //turn on the RTF power
                    ((IbaFrontEnd)bpimInstrument.Bpim.FrontEnd).RtfPowerOn = true;
                }
            }
        }

        /// <summary>
        /// A running instrument is stopped and disposed first, unless clients are using it. The
        /// configuration entry is then removed, except for iQA, which goes to RemoveIqa with the
        /// address from the iQA transceiver manager. An unknown id is not an error: for id 7 the
        /// configuration is still saved and the message reads "Instrument 7 () has been removed".
        /// </summary>
        public override void RemoveInstrument(string connectionId, int id)
        {
            var serialNumber = "";

            m_logger?.LogInfo($"Remove Instrument: {id}");

            if  (Instruments.TryGetValue(id, out var instrument))
            {
                lock (instrument)
                {
                    // Throwing here leaves both the live instrument and the configuration
                    // untouched.
                    if (instrument.ClientsCount > 0)
                    {
                        throw new InvalidOperationException($"Cannot remove instrument {id} ({instrument.Model}) while it is in use.");
                    }

                    // Shutdown the instrument
                    instrument.Stop().GetAwaiter().GetResult();
                }

                // Remove the instrument from this server.
                if (Instruments.TryRemove(id, out  var i))
                {
                    // Exceptions from Dispose are discarded so that the configuration cleanup
                    // below still runs.
                    try
                    {
                        i.Dispose();
                        i = null;
                    }
                    catch
                    {
                        
                    }
                }
            }

            lock (m_systemConfigLock)
            {
                if (SystemConfiguration.Instruments.TryGetValue(id, out ConfigInstrument deleteInst))
                {
                    serialNumber = deleteInst.TransceiverSerialNumber;
                    // For iQA this method returns inside the lock. It does not remove the entry or
                    // save here, and posts no removal notification; RemoveIqa is called while
                    // m_systemConfigLock is still held.
                    if (deleteInst.InstrumentType == InstrumentType.Iqa)
                    {
                        //iQA remove requires a separate call to remove the IP address too...
                        var iqaIpAddress = IqaTransceiverManager.GetIqaIpAddress(deleteInst.TransceiverSerialNumber);
                        RemoveIqa(connectionId, iqaIpAddress);
                        return;
                    }
                }
                SystemConfiguration.Instruments.TryRemove(id, out _);
                SaveSystemConfiguration();
            }

            // The notification is posted after the lock is released, using the serial captured
            // before the entry was removed.
            m_notificationManager.AddNotification(new Notification(NotificationType.Message, "Instrument removed", $"Instrument {id} ({serialNumber}) has been removed from the server", ""));
        }
    }
}
