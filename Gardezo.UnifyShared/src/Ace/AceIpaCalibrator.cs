/*
 * Runs an on-site calibration of a PIM analyser (the IPA) against ACE standards, tracking which
 * standard sits in which kit slot and which measurement steps are complete. Connect and disconnect
 * events from the instrument update the connected standard, the kit state and which steps are
 * enabled. PerformStep runs the sweeps for one step and streams results into that step.
 * GetPimPalVerification must run before SendResults: it calls Initialise, and it sets the
 * Verification that SendResults posts the combined results against. A successful verification
 * writes new calibration dates to the instrument.
 */
using Gardezo.Platform.Pim;
using Gardezo.PimPalClient;
using Gardezo.UnifyShared.Capabilities;
using Gardezo.UnifyShared.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Gardezo.IpaCommon;
using Newtonsoft.Json;
using Sweep = Gardezo.PimPalClient.Sweep;

namespace Gardezo.UnifyShared.Ace
{
    /// <summary>
    /// Calibrator for one IPA instrument; step definitions, kit slots and the connected standard's
    /// serial and model are shared by all the methods below.
    /// </summary>
    public class AceIpaCalibrator : AceCalibrator
    {
        private IPADeviceModel m_ipa;
        /// <summary>
        /// Drives the UI-facing state; every public workflow method sets it on entry and restores
        /// or replaces it on exit.
        /// </summary>
        private AceIpaCalibratorState m_state = AceIpaCalibratorState.Ready;

        public Dictionary<AceIpaCalStep, AceStep> Steps { get; private set; } = new Dictionary<AceIpaCalStep, AceStep>();

        /// <summary>
        /// Supported bands per standard serial number, fetched once from the server and kept for
        /// the life of this object; Reset does not clear it.
        /// </summary>
        private Dictionary<string, List<string>> m_aceStandardSupportedBands = new Dictionary<string, List<string>>();

        public AceIpaCalibrator(IPADeviceModel ipa)
        {
            // Assigning through the property rather than the field subscribes the connection
            // handlers.
            Ipa = ipa;
            // No standard is known at construction; connect events move the kit to
            // ConnectedStandard.
            KitState = AceKitState.ConnectStandard;
            SetDut(ipa.InstrumentModel, ipa.Identifier, null);
        }
        
        public VerificationResultCode? LastVerificationResultCode { get; set; }
        
        public int CalibrationRetryCount { get; set; }

        /// <summary>
        /// The setter detaches all four handlers from the old instrument before attaching them to
        /// the new one, so replacing the instrument never leaves handlers on both or doubles them
        /// on the same one.
        /// </summary>
        public override IPADeviceModel Ipa
        {
            get => m_ipa;
            set
            {
                if (m_ipa != null)
                {
                    m_ipa.PimPalConnected -= OnPimPalConnected;
                    m_ipa.PimPalDisconnected -= OnPimPalDisconnected;
                    m_ipa.IpaDisconnected -= OnIpaDisconnected;
                    m_ipa.IpaConnected -= OnIpaConnected;
                }

                m_ipa = value;

                if (m_ipa != null)
                {
                    m_ipa.PimPalConnected += OnPimPalConnected;
                    m_ipa.PimPalDisconnected += OnPimPalDisconnected;
                    m_ipa.IpaDisconnected += OnIpaDisconnected;
                    m_ipa.IpaConnected += OnIpaConnected;
                }
            }
        }

        public AceIpaCalibratorState State
        {
            get => m_state;
            private set
            {
                // Only a real change logs and fires StateChanged, so setting the same state
                // repeatedly does not raise duplicate notifications.
                if (value != m_state)
                {
                    Console.WriteLine($"[AceIpaCalibrator] State: {value}");
                    m_state = value;
                    FireStateChanged();
                }
            }
        }

        /// <summary>
        /// Clears the ApplyFailed state that SendResults leaves when posting throws, so the user
        /// can apply again.
        /// </summary>
        public void RetryAfterApplyFailed()
        {
            State = AceIpaCalibratorState.Ready;
        }

        public bool AnyStepsCompleted => Steps.Values.Any(s => s.Completed);
        public bool AllStepsCompleted => Steps.Values.All(s => s.Completed);
        /// <summary>
        /// True only when every step whose slot holds the currently connected standard is complete;
        /// false when that standard is in no slot, because Any fails on an empty sequence.
        /// </summary>
        public bool AllStepsCompletedForConnectedStandard
        {
            get
            {
                var slots = Kit.Items.Where(item => item.Value.SerialNumber == StandardSerialNumber).Select(item => item.Key);
                // Pairs each slot holding the connected serial with every step and keeps the pairs
                // whose step uses that slot, e.g. a standard in Source1 on a dual-port unit yields
                // Step1 and Step5.
                var steps = slots.SelectMany(slot => Steps, (slot, step) => new { slot, step }).Where(a => a.step.Value.Slot == a.slot).Select(a => a.step.Value);
                return steps.Any() && steps.All(s => s.Completed);
            }                
        }

        public bool DualPort { get; private set; }

        private void OnPimPalConnected(object sender, PimPalEventArgs e)
        {
            // A connect event counts only when both serial and model are present; otherwise the
            // previous standard stays in place.
            if (!string.IsNullOrWhiteSpace(e.SerialNumber) && !string.IsNullOrWhiteSpace(e.Model))
            {
                StandardSerialNumber = e.SerialNumber;
                StandardModel = e.Model;
                UpdateKitState();
            }
        }

        private void OnPimPalDisconnected(object sender, PimPalEventArgs e)
        {
            // Skips the update when no standard was recorded, so repeated disconnect events change
            // nothing.
            if (!string.IsNullOrEmpty(StandardSerialNumber))
            {
                StandardSerialNumber = "";
                StandardModel = "";
                UpdateKitState();
            }
        }

        private void OnIpaConnected(object sender, EventArgs e)
        {
            ((IPIM)m_ipa).CheckConnectedPimPal();
        }

        /// <summary>
        /// Losing the instrument also loses the standard attached to it, so the standard is cleared
        /// without waiting for a separate PimPal disconnect.
        /// </summary>
        private void OnIpaDisconnected(object sender, EventArgs e)
        {
            StandardSerialNumber = "";
            StandardModel = "";
            UpdateKitState();
        }

        /// <summary>
        /// Rebuilds Steps from the instrument's configured receive bands, which discards any
        /// results held by the previous step objects.
        /// </summary>
        protected override async Task Initialise()
        {
            await base.Initialise();

            // The bool result is ignored, so this relies on the instrument having a configuration;
            // a null instrument would fail on the next line.
            m_ipa.TryGetInstrumentByConfiguration(out Instrument instrument);
            IEnumerable<FrontPort> ports = instrument.RxBands
                .SelectMany(b => b.Value.Ports)
                .Distinct();
            // Dual-port means exactly two distinct front ports across all receive bands; one port
            // gives four steps, two ports give eight.
            DualPort = ports.Count() == 2;

            // Steps 1 to 4 use the four kit slots on port 1; steps 5 to 8 repeat the same slots on
            // port 2, so each slot is shared by two steps on a dual-port unit.
            Steps = new Dictionary<AceIpaCalStep, AceStep>
            {
                [AceIpaCalStep.Step1] = new AceStep(AceKitSlot.Source1, FrontPort.Port1),
                [AceIpaCalStep.Step2] = new AceStep(AceKitSlot.Source2, FrontPort.Port1),
                [AceIpaCalStep.Step3] = new AceStep(AceKitSlot.Load1, FrontPort.Port1),
                [AceIpaCalStep.Step4] = new AceStep(AceKitSlot.Load2, FrontPort.Port1),
            };
            if (DualPort)
            {
                Steps.Add(AceIpaCalStep.Step5, new AceStep(AceKitSlot.Source1, FrontPort.Port2));
                Steps.Add(AceIpaCalStep.Step6, new AceStep(AceKitSlot.Source2, FrontPort.Port2));
                Steps.Add(AceIpaCalStep.Step7, new AceStep(AceKitSlot.Load1, FrontPort.Port2));
                Steps.Add(AceIpaCalStep.Step8, new AceStep(AceKitSlot.Load2, FrontPort.Port2));
            }

            ((IPIM)m_ipa).CheckConnectedPimPal();
        }

        /// <summary>
        /// Restores completed steps from per-step XML files named after the step key under the
        /// instrument's folder; steps without a file keep their current values.
        /// </summary>
        public bool LoadAceCal()
        {
            bool anyLoaded = false;

            foreach (var pair in Steps)
            {
                string filePath = Path.Combine(AppResources.AceCalDirectory, m_ipa.Identifier, $"{pair.Key}.xml");
                if (File.Exists(filePath))
                {
                    ResultCollection results = ResultCollection.Load(filePath);
                    pair.Value.Results.Clear();
                    pair.Value.Results.AddRange(results.AllResults);
                    pair.Value.Progress = 1;
                    pair.Value.Completed = true;

                    // Assumes a saved file holds at least one result, because the standard's model
                    // and serial for the slot are taken from the first one.
                    Result first = pair.Value.Results.First();

                    Kit.Items[pair.Value.Slot].Assign(first.Model, first.SerialNumber);

                    anyLoaded = true;
                }
            }

            // Notifications are raised once after all files are read, not per file.
            UpdateKitState();
            FireKitStateChanged();
            FireStateChanged();

            return anyLoaded;
        }

        /// <summary>
        /// Requests a verification quote from the server while State shows Quoting; the finally
        /// block returns to Ready whether it succeeds or throws.
        /// </summary>
        public async Task GetPimPalVerification()
        {
            try
            {
                State = AceIpaCalibratorState.Quoting;
                await Initialise();
                string ipaSerial = m_ipa.Identifier;
                // Both calibration dates must have values, otherwise reading Value throws before
                // any server call.
                DateTime ipaCalDate = m_ipa.CalibrationDate.Value;
                DateTime ipaCalDueDate = m_ipa.CalibrationDueDate.Value;
                int? ipaCalEventId = m_ipa.CalibrationEventId;

                // The access token is refreshed before each batch of server calls.
                m_pimPalClient.AccessToken = AppResources.ConfigurationManager.AppState.Identity.AccessToken;
                if (ipaCalEventId != null)
                {
                    try
                    {
                        // Uploads the instrument's current calibration data only when the server
                        // lacks a file for this serial and event id.
                        if (!await m_pimPalClient.GetCalibrationFileExists(ipaSerial, ipaCalEventId.Value))
                        {
                            CalData calData = ((IPIM)m_ipa).GetCalData();
                            var tempCalFile = new FileInfo($"{Path.GetTempPath()}{Path.PathSeparator}{m_ipa.Identifier}_{ipaCalEventId.Value}.json");
                            CalJsonSerializer.Serialize(calData, tempCalFile, Formatting.Indented);
                            await m_pimPalClient.PostCalibrationFile(m_ipa.Identifier, ipaCalEventId.Value, tempCalFile.FullName);
                        }
                    }
                    catch (Exception)
                    {
                        // This is a non-essential call, so continue even if this doesn't work.
                    }
                }

                // Verification is stored even when it does not succeed; RequestSupport and
                // SendResults use its Id.
                Verification = await m_pimPalClient.VerifyCalibration(ipaSerial, ipaCalDate, ipaCalDueDate, ipaCalEventId, m_clientName, m_clientVersion);
                
                // On success the server's new dates, event id and signature are written to the
                // instrument immediately.
                if (Verification.ResultCode is VerificationResultCode.Success)
                {
                    await SetCalibrationData(Verification.NewCalDate, Verification.NewCalDueDate, Verification.CalibrationEventId, Verification.Signature);
                }
            }
            finally
            {
                State = AceIpaCalibratorState.Ready;
            }
        }

        /// <summary>
        /// Needs a prior GetPimPalVerification call, since it reads the Id of the stored
        /// Verification.
        /// </summary>
        public async Task RequestSupport()
        {
            await m_pimPalClient.RequestSupport(Verification.Id);
        }

        /// <summary>
        /// Posts the results of all steps as one collection against the quoted verification and
        /// returns the server's result code, or null when no verification exists.
        /// </summary>
        public async Task<VerificationResultCode?> SendResults()
        {
            State = AceIpaCalibratorState.Applying;

            Verification verification = null;

            try
            {
                // Results are gathered in Steps order, so step 1 results come first.
                List<Result> allResults = Steps.SelectMany(s => s.Value.Results).ToList();

                foreach (Result result in allResults)
                {
                    result.ClientSoftwareName = m_clientName;
                    result.ClientSoftwareVersion = m_clientVersion;
                    result.ServerSoftwareVersion = m_serverVersion;
                }
                
                var resultCollection = new ResultCollection(allResults);
                
                // Without a quote nothing is posted, verification stays null and the state becomes
                // VerificationFailed.
                if (Verification != null)
                {
                    m_pimPalClient.AccessToken = AppResources.ConfigurationManager.AppState.Identity.AccessToken;
                    verification = await m_pimPalClient.PostFieldVerification(resultCollection, Verification.Id);
                }
                
                if (verification?.ResultCode is VerificationResultCode.Success)
                {
                    // The instrument keeps the result collection only when the server accepts it.
                    m_ipa.PimPalResults = resultCollection;
                    
                    await SetCalibrationData(verification.NewCalDate, verification.NewCalDueDate, verification.CalibrationEventId, verification.Signature);
                }

                State = verification?.ResultCode is VerificationResultCode.Success ? AceIpaCalibratorState.Ready : AceIpaCalibratorState.VerificationFailed;
            }
            catch
            {
                // Any exception, including one from SetCalibrationData, leaves ApplyFailed and is
                // rethrown; RetryAfterApplyFailed returns to Ready.
                State = AceIpaCalibratorState.ApplyFailed;
                throw;
            }
            
            return verification?.ResultCode;
        }

        /// <summary>
        /// Writes calibration info to the instrument, then uploads the resulting calibration data
        /// when an event id is given; upload errors here reach the caller, unlike the guarded
        /// upload in GetPimPalVerification.
        /// </summary>
        private async Task SetCalibrationData(DateTime calDate, DateTime calDueDate, int? calEventId, string signature)
        {
            ((IPIM)m_ipa).SetCalInfo(calDate, calDueDate, calEventId, signature);

            if (calEventId != null)
            {
                CalData calData = ((IPIM)m_ipa).GetCalData();
                var tempCalFile = new FileInfo($"{Path.GetTempPath()}{Path.PathSeparator}{m_ipa.Identifier}_{calEventId.Value}.json");
                CalJsonSerializer.Serialize(calData, tempCalFile, Formatting.Indented);
                await m_pimPalClient.PostCalibrationFile(m_ipa.Identifier, calEventId.Value, tempCalFile.FullName);
            }
        }

        /// <summary>
        /// Sweep types per standard type: a source standard is measured for standard PIM and noise
        /// floor, a load for residual PIM.
        /// </summary>
        private static readonly Dictionary<AceStandardType, List<SweepType>> m_sweepTypes = new Dictionary<AceStandardType, List<SweepType>>
        {
            [AceStandardType.Source] = new List<SweepType> { SweepType.StandardPim, SweepType.NoiseFloor },
            [AceStandardType.Load] = new List<SweepType> { SweepType.ResidualPim },
        };

        /// <summary>
        /// Pairs each step with the step that uses the other standard of the same type on the same
        /// port, e.g. Step3 (Load1, port 1) with Step4 (Load2, port 1).
        /// </summary>
        private AceIpaCalStep GetMatchingStep(AceIpaCalStep step)
        {
            switch (step)
            {
                case AceIpaCalStep.Step1: return AceIpaCalStep.Step2;
                case AceIpaCalStep.Step2: return AceIpaCalStep.Step1;
                case AceIpaCalStep.Step3: return AceIpaCalStep.Step4;
                case AceIpaCalStep.Step4: return AceIpaCalStep.Step3;
                case AceIpaCalStep.Step5: return AceIpaCalStep.Step6;
                case AceIpaCalStep.Step6: return AceIpaCalStep.Step5;
                case AceIpaCalStep.Step7: return AceIpaCalStep.Step8;
                case AceIpaCalStep.Step8: return AceIpaCalStep.Step7;
                default: throw new InvalidOperationException($"Invalid step: {step}");
            }
        }

        /// <summary>
        /// A model is accepted when the partner slot is still empty or already holds a standard of
        /// the same model; used so both sources or both loads in a port pair are the same model.
        /// </summary>
        public bool StandardsMatch(AceIpaCalStep step, string aceStandardModel)
        {
            AceStandard matchingStandard = Kit.Items[Steps[GetMatchingStep(step)].Slot];
            return !matchingStandard.Assigned || matchingStandard.Model == aceStandardModel;
        }

        public bool AllStandardsMatch()
        {
            // Checks each step's own slot model against its partner slot, so any mismatched pair
            // makes this false.
            return Steps.All(x => StandardsMatch(x.Key, Kit.Items[x.Value.Slot].Model));
        }
        
        /// <summary>
        /// Prepares the sweep list for one step and returns an observable of sweep results; the
        /// step's progress, results and completion are updated as results arrive, and State returns
        /// to Ready when the sequence ends.
        /// </summary>
        public async Task<IObservable<PIMPimPalResult>> PerformStep(CancellationToken cancellationToken, AceIpaCalStep step)
        {
            try
            {
                State = AceIpaCalibratorState.Calibrating;
                KitState = AceKitState.Calibrating;
                AceStep aceStep = Steps[step];
                AceStandard aceStandard = Kit.Items[aceStep.Slot];
                // A different standard placed in an already used slot invalidates every step on
                // that slot, on both ports, before the new one is assigned.
                if (aceStandard.Assigned && aceStandard.SerialNumber != StandardSerialNumber)
                {
                    foreach (AceStep otherAceStep in Steps.Values)
                    {
                        if (otherAceStep.Slot == aceStep.Slot)
                        {
                            otherAceStep.Progress = 0;
                            otherAceStep.Completed = false;
                            otherAceStep.Results.Clear();
                        }
                    }
                }
                aceStandard.Assign(StandardModel, StandardSerialNumber);
                
                CharacterisationConfiguration configuration = GetConfiguration(StandardModel);
                
                double? temperature_C = ((IPIM)Ipa).GetPimPalTemperature();
                // A missing temperature reading is treated as out of range, so sweeping never
                // starts without one.
                if (temperature_C == null || temperature_C < configuration.OperatingTemperatureStart_degC || temperature_C > configuration.OperatingTemperatureEnd_degC)
                {
                    throw new InvalidOperationException($"ACE temperature ({temperature_C} °C) is outside operating range ({configuration.OperatingTemperatureStart_degC} - {configuration.OperatingTemperatureEnd_degC} °C).");
                }

                Transceiver transceiver = Ipa.Configuration.ToTransceiver();

                // Field sweeps are generated for all ports and only the list for this step's port
                // is used.
                List<Sweep> pimPalSweeps = Sweep.GetFieldSweeps(configuration, transceiver)[aceStep.Port];

                List<(SweepType SweepType, Sweep Sweep)> sweeps = new List<(SweepType SweepType, Sweep Sweep)>();

                // Only source standards need band characterisation and the optional analyser
                // bandpass sweeps; load standards skip both.
                if (StandardModel.StartsWith(AceStandard.Prefixes[AceStandardType.Source]))
                {
                    IEnumerable<string> bands = pimPalSweeps.Select(s => s.PimPalBand).Distinct();

                    if (!await GetBandsSupported(StandardSerialNumber, bands))
                    {
                        throw new MissingCharacterizationException(StandardSerialNumber, StandardModel, m_ipa.InstrumentModel);
                    }

                    if (configuration.AnalyserBandpassSweepEnabled)
                    {
                        List<Sweep> bandpassSweeps = Sweep.GetAnalyserBandpassSweeps(configuration, transceiver)[aceStep.Port];
                        foreach (Sweep bandpassSweep in bandpassSweeps)
                        {
                            sweeps.Add((SweepType.AnalyserBandpass, bandpassSweep));
                        }
                    }
                }
            
                // Each sweep type runs over every field sweep, grouped by type, after any bandpass
                // sweeps: a source with three field sweeps gives 3 standard PIM plus 3 noise floor
                // entries.
                foreach (SweepType sweepType in m_sweepTypes[aceStandard.Type])
                {
                    foreach (Sweep sweep in pimPalSweeps)
                    {
                        sweeps.Add((sweepType, sweep));
                    }
                }
                // The step starts empty, so a rerun never mixes old and new results.
                ClearSweepResult(step);

                // Cancelling discards partial results so a cancelled step never looks complete.
                cancellationToken.Register(() =>
                {
                    ClearSweepResult(step);
                });

                return ((IPIM)m_ipa).PimPalSweep(configuration, sweeps, cancellationToken)
                    .Do(result =>
                    {
                        if (result.Progress != null)
                        {
                            // Progress arrives as a percentage and is stored as a fraction: 45
                            // becomes 0.45.
                            aceStep.Progress = result.Progress.Value / 100d;
                        }
                        if (result.Result != null)
                        {
                            aceStep.Results.Add(result.Result);
                        }
                        if (result.Finished)
                        {
                            aceStep.Progress = 1;
                            aceStep.Completed = true;
                        }
                    }, error =>
                    {
                        // An error in the sweep stream also discards the step's partial results.
                        ClearSweepResult(step);
                    })
                    .Finally(() =>
                    {
                        UpdateKitState();
                        UpdateResults();

                        State = AceIpaCalibratorState.Ready;
                    });
            }
            catch (Exception)
            {
                // Covers failures while preparing the sweeps, before any observable is returned,
                // restoring the kit state and Ready before rethrowing.
                UpdateKitState();
                UpdateResults();

                State = AceIpaCalibratorState.Ready;

                throw;
            }
        }

        /// <summary>
        /// True when every requested band is in the standard's server-side supported list; the list
        /// is fetched on first use per serial and then cached.
        /// </summary>
        private async Task<bool> GetBandsSupported(string aceSerialNumber, IEnumerable<string> bands)
        {
            if (!m_aceStandardSupportedBands.TryGetValue(aceSerialNumber, out List<string> supportedBands))
            {
                supportedBands = await m_pimPalClient.GetSupportedBands(aceSerialNumber);
                m_aceStandardSupportedBands[aceSerialNumber] = supportedBands;
            }
            return bands.All(band => supportedBands.Contains(band));
        }

        /// <summary>
        /// The kit state follows only whether a standard serial is known; enabled steps are
        /// recomputed with it.
        /// </summary>
        private void UpdateKitState()
        {
            KitState = string.IsNullOrEmpty(StandardSerialNumber) ? AceKitState.ConnectStandard : AceKitState.ConnectedStandard;
            UpdateEnabledSteps();
        }

        /// <summary>
        /// A step is enabled when the connected model starts with its slot's prefix and either that
        /// standard is not yet in any slot or this slot holds it; e.g. a source already in Source1
        /// enables Source1 steps on both ports but not Source2.
        /// </summary>
        private void UpdateEnabledSteps()
        {
            bool stepChanged = false;

            bool standardAssigned = Kit.Items.Values.Any(x => x.Assigned && x.SerialNumber == StandardSerialNumber);

            foreach (AceStep aceStep in Steps.Values)
            {
                AceStandard aceStandard = Kit.Items[aceStep.Slot];
                bool enabled = StandardModel.StartsWith(aceStandard.Prefix) && (!standardAssigned || aceStandard.SerialNumber == StandardSerialNumber);
                if (aceStep.Enabled != enabled)
                {
                    aceStep.Enabled = enabled;
                    stepChanged = true;
                }
            }
            
            // Listeners hear about enabled steps only when at least one step changed.
            if (stepChanged) FireEnabledStepsChanged();
        }

        public void ClearSweepResults()
        {
            foreach (AceIpaCalStep step in Steps.Keys)
            {
                ClearSweepResult(step);
            }
        }
        
        /// <summary>
        /// Fires KitStateChanged once per cleared step, so ClearSweepResults raises it once per
        /// step.
        /// </summary>
        public void ClearSweepResult(AceIpaCalStep step)
        {
            AceStep aceStep = Steps[step];
            aceStep.Progress = 0;
            aceStep.Completed = false;
            aceStep.Results.Clear();

            FireKitStateChanged();
        }

        /// <summary>
        /// Starts over with an empty kit and no results; Steps, Verification and the supported-band
        /// cache are kept.
        /// </summary>
        public void Reset()
        {
            ClearSweepResults();
            Kit = new AceKit();
            UpdateKitState();
            LastVerificationResultCode = null;
        }

        /// <summary>
        /// Writes a tab-separated table of step, band and sweep type for every stored result to the
        /// console.
        /// </summary>
        private void UpdateResults()
        {
            Console.WriteLine("[AceIpaCalibrator] UpdateResults()");
            Console.WriteLine("Step\tBand\tType");
            foreach (KeyValuePair<AceIpaCalStep, AceStep> pair in Steps)
            {
                foreach (Result result in pair.Value.Results)
                {
                    Console.WriteLine($"{pair.Key}\t{result.Band}\t{result.SweepType}");
                }
            }
        }
    }
}
