/*
 * Runs a staged calibration of the RTF attached to an IPA device, moving through quoting, an RTF
 * open-circuit step, RTF sweeps, optional IPA sweeps and a final programming step that writes new
 * calibration dates. State picks which group of AceStep entries in Steps is active, and each step
 * is bound to a kit slot whose standard must match the PIM PAL standard reported as connected.
 * PerformStep builds Rx pipelines over the instrument's sweeps that fill a step's Results,
 * Progress and Completed flags, and each pipeline ends by calling UpdateKitState and
 * UpdateResults. Events from the IPA (PIM PAL connect and disconnect, property changes) keep the
 * standard and RTF identities current, and UpdateKitState turns those identities plus State into a
 * kit instruction and recomputes which steps are enabled. Server calls verify the existing
 * calibration, post the collected results, and upload the new calibration file.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Threading;
using System.ComponentModel;
using Gardezo.IpaCommon;
using Gardezo.PimPalClient;
using Gardezo.CaaCommon;
using Gardezo.Platform.Pim;
using Gardezo.UnifyShared.Capabilities;
using Gardezo.UnifyShared.Models;
using Sweep = Gardezo.PimPalClient.Sweep;

namespace Gardezo.UnifyShared.Ace
{
    /// <summary>
    /// Specialises AceCalibrator for RTF calibration; Steps and the completion properties are
    /// redeclared with new so that every lookup is keyed by the current AceRtfCalibratorState
    /// rather than by the base type's step set.
    /// </summary>
    public class AceRtfCalibrator : AceCalibrator
    {
        /// <summary>
        /// Starting state, and the one Reset returns to; OnIpaPropertyChanged then chooses between
        /// this and NoRtfAssigned from the analyser's calibration date.
        /// </summary>
        private AceRtfCalibratorState _state = AceRtfCalibratorState.AnalyserCalibrationDue;
        /// <summary>
        /// Backing field for NextStep; written through the NextStep setter, so change notification
        /// only happens there.
        /// </summary>
        private AceRtfCalStep? _nextStep;
        /// <summary>
        /// Backing field for Ipa; the Ipa setter moves the event subscriptions whenever it is
        /// replaced.
        /// </summary>
        private IPADeviceModel m_ipa;

        /// <summary>
        /// Set from the IRTF identity while an RTF is connected and reset to empty on disconnect;
        /// UpdateKitState reads an empty value as "no RTF connected".
        /// </summary>
        public string ConnectedRtfSerialNumber { get; private set; } = "";
        public string ConnectedRtfModel { get; private set; } = "";

        /// <summary>
        /// Only four states own steps; every other state has no entry, so TryGetValue fails there
        /// and the completion properties return false. Slots Load1 and Load2 are shared by
        /// RtfSweep3/4 and IpaSweep1/2, so PerformStep's reset on a standard change clears both.
        /// PerformStep looks up Steps[State][step], so Apply can run only while State is
        /// Programming.
        /// </summary>
        public new Dictionary<AceRtfCalibratorState, Dictionary<AceRtfCalStep, AceStep>> Steps { get; private set; } = new Dictionary<AceRtfCalibratorState, Dictionary<AceRtfCalStep, AceStep>>
        {
            [AceRtfCalibratorState.RtfOpenCircuit] = new Dictionary<AceRtfCalStep, AceStep>
            {
                [AceRtfCalStep.RtfOpenCircuit] = new AceStep(AceKitSlot.None, FrontPort.None)
            },
            [AceRtfCalibratorState.RtfSweeps] = new Dictionary<AceRtfCalStep, AceStep>
            {
                [AceRtfCalStep.RtfSweep1] = new AceStep(AceKitSlot.Source1, FrontPort.None),
                [AceRtfCalStep.RtfSweep2] = new AceStep(AceKitSlot.Source2, FrontPort.None),
                [AceRtfCalStep.RtfSweep3] = new AceStep(AceKitSlot.Load1, FrontPort.None),
                [AceRtfCalStep.RtfSweep4] = new AceStep(AceKitSlot.Load2, FrontPort.None)
            },
            [AceRtfCalibratorState.IpaSweepsRequired] = new Dictionary<AceRtfCalStep, AceStep>
            {
                [AceRtfCalStep.IpaSweep1] = new AceStep(AceKitSlot.Load1, FrontPort.None),
                [AceRtfCalStep.IpaSweep2] = new AceStep(AceKitSlot.Load2, FrontPort.None)
            },
            [AceRtfCalibratorState.Programming] = new Dictionary<AceRtfCalStep, AceStep>
            {
                [AceRtfCalStep.Apply] = new AceStep(AceKitSlot.None, FrontPort.None)
            }
        };

        /// <summary>
        /// Steps that come in pairs through GetMatchingStep; StandardsMatch only checks these, and
        /// AllStandardsMatch walks every one of them.
        /// </summary>
        private AceRtfCalStep[] MatchedSteps { get; } =
        {
            AceRtfCalStep.RtfSweep1,
            AceRtfCalStep.RtfSweep2,
            AceRtfCalStep.RtfSweep3,
            AceRtfCalStep.RtfSweep4,
            AceRtfCalStep.IpaSweep1,
            AceRtfCalStep.IpaSweep2
        };

        /// <summary>
        /// Assigning Ipa subscribes to its events and runs OnIpaPropertyChanged, which can already
        /// set State and the DUT; KitState is then forced to Ready, replacing whatever
        /// UpdateKitState computed during that call.
        /// </summary>
        public AceRtfCalibrator(IPADeviceModel ipa)
        {
            Ipa = ipa;
            KitState = AceKitState.Ready;
        }

        /// <summary>
        /// Raised by the open-circuit step when the first reflectometer point shows a return loss
        /// below -10 dB.
        /// </summary>
        public event EventHandler ReturnLossTooLow;
        /// <summary>
        /// Raised from the NextStep setter only when the value actually changes.
        /// </summary>
        public event EventHandler NextStepChanged;

        public AceRtfCalibratorState State
        {
            get => _state;
            // Setting the current value again does nothing, so NextStep is not reset and
            // StateChanged does not fire.
            private set
            {
                if (_state != value)
                {
                    _state = value;
                    // Each state with steps suggests its first step; for example moving to
                    // RtfSweeps suggests RtfSweep1 and IpaSweepsRequired suggests IpaSweep1.
                    NextStep = value switch
                    {
                        AceRtfCalibratorState.RtfOpenCircuit => AceRtfCalStep.RtfOpenCircuit,
                        AceRtfCalibratorState.RtfSweeps => AceRtfCalStep.RtfSweep1,
                        AceRtfCalibratorState.IpaSweepsRequired => AceRtfCalStep.IpaSweep1,
                        AceRtfCalibratorState.ReadyToApply => AceRtfCalStep.Apply,
                        _ => default
                    };
                    // Raised after NextStep is updated, so StateChanged listeners already see the
                    // step for the new state.
                    FireStateChanged();
                }
            }
        }

        public AceRtfCalStep? NextStep
        {
            get => _nextStep;
            private set
            {
                if (_nextStep != value)
                {
                    _nextStep = value;
                    NextStepChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// False both when the current state has no steps and when none of its steps is completed.
        /// </summary>
        public new bool AnyStepsCompleted => Steps.TryGetValue(State, out var steps) && steps.Any(s => s.Value.Completed);

        /// <summary>
        /// Requires the current state to own steps; for a state with steps, every step, including
        /// slotless ones, must be completed.
        /// </summary>
        public new bool AllStepsCompleted => Steps.TryGetValue(State, out var steps) && steps.All(s => s.Value.Completed);

        // Only returns true if at least one step is completed and all steps are completed for the connected standard.
        public new bool AllStepsCompletedForConnectedStandard
        {
            // Limits the check to steps of the current state whose slot holds the standard that is
            // connected now.
            get
            {
                if (!Steps.TryGetValue(State, out var steps))
                {
                    return false;
                }
                // Kit slots whose assigned serial equals the connected standard's serial.
                var slots = Kit.Items.Where(item => item.Value.SerialNumber == StandardSerialNumber).Select(item => item.Key);
                // Example: in RtfSweeps with the connected standard in Load1, only RtfSweep3 is
                // kept; in RtfOpenCircuit the only step has slot None, so nothing is kept and the
                // property is false.
                var filteredSteps = slots.SelectMany(slot => steps.Where(step => step.Value.Slot == slot).Select(step => step.Value));
                return filteredSteps.Any() && filteredSteps.All(s => s.Completed);
            }
        }

        /// <summary>
        /// Steps the workflow back one stage; states not listed, such as Quoting or Programming,
        /// stay unchanged, but the kit state is still refreshed.
        /// </summary>
        public void Back()
        {
            switch (State)
            {
                case AceRtfCalibratorState.ReadyToApply:
                case AceRtfCalibratorState.ApplyFailed:
                    // Leaving the apply stages re-evaluates whether IPA sweeps are needed, so Back
                    // lands in IpaSweepsRequired or IpaSweepsNotRequired depending on the current
                    // results.
                    TransitionToIpaSweepsState();
                    break;
                case AceRtfCalibratorState.IpaSweepsRequired:
                case AceRtfCalibratorState.IpaSweepsNotRequired:
                    State = AceRtfCalibratorState.RtfSweeps;
                    break;
                case AceRtfCalibratorState.RtfSweeps:
                    State = AceRtfCalibratorState.RtfOpenCircuit;
                    break;
                case AceRtfCalibratorState.RtfOpenCircuit:
                    State = AceRtfCalibratorState.Quoted;
                    break;
            }
            UpdateKitState();
        }

        /// <summary>
        /// Steps the workflow forward one stage; ReadyToApply and later states are not moved by
        /// Next.
        /// </summary>
        public void Next()
        {
            switch (State)
            {
                case AceRtfCalibratorState.Quoting:
                    State = AceRtfCalibratorState.Quoted;
                    break;
                case AceRtfCalibratorState.Quoted:
                    State = AceRtfCalibratorState.RtfOpenCircuit;
                    break;
                case AceRtfCalibratorState.RtfOpenCircuit:
                    State = AceRtfCalibratorState.RtfSweeps;
                    break;
                case AceRtfCalibratorState.RtfSweeps:
                    // The state after RtfSweeps is chosen from the sweep results and any stored
                    // IPA results, not fixed.
                    TransitionToIpaSweepsState();
                    break;
                case AceRtfCalibratorState.IpaSweepsRequired:
                case AceRtfCalibratorState.IpaSweepsNotRequired:
                    State = AceRtfCalibratorState.ReadyToApply;
                    break;
            }
            UpdateKitState();
        }

        /// <summary>
        /// Decides whether separate IPA sweeps are needed after the RTF sweeps, and may fill the
        /// IPA steps from results the device already holds.
        /// </summary>
        private void TransitionToIpaSweepsState()
        {
            // Determine whether IPA sweeps should be performed.
            var rtfResidualPimSatisfies = Steps[AceRtfCalibratorState.RtfSweeps][AceRtfCalStep.RtfSweep3].Results.Concat(Steps[AceRtfCalibratorState.RtfSweeps][AceRtfCalStep.RtfSweep4].Results)
                .Where(r => r is ResidualPimResult)
                .Cast<ResidualPimResult>()
                .Any(r => r.Points.Max(p => p.RxPower_dBm) <= GetConfiguration(StandardModel).ResidualPimLimit_dBm);
            // True when any residual PIM result from RtfSweep3 or RtfSweep4 has its highest
            // RxPower_dBm at or below the configured ResidualPimLimit_dBm; for example, with a
            // limit of -125 dBm, a result peaking at -127 dBm is enough to skip the IPA sweeps.
            if (rtfResidualPimSatisfies)
            {
                State = AceRtfCalibratorState.IpaSweepsNotRequired;
            }
            else
            {
                // See if there are current or historical ACE results for standard 1 and standard 2 respectively.
                var ipaSweepResult1 = Ipa.PimPalResults?.ResidualPimResults.Where(s => s.SerialNumber == Kit.Items[AceKitSlot.Load1].SerialNumber && !string.IsNullOrWhiteSpace(s.SerialNumber));
                var ipaSweepResult2 = Ipa.PimPalResults?.ResidualPimResults.Where(s => s.SerialNumber == Kit.Items[AceKitSlot.Load2].SerialNumber && !string.IsNullOrWhiteSpace(s.SerialNumber));

                // Stored results are only used when both Load1 and Load2 have at least one match;
                // otherwise both IPA sweeps must be run.
                if (ipaSweepResult1 != null && ipaSweepResult2 != null && ipaSweepResult1.Any() && ipaSweepResult2.Any())
                {
                    // Replaces the IPA steps' contents with the stored results and marks them
                    // done, so SendResults posts them as if the sweeps had just run.
                    Steps[AceRtfCalibratorState.IpaSweepsRequired][AceRtfCalStep.IpaSweep1].Results.Clear();
                    Steps[AceRtfCalibratorState.IpaSweepsRequired][AceRtfCalStep.IpaSweep1].Results.AddRange(ipaSweepResult1);
                    Steps[AceRtfCalibratorState.IpaSweepsRequired][AceRtfCalStep.IpaSweep1].Progress = 100;
                    Steps[AceRtfCalibratorState.IpaSweepsRequired][AceRtfCalStep.IpaSweep1].Completed = true;

                    Steps[AceRtfCalibratorState.IpaSweepsRequired][AceRtfCalStep.IpaSweep2].Results.Clear();
                    Steps[AceRtfCalibratorState.IpaSweepsRequired][AceRtfCalStep.IpaSweep2].Results.AddRange(ipaSweepResult2);
                    Steps[AceRtfCalibratorState.IpaSweepsRequired][AceRtfCalStep.IpaSweep2].Progress = 100;
                    Steps[AceRtfCalibratorState.IpaSweepsRequired][AceRtfCalStep.IpaSweep2].Completed = true;

                    State = AceRtfCalibratorState.IpaSweepsNotRequired;
                }
                else
                {
                    State = AceRtfCalibratorState.IpaSweepsRequired;
                }
            }
        }

        /// <summary>
        /// Maps each paired step to its partner; any other step throws, which StandardsMatch avoids
        /// by checking MatchedSteps first.
        /// </summary>
        private AceRtfCalStep GetMatchingStep(AceRtfCalStep step)
        {
            return step switch
            {
                AceRtfCalStep.RtfSweep1 => AceRtfCalStep.RtfSweep2,
                AceRtfCalStep.RtfSweep2 => AceRtfCalStep.RtfSweep1,
                AceRtfCalStep.RtfSweep3 => AceRtfCalStep.RtfSweep4,
                AceRtfCalStep.RtfSweep4 => AceRtfCalStep.RtfSweep3,
                AceRtfCalStep.IpaSweep1 => AceRtfCalStep.IpaSweep2,
                AceRtfCalStep.IpaSweep2 => AceRtfCalStep.IpaSweep1,
                _ => throw new InvalidOperationException($"Invalid step: {step}")
            };
        }

        /// <summary>
        /// Finds the step's slot by searching the step dictionaries of every state and returns the
        /// kit entry for that slot; First throws if no state contains the step.
        /// </summary>
        private AceStandard GetAceStandard(AceRtfCalStep step) => Kit.Items[Steps.SelectMany(x => x.Value).First(x => x.Key == step).Value.Slot];

        /// <summary>
        /// Checks that a standard of the given model can be used for the step without clashing with
        /// the model already assigned to the partner step's slot.
        /// </summary>
        public bool StandardsMatch(AceRtfCalStep step, string aceStandardModel)
        {
            if (!MatchedSteps.Contains(step))
            {
                // Unpaired steps, such as RtfOpenCircuit and Apply, accept any model.
                return true;
            }

            var matchingStep = GetMatchingStep(step);
            var aceStandard = GetAceStandard(matchingStep);
            // An unassigned partner slot accepts any model; for example, RtfSweep1 with model A is
            // refused when Source2 is already assigned model B.
            return !aceStandard.Assigned || aceStandard.Model == aceStandardModel;
        }

        public bool AllStandardsMatch()
        {
            // Compares each paired step's own slot model with its partner's slot; because the
            // pairs are symmetric, each pair is checked in both directions.
            return MatchedSteps.All(step => StandardsMatch(step, GetAceStandard(step).Model));
        }

        /// <summary>
        /// Builds the measurement pipeline for one step of the current state and returns it for the
        /// caller to subscribe; setup errors, such as an out-of-range temperature, throw before
        /// anything is returned.
        /// </summary>
        public IObservable<object> PerformStep(CancellationToken cancellationToken, AceRtfCalStep step)
        {
            try
            {
                // Stays Calibrating until the pipeline's Finally or the catch below calls
                // UpdateKitState.
                KitState = AceKitState.Calibrating;
                // Throws KeyNotFoundException when the step does not belong to the current State.
                var configuration = Steps[State][step];
                AceStandard standard = null;
                if (configuration.Slot != AceKitSlot.None)
                {
                    standard = Kit.Items[configuration.Slot];
                    // A slot already holding a different serial means the standard was swapped, so
                    // every step on that slot in every state is cleared; for example, a new Load1
                    // standard clears both RtfSweep3 and IpaSweep1.
                    if (standard.Assigned && standard.SerialNumber != StandardSerialNumber)
                    {
                        // Reset progress and results of step if the standard has changed.
                        foreach (var s in Steps.SelectMany(x => x.Value.Values))
                        {
                            if (s.Slot == configuration.Slot)
                            {
                                s.Progress = 0;
                                s.Completed = false;
                                s.Results.Clear();
                            }
                        }
                    }
                    // Binds the slot to the connected standard; later calls to StandardsMatch and
                    // UpdateEnabledSteps depend on this assignment.
                    standard.Assign(StandardModel, StandardSerialNumber);
                }

                // Sweep configuration, limits and temperature range come from the connected
                // standard's model.
                var characterisationConfiguration = GetConfiguration(StandardModel);
                var transceiver = Ipa.Configuration.ToTransceiver();

                // Both sweep tables are indexed by the step's Port, which OnIpaPropertyChanged
                // sets for every step when an RTF is assigned.
                var fieldSweepMethods = Sweep.GetFieldSweeps(characterisationConfiguration, transceiver);
                var fieldSweeps = fieldSweepMethods[configuration.Port];

                var rtfSweepMethods = Sweep.GetRtfBandpassSweeps(characterisationConfiguration, transceiver);
                var bandpassSweeps = rtfSweepMethods[configuration.Port];

                m_ipa.TryGetInstrumentByConfiguration(out var instrument);
                // For each receive band, the PIM products the instrument allows when tx1, tx2 and
                // rx all use that band.
                var allowedRxBands = instrument.RxBands.Select(rx => (rx, products: TraceValidator.GetValidProducts(instrument, 1000, rx.Key, rx.Key, rx.Key, Platform.MeasurementType.PIM)));
                // Picks the first band whose products cover every product order in the
                // configuration and whose RTF model list contains the DUT model; with no such
                // band, FirstOrDefault gives the key type's default.
                var band = allowedRxBands.Where(a => characterisationConfiguration.ProductOrders.All(order => a.products.Any(p => p.Order == order)) && a.rx.Value.RTFModels.Contains(DutModel)).Select(a => a.rx.Key).FirstOrDefault();

                var rxBand = instrument.RxBands[band];
                var txBand = instrument.TxBands[band];

                // Analyser and DUT records are attached to the step's results when the step
                // completes.
                var analyzer = new Analyser
                {
                    Model = m_ipa.InstrumentModel,
                    SerialNumber = m_ipa.Identifier,
                    TransceiverConfiguration = rxBand.TransceiverConfiguration,
                    Port = rxBand.Ports.First().ToString(),
                    Tx1Band = band,
                    Tx2Band = band,
                    RxBand = band
                };

                var dut = new Dut
                {
                    Model = DutModel,
                    SerialNumber = DutSerialNumber
                };

                // Clears earlier results first so a rerun does not append to them.
                ClearSweepResult(State, step);
                // The callback reads State when cancellation happens, so it clears the step under
                // the state current at that moment.
                cancellationToken.Register(() =>
                {
                    ClearSweepResult(State, step);
                });

                double? temprature;
                switch (step)
                {
                    case AceRtfCalStep.RtfOpenCircuit:
                        // Open circuit: a single reflectometer sweep followed by one open-circuit
                        // noise sweep; Concat below runs them one after another.
                        var rtfOcSources = new List<IObservable<object>>();
                        // Counts finished sources; each source's completion callback increments it
                        // so progress can give earlier sources their full share.
                        var ocSourceIndex = 0;
                        rtfOcSources.Add(((IRTF)m_ipa).ReflectometerSweep(continuous: false, band, rxBand.DefaultRTFRange_m, characterisationConfiguration.VelocityFactor, false, false, cancellationToken).Do(result =>
                        {
                            // Each source owns an equal share of the overall 0 to 1 progress:
                            // sources already finished count in full and the running one adds its
                            // percentage scaled to its share; a negative progress is treated as
                            // 100.
                            configuration.Progress = (result.Progress < 0 ? 100 : result.Progress) / rtfOcSources.Count / 100 + ocSourceIndex / (double)rtfOcSources.Count;
                            if (result.StandardPoints != null)
                            {
                                // The first point is checked; a return loss below -10 dB discards
                                // the step's results and raises ReturnLossTooLow instead of
                                // recording a DTF result.
                                if (result.StandardPoints.First().Value < -10) // Rough check for return loss
                                {
                                    ClearSweepResult(State, step);
                                    ReturnLossTooLow?.Invoke(this, EventArgs.Empty);
                                }
                                else
                                {
                                    var dtf = new DtfResult
                                    {
                                        Created = DateTime.UtcNow,
                                        Range_m = rxBand.DefaultRTFRange_m,
                                        VelocityFactor = characterisationConfiguration.VelocityFactor,
                                        RtfSweepPoints = result.RtfSweepPoints,
                                        StandardPoints = result.StandardPoints.Select(p => new DtfResult.Point
                                        {
                                            Distance_m = p.Key,
                                            ReturnLoss_dB = p.Value
                                        }).ToList()
                                    };
                                    if (result.EnhancedPoints != null)
                                    {
                                        dtf.EnhancedPoints = result.EnhancedPoints.Select(p => new DtfResult.Point
                                        {
                                            Distance_m = p.Key,
                                            ReturnLoss_dB = p.Value
                                        }).ToList();
                                    }
                                    // The step is marked completed and saved as soon as the
                                    // reflectometer result arrives, and again when the whole
                                    // pipeline completes.
                                    configuration.Results.Add(dtf);
                                    configuration.Completed = true;
                                    foreach (var stepResult in configuration.Results)
                                    {
                                        stepResult.Analyser = analyzer;
                                        stepResult.Dut = dut;
                                    }
                                    SaveResults(configuration.Results, step);
                                }
                            }
                        }, () => ocSourceIndex++));
                        // Only the first bandpass sweep is run, as an open-circuit noise sweep.
                        rtfOcSources.Add(((IPIM)m_ipa).PimPalSweep(config: characterisationConfiguration, sweeps: bandpassSweeps.Select(s => (SweepType.RxNoiseOpenCircuit, s)).Take(1).ToList(), cancellationToken: cancellationToken).Do(result =>
                        {
                            // A missing progress value reads as -1 and is therefore treated as
                            // 100.
                            configuration.Progress = (result.Progress.GetValueOrDefault(-1) < 0 ? 100 : result.Progress.GetValueOrDefault(-1)) / rtfOcSources.Count / 100 + ocSourceIndex / (double)rtfOcSources.Count;
                            if (result.Result != null)
                            {
                                configuration.Results.Add(result.Result);
                            }
                        }, () => ocSourceIndex++));
                        // Subscribes the sources in order; an error clears the step, while
                        // completion marks it done, stamps every result with the analyser and DUT,
                        // and saves. Finally refreshes the kit state and logs the results in both
                        // cases.
                        return rtfOcSources.Concat().Do(result =>
                        {
                        },
                        error =>
                        {
                            ClearSweepResult(State, step);
                        },
                        () =>
                        {
                            configuration.Completed = true;
                            foreach (var result in configuration.Results)
                            {
                                result.Analyser = analyzer;
                                result.Dut = dut;
                            }
                            SaveResults(configuration.Results, step);
                        }).Finally(() =>
                        {
                            UpdateKitState();
                            UpdateResults();
                        });
                    case AceRtfCalStep.RtfSweep1:
                    case AceRtfCalStep.RtfSweep2:
                        // The PIM PAL temperature must be known and lie inside the configured
                        // operating range, bounds included; otherwise the step fails before any
                        // sweep starts.
                        temprature = ((IPIM)Ipa).GetPimPalTemperature();
                        if (temprature == null || temprature < characterisationConfiguration.OperatingTemperatureStart_degC || temprature > characterisationConfiguration.OperatingTemperatureEnd_degC)
                        {
                            throw new InvalidOperationException($"ACE temperature ({temprature} °C) is outside operating range ({characterisationConfiguration.OperatingTemperatureStart_degC} - {characterisationConfiguration.OperatingTemperatureEnd_degC} °C).");
                        }

                        // Sources are one reflectometer sweep, then a calibration and a sweep for
                        // each product order, plus noise sweeps for RtfSweep2; with two product
                        // orders that is 5 sources for RtfSweep1 and 6 for RtfSweep2, each worth a
                        // fifth or a sixth of the progress.
                        var sources = new List<IObservable<object>>();
                        var sourceIndex = 0;

                        sources.Add(((IRTF)m_ipa).ReflectometerSweep(continuous: false, band, rxBand.DefaultRTFRange_m, characterisationConfiguration.VelocityFactor, false, false, cancellationToken).Do(result =>
                        {
                            configuration.Progress = (result.Progress < 0 ? 100 : result.Progress) / sources.Count / 100 + sourceIndex / (double)sources.Count;
                            if (result.StandardPoints != null)
                            {
                                var dtf = new DtfResult
                                {
                                    Created = DateTime.UtcNow,
                                    Model = StandardModel,
                                    SerialNumber = StandardSerialNumber,
                                    Range_m = rxBand.DefaultRTFRange_m,
                                    VelocityFactor = characterisationConfiguration.VelocityFactor,
                                    RtfSweepPoints = result.RtfSweepPoints,
                                    StandardPoints = result.StandardPoints.Select(p => new DtfResult.Point
                                    {
                                        Distance_m = p.Key,
                                        ReturnLoss_dB = p.Value
                                    }).ToList()
                                };
                                if (result.EnhancedPoints != null)
                                {
                                    dtf.EnhancedPoints = result.EnhancedPoints.Select(p => new DtfResult.Point
                                    {
                                        Distance_m = p.Key,
                                        ReturnLoss_dB = p.Value
                                    }).ToList();
                                }
                                configuration.Results.Add(dtf);
                            }
                        }, () => sourceIndex++));
                        // Each product order gets its own calibrate-then-sweep pair; First throws
                        // if the receive band has no RTF product of that order.
                        foreach (var productOrder in characterisationConfiguration.ProductOrders)
                        {
                            var props = new RTFPimometerProps
                            {
                                Product = rxBand.RTFProducts.Where(p => p.Order == productOrder).First(),
                                BandPortPairName = band,
                                Range_m = rxBand.DefaultRTFRange_m,
                                TxRange1_kHz = txBand.FrequencyRange1_kHz,
                                TxRange2_kHz = txBand.FrequencyRange2_kHz,
                                PowerSetpoint1_dBm = 43,
                                PowerSetpoint2_dBm = 43,
                                UseFastRtfZeroing = true,
                                VelocityFactor = characterisationConfiguration.VelocityFactor
                            };

                            // Each RTF calibration reading with sweep points is stored as a
                            // DtpCalResult tagged with the standard and product.
                            sources.Add(((IRTF)m_ipa).PimometerCalibrate(props, false, cancellationToken).Do(result =>
                            {
                                configuration.Progress = (result.Progress < 0 ? 100 : result.Progress) / sources.Count / 100 + sourceIndex / (double)sources.Count;
                                if (result.RtfSweepPoints != null)
                                {
                                    var dtpCal = new DtpCalResult
                                    {
                                        Created = DateTime.UtcNow,
                                        Model = StandardModel,
                                        SerialNumber = StandardSerialNumber,
                                        Product = props.Product.Name,
                                        Range_m = props.Range_m,
                                        VelocityFactor = props.VelocityFactor,
                                        RtfSweepPoints = result.RtfSweepPoints
                                    };
                                    configuration.Results.Add(dtpCal);
                                }
                            }, () => sourceIndex++));

                            // The distance-to-PIM sweep for the same product, stored as a
                            // DtpResult with its standard and enhanced points.
                            sources.Add(((IRTF)m_ipa).PimometerSweep(continuous: false, props, false, false, cancellationToken).Do(result =>
                            {
                                configuration.Progress = (result.Progress < 0 ? 100 : result.Progress) / sources.Count / 100 + sourceIndex / (double)sources.Count;
                                if (result.StandardPoints != null)
                                {
                                    var dtp = new DtpResult
                                    {
                                        Created = DateTime.UtcNow,
                                        Model = StandardModel,
                                        SerialNumber = StandardSerialNumber,
                                        Product = props.Product.Name,
                                        Range_m = props.Range_m,
                                        VelocityFactor = props.VelocityFactor,
                                        RtfSweepPoints = result.RtfSweepPoints,
                                        StandardPoints = result.StandardPoints.Select(p => new DtpResult.Point
                                        {
                                            Distance_m = p.Key,
                                            RxPower_dBm = p.Value
                                        }).ToList()
                                    };
                                    if (result.EnhancedPoints != null)
                                    {
                                        dtp.EnhancedPoints = result.EnhancedPoints.Select(p => new DtpResult.Point
                                        {
                                            Distance_m = p.Key,
                                            RxPower_dBm = p.Value
                                        }).ToList();
                                    }
                                    configuration.Results.Add(dtp);
                                }
                            }, () => sourceIndex++));
                        }

                        // Only RtfSweep2 adds noise sweeps, and unlike the open-circuit step it
                        // runs every bandpass sweep.
                        if (step == AceRtfCalStep.RtfSweep2)
                        {
                            sources.Add(((IPIM)m_ipa).PimPalSweep(config: characterisationConfiguration, sweeps: bandpassSweeps.Select(s => (SweepType.RxNoise, s)).ToList(), cancellationToken: cancellationToken).Do(result =>
                            {
                                // A finished result sets progress to exactly 1 rather than
                                // computing it.
                                if (result.Finished)
                                {
                                    configuration.Progress = 1;
                                }
                                else if (result.Progress.HasValue)
                                {
                                    // Example with 6 sources, 5 already finished and the noise
                                    // sweep at 50: 50 / 6 / 100 + 5 / 6 ≈ 0.917.
                                    configuration.Progress = (result.Progress.Value < 0 ? 100 : result.Progress.Value) / (double)sources.Count / 100 + (double)sourceIndex / sources.Count;
                                }
                                if (result.Result != null)
                                {
                                    configuration.Results.Add(result.Result);
                                }
                            }, () => sourceIndex++));
                        }

                        // Same sequencing and completion handling as the open-circuit step: errors
                        // clear the step, completion stamps analyser and DUT and saves.
                        return sources.Concat().Do(result =>
                        {
                        },
                        error =>
                        {
                            ClearSweepResult(State, step);
                        },
                        () =>
                        {
                            configuration.Completed = true;
                            // Update analyzer and DUT for results since calibration can proceed if analyzer and DUT are not connected.
                            foreach (var result in configuration.Results)
                            {
                                result.Analyser = analyzer;
                                result.Dut = dut;
                            }
                            SaveResults(configuration.Results, step);
                        }).Finally(() =>
                        {
                            UpdateKitState();
                            UpdateResults();
                        });
                    case AceRtfCalStep.RtfSweep3:
                    case AceRtfCalStep.RtfSweep4:
                    case AceRtfCalStep.IpaSweep1:
                    case AceRtfCalStep.IpaSweep2:
                        // Same temperature gate as RtfSweep1 and RtfSweep2.
                        temprature = ((IPIM)Ipa).GetPimPalTemperature();
                        if (temprature == null || temprature < characterisationConfiguration.OperatingTemperatureStart_degC || temprature > characterisationConfiguration.OperatingTemperatureEnd_degC)
                        {
                            throw new InvalidOperationException($"ACE temperature ({temprature} °C) is outside operating range ({characterisationConfiguration.OperatingTemperatureStart_degC} - {characterisationConfiguration.OperatingTemperatureEnd_degC} °C).");
                        }

                        // Add all field sweeps.
                        var aSweeps = new List<(SweepType, Sweep)>();
                        // These steps run a single PIM PAL sweep built from every field sweep for
                        // the step's port, each as a StandardRl sweep.
                        foreach (var sweep in fieldSweeps)
                        {
                            aSweeps.Add((SweepType.StandardRl, sweep));
                        }

                        return ((IPIM)m_ipa).PimPalSweep(config: characterisationConfiguration, sweeps: aSweeps, cancellationToken: cancellationToken).Do(result =>
                        {
                            if (result.Progress.HasValue)
                            {
                                // Progress here is the reported percentage divided by 100, with no
                                // sharing between sources.
                                configuration.Progress = result.Progress.Value / 100;
                            }
                            if (result.Result != null)
                            {
                                configuration.Results.Add(result.Result);
                            }
                            // Completion comes from the Finished flag on a result, not from the
                            // observable completing.
                            if (result.Finished)
                            {
                                configuration.Completed = true;
                                foreach (var stepResult in configuration.Results)
                                {
                                    // Update the analyzer configuration for the step(s) because it's possible that the user waits for an analyzer to be plugged in.
                                    stepResult.Analyser.TransceiverConfiguration = rxBand.TransceiverConfiguration;
                                    // Dut may not have been connected when results were loaded so update again if it's connected now.
                                    if (step == AceRtfCalStep.RtfSweep3 || step == AceRtfCalStep.RtfSweep4)
                                    {
                                        // IPA sweep results keep their existing DUT; only the
                                        // RTF-based steps 3 and 4 get the current one.
                                        stepResult.Dut = dut;
                                    }
                                }
                                SaveResults(configuration.Results, step);
                            }
                        }, error =>
                        {
                            // An error clears the step's progress and results; Finally refreshes
                            // the kit and logs results either way.
                            ClearSweepResult(State, step);
                        }).Finally(() =>
                        {
                            UpdateKitState();
                            UpdateResults();
                        });
                    case AceRtfCalStep.Apply:
                        try
                        {
                            // Entering Programming before the write is what lets a later
                            // Steps[State][Apply] lookup succeed.
                            State = AceRtfCalibratorState.Programming;
                            // Writes the new calibration and due dates from Verification to the
                            // connected RTF.
                            return ((IRTF)m_ipa).SetRtfCalibrationDate(Verification.NewCalDate, Verification.NewCalDueDate, Verification.CalibrationEventId, ((IRTF)m_ipa).SerialNumber, cancellationToken).Do(async result =>
                            {
                                if (result.Progress.HasValue)
                                {
                                    configuration.Progress = result.Progress.Value / 100;
                                }
                                if (result.Finished)
                                {
                                    // Completed is set before Success is checked, and an
                                    // unsuccessful result throws.
                                    configuration.Completed = true;
                                    if (!result.Success.GetValueOrDefault())
                                    {
                                        throw new Exception($"Failed to upload new calibration dates to RTF.");
                                    }
                                    // Verification can be performed after configuration dates were applied so only post .rcf file if it's indicated.
                                    if (Verification.CalibrationEventId != null)
                                    {
                                        // Upload new calibration file (.rcf) to server.
                                        var rtfCalData = ((IRTF)m_ipa).GetRtfCalData(((IRTF)m_ipa).SerialNumber);
                                        // The calibration bytes are written to a temporary file
                                        // named from the RTF serial and event id, then posted to
                                        // the server.
                                        var tempCalFile = new FileInfo(Path.Combine(Path.GetTempPath(), ((IRTF)m_ipa).SerialNumber + $"_{Verification.CalibrationEventId}" + ".rcf"));
                                        File.WriteAllBytes(tempCalFile.FullName, rtfCalData);
                                        await m_pimPalClient.PostCalibrationFile(((IRTF)m_ipa).SerialNumber, Verification.CalibrationEventId.Value, tempCalFile.FullName);
                                    }
                                }
                            }).Finally(() =>
                            {
                                UpdateKitState();
                            });
                        }
                        catch
                        {
                            // Building the apply pipeline failed, so the workflow moves to
                            // ApplyFailed, from which Back returns to the IPA stage.
                            State = AceRtfCalibratorState.ApplyFailed;
                            throw;
                        }
                }

                // Reached only for a step value that no case handles.
                throw new InvalidOperationException();
            }
            catch (Exception)
            {
                // Any setup failure still refreshes the kit state so the kit does not stay in
                // Calibrating.
                UpdateKitState();
                UpdateResults();
                throw;
            }
        }

        /// <summary>
        /// Replacing the device moves the event subscriptions from the old device to the new one
        /// and recomputes all device-derived state.
        /// </summary>
        public override IPADeviceModel Ipa
        {
            get { return m_ipa; }
            set
            {
                if (m_ipa != null)
                {
                    m_ipa.PimPalConnected -= OnPimPalConnected;
                    m_ipa.PimPalDisconnected -= OnPimPalDisconnected;
                    m_ipa.PropertyChanged -= OnIpaPropertyChanged;
                }
                m_ipa = value;
                if (m_ipa != null)
                {
                    m_ipa.PimPalConnected += OnPimPalConnected;
                    m_ipa.PimPalDisconnected += OnPimPalDisconnected;
                    m_ipa.PropertyChanged += OnIpaPropertyChanged;
                    // A null property name makes the handler refresh both the calibration-date
                    // state and the RTF connection.
                    OnIpaPropertyChanged(this, new PropertyChangedEventArgs(null));
                    try
                    {
                        ((IPIM)m_ipa).CheckConnectedPimPal();
                    }
                    catch (DeviceLockedException)
                    {
                        // Ok, assume not connected
                    }
                }
            }
        }

        /// <summary>
        /// Asks the server whether the RTF's current calibration is still valid; success goes
        /// straight to Programming, skipping the sweeps.
        /// </summary>
        public async Task GetPimPalVerification()
        {
            try
            {
                State = AceRtfCalibratorState.Quoting;
                await Initialise();
                var rtfSerial = ((IRTF)m_ipa).SerialNumber;
                // Nullable.Value throws when the RTF reports no calibration date, which lands in
                // the catch and returns the state to ReadyToQuote.
                var rtfCalDate = ((IRTF)m_ipa).CalDate.Value;
                var rtfCalDueDate = ((IRTF)m_ipa).CalDueDate.Value;
                var rtfCalEventId = ((IRTF)m_ipa).CalEventId;
                m_pimPalClient.AccessToken = AppResources.ConfigurationManager.AppState.Identity.AccessToken;
                Verification = await m_pimPalClient.VerifyCalibration(rtfSerial, rtfCalDate, rtfCalDueDate, rtfCalEventId, m_clientName, m_clientVersion);
                if (Verification.ResultCode == VerificationResultCode.Success)
                {
                    State = AceRtfCalibratorState.Programming;
                }
                else
                {
                    // Any other result code moves Quoting to Quoted through Next, which starts the
                    // measurement stages.
                    Next();
                }
            }
            catch
            {
                State = AceRtfCalibratorState.ReadyToQuote;
                throw;
            }
        }

        /// <summary>
        /// Uses the Id of the Verification obtained by GetPimPalVerification or SendResults.
        /// </summary>
        public async Task RequestSupport()
        {
            await m_pimPalClient.RequestSupport(Verification.Id);
        }

        /// <summary>
        /// Posts every result from every state to the server and returns its result code, or null
        /// when nothing was posted.
        /// </summary>
        public async Task<VerificationResultCode?> SendResults()
        {
            State = AceRtfCalibratorState.Analysing;
            Verification verification = null;
            try
            {
                // Collects results across all states, so stored IPA results copied in by
                // TransitionToIpaSweepsState are sent too.
                var allResults = Steps.SelectMany(state => state.Value.SelectMany(step => step.Value.Results)).ToList();
                foreach (var result in allResults)
                {
                    result.ClientSoftwareName = m_clientName;
                    result.ClientSoftwareVersion = m_clientVersion;
                    result.ServerSoftwareVersion = m_serverVersion;
                }
                var rc = new ResultCollection(allResults);
                // Without a prior Verification nothing is posted, verification stays null, and the
                // state becomes ApplyFailed.
                if (Verification != null)
                {
                    m_pimPalClient.AccessToken = AppResources.ConfigurationManager.AppState.Identity.AccessToken;
                    verification = await m_pimPalClient.PostFieldVerification(rc, Verification.Id);
                }
                if (verification != null && verification.ResultCode == VerificationResultCode.Success)
                {
                    Verification = verification;
                    // Success moves to Programming, where the Apply step writes the new dates.
                    State = AceRtfCalibratorState.Programming;
                }
                else
                {
                    State = AceRtfCalibratorState.ApplyFailed;
                }
            }
            catch
            {
                State = AceRtfCalibratorState.ApplyFailed;
                throw;
            }
            return verification?.ResultCode;
        }

        /// <summary>
        /// Runs the base initialisation, then checks for a connected PIM PAL.
        /// </summary>
        protected override async Task Initialise()
        {
            await base.Initialise();
            ((IPIM)m_ipa).CheckConnectedPimPal();
        }

        /// <summary>
        /// Restores saved results for the current state's steps from files named after each step
        /// under the DUT serial's folder, for example AceCalDirectory/SN123/RtfSweep3.xml; returns
        /// true if at least one file was found.
        /// </summary>
        public bool LoadAceCal()
        {
            var loaded = false;
            // Throws KeyNotFoundException when the current state owns no steps.
            var steps = Steps[State];
            foreach (var item in steps)
            {
                var aceCalPath = Path.Combine(AppResources.AceCalDirectory, DutSerialNumber, $"{item.Key}.xml");
                if (File.Exists(aceCalPath))
                {
                    var results = ResultCollection.Load(aceCalPath);
                    item.Value.Results.Clear();
                    item.Value.Results.AddRange(results.AllResults);
                    // A loaded step counts as fully done, the same as a finished sweep.
                    item.Value.Progress = 100;
                    item.Value.Completed = true;

                    // Update standard info from results, if provided.
                    var standardResult = item.Value.Results.Where(x => !string.IsNullOrWhiteSpace(x.Model) && !string.IsNullOrWhiteSpace(x.SerialNumber)).FirstOrDefault();
                    // The first result carrying both a model and a serial reassigns the step's
                    // slot, so later steps and matching checks see the standard that produced the
                    // stored results.
                    if (item.Value.Slot != AceKitSlot.None && standardResult != null)
                    {
                        Kit.Items[item.Value.Slot].Assign(standardResult.Model, standardResult.SerialNumber);
                    }
                    loaded = true;
                }
            }
            UpdateKitState();
            return loaded;
        }

        /// <summary>
        /// Clears every step of every state; the kit assignments themselves are left alone.
        /// </summary>
        public void ClearSweepResults()
        {
            foreach (var state in Steps)
            {
                foreach (var step in state.Value)
                {
                    ClearSweepResult(state.Key, step.Key);
                }
            }
        }

        /// <summary>
        /// Throws KeyNotFoundException when the step is not registered under the given state.
        /// </summary>
        public void ClearSweepResult(AceRtfCalibratorState state, AceRtfCalStep step)
        {
            var configuration = Steps[state][step];
            configuration.Progress = 0;
            configuration.Completed = false;
            configuration.Results.Clear();
        }

        /// <summary>
        /// Clears results and the kit, returns to the starting state and then re-derives the state
        /// from the device, which may move it on to NoRtfAssigned or ReadyToQuote.
        /// </summary>
        public void Reset()
        {
            ClearSweepResults();
            Kit = new AceKit();
            State = AceRtfCalibratorState.AnalyserCalibrationDue;
            OnIpaPropertyChanged(this, new PropertyChangedEventArgs(null));
            UpdateKitState();
        }

        private void OnPimPalConnected(object sender, PimPalEventArgs e)
        {
            // Events without both a serial and a model are ignored, leaving the previous standard
            // in place.
            if (!string.IsNullOrWhiteSpace(e.SerialNumber) && !string.IsNullOrWhiteSpace(e.Model))
            {
                StandardSerialNumber = e.SerialNumber;
                StandardModel = e.Model;
                UpdateKitState();
            }
        }

        private void OnPimPalDisconnected(object sender, PimPalEventArgs e)
        {
            // Does nothing unless a standard was known, so repeated disconnect events have no
            // further effect.
            if (!string.IsNullOrEmpty(StandardSerialNumber))
            {
                if (Steps.TryGetValue(State, out var steps))
                {
                    var nextStep = steps.Where(step => !step.Value.Completed).Select(step => step.Key);
                    // Points NextStep at the first incomplete step of the current state, or null
                    // when all of its steps are done.
                    NextStep = nextStep.Any() ? nextStep.First() : (AceRtfCalStep?)default;
                }
                StandardSerialNumber = "";
                StandardModel = "";
                UpdateKitState();
            }
        }

        private void OnIpaPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A calibration date within the last 90 days gives NoRtfAssigned, anything older or
            // missing gives AnalyserCalibrationDue; for example a date 30 days ago passes. This
            // runs on every change to that property, whatever the current workflow stage.
            if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == nameof(m_ipa.CalibrationDate))
            {
                State =
                    m_ipa.CalibrationDate.HasValue
                        && m_ipa.CalibrationDate.Value > DateTime.UtcNow.Subtract(new TimeSpan(90, 0, 0, 0))
                    ? AceRtfCalibratorState.NoRtfAssigned
                    : AceRtfCalibratorState.AnalyserCalibrationDue;
            }
            // Handles RTF connect and disconnect; a null or empty property name also lands here.
            if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == nameof(IRTF.Connected))
            {
                var rtf = m_ipa as IRTF;
                if (rtf.Connected)
                {
                    ConnectedRtfSerialNumber = rtf.SerialNumber;
                    ConnectedRtfModel = rtf.Model;
                    // Defaults to the receive port of the device's current port configuration.
                    var portConfiguration = m_ipa.Configuration.PortConfigurations[m_ipa.PortConfigurationId];
                    var port = portConfiguration.Rx;
                    // On Ixa instruments whose current transceiver does not list the connected RTF
                    // model, the first port configuration whose transceiver does list it supplies
                    // the port; if none does, the default is kept.
                    if (m_ipa.Configuration.InstrumentType == IpaCommon.InstrumentType.Ixa && !m_ipa.Configuration.Transceivers[portConfiguration.Transceiver].RTF.ContainsKey(ConnectedRtfModel))
                    {
                        foreach (var pc in m_ipa.Configuration.PortConfigurations.Values)
                        {
                            if (m_ipa.Configuration.Transceivers[pc.Transceiver].RTF.ContainsKey(ConnectedRtfModel))
                            {
                                port = pc.Rx;
                                break;
                            }
                        }
                    }
                    // The DUT is replaced only in the two early states, so a reconnect
                    // mid-calibration does not change it; a port is passed only for Ixa
                    // instruments.
                    if (State == AceRtfCalibratorState.NoRtfAssigned || State == AceRtfCalibratorState.AnalyserCalibrationDue)
                    {
                        SetDut(model: ConnectedRtfModel, serialNumber: ConnectedRtfSerialNumber, port: m_ipa.Configuration.InstrumentType == IpaCommon.InstrumentType.Ixa ? port : default(FrontPort?));
                    }
                    // Assigning an RTF sets the port on every step of every state and makes the
                    // workflow ready to quote; AnalyserCalibrationDue stays blocked.
                    if (State == AceRtfCalibratorState.NoRtfAssigned)
                    {
                        foreach (var step in Steps.Values)
                        {
                            foreach (var configuration in step.Values)
                            {
                                configuration.Port = port;
                            }
                        }
                        State = AceRtfCalibratorState.ReadyToQuote;
                    }
                }
                else
                {
                    ConnectedRtfSerialNumber = "";
                    ConnectedRtfModel = "";
                    // Only ReadyToQuote falls back on disconnect; later stages keep their state
                    // and UpdateKitState asks for the RTF to be reconnected.
                    if (State == AceRtfCalibratorState.ReadyToQuote)
                    {
                        // Reset DUT in case it was changed when RTF was plugged in.
                        SetDut("", "", default(FrontPort?));
                        State = AceRtfCalibratorState.NoRtfAssigned;
                    }
                }
                UpdateKitState();
            }
        }
        /// <summary>
        /// Turns State plus the connected RTF and standard into the instruction shown for the kit;
        /// for example, RtfSweeps with the DUT's RTF connected but no standard gives
        /// ConnectStandard. IpaSweepsRequired instead needs the RTF disconnected and a standard
        /// whose serial is in Load1 or Load2. Unlisted states throw.
        /// </summary>
        private void UpdateKitState()
        {
            KitState = State switch
            {
                AceRtfCalibratorState.AnalyserCalibrationDue or AceRtfCalibratorState.NoRtfAssigned or AceRtfCalibratorState.ReadyToQuote or AceRtfCalibratorState.Quoting or AceRtfCalibratorState.Quoted => AceKitState.Ready,
                AceRtfCalibratorState.RtfOpenCircuit => string.IsNullOrEmpty(ConnectedRtfSerialNumber) ? AceKitState.ConnectRtf : ConnectedRtfSerialNumber != DutSerialNumber ? AceKitState.WrongRtf : string.IsNullOrEmpty(StandardSerialNumber) ? AceKitState.Ready : AceKitState.DisconnectStandard,
                AceRtfCalibratorState.RtfSweeps => string.IsNullOrEmpty(ConnectedRtfSerialNumber) ? AceKitState.ConnectRtf : ConnectedRtfSerialNumber != DutSerialNumber ? AceKitState.WrongRtf : string.IsNullOrEmpty(StandardSerialNumber) ? AceKitState.ConnectStandard : AceKitState.Ready,
                AceRtfCalibratorState.IpaSweepsRequired => !string.IsNullOrEmpty(ConnectedRtfSerialNumber) ? AceKitState.DisconnectRtf : string.IsNullOrEmpty(StandardSerialNumber) ? AceKitState.ConnectStandard : StandardSerialNumber == Kit.Items[AceKitSlot.Load1].SerialNumber || StandardSerialNumber == Kit.Items[AceKitSlot.Load2].SerialNumber ? AceKitState.Ready : AceKitState.WrongStandard,
                AceRtfCalibratorState.IpaSweepsNotRequired or AceRtfCalibratorState.ReadyToApply or AceRtfCalibratorState.Analysing or AceRtfCalibratorState.Programming or AceRtfCalibratorState.ApplyFailed => string.IsNullOrEmpty(ConnectedRtfSerialNumber) ? AceKitState.ConnectRtf : ConnectedRtfSerialNumber != DutSerialNumber ? AceKitState.WrongRtf : AceKitState.Ready,
                _ => throw new InvalidOperationException()
            };

            // Enabled steps depend on the same inputs, so they are recomputed on every kit state
            // update.
            UpdateEnabledSteps();
        }

        /// <summary>
        /// Enables or disables the current state's steps from the connected standard and the kit
        /// assignments, raising one event if any flag changed.
        /// </summary>
        private void UpdateEnabledSteps()
        {
            if (!Steps.TryGetValue(State, out var steps))
            {
                return;
            }
            var updated = false;
            // Whether the connected standard is already assigned to some slot of the kit.
            var hasMatchingSerial = Kit.Items.Values.Any(x => x.Assigned && x.SerialNumber == StandardSerialNumber);
            foreach (var step in steps.Values)
            {
                // Steps without a slot, such as RtfOpenCircuit and Apply, are always enabled.
                if (step.Slot == AceKitSlot.None)
                {
                    if (!step.Enabled)
                    {
                        step.Enabled = true;
                        updated = true;
                    }
                    continue;
                }

                var standard = Kit.Items[step.Slot];
                // During RtfSweeps a slot is enabled when the standard's model starts with the
                // slot's prefix and the standard is either new to the kit or already assigned to
                // this slot; during IpaSweepsRequired only the slot holding this serial is
                // enabled. For example, a new standard whose model fits Source1 and Source2
                // enables both RtfSweep1 and RtfSweep2, but once it is assigned to Source1 only
                // RtfSweep1 stays enabled.
                var enabled =
                    (StandardModel.StartsWith(standard.Prefix) && State == AceRtfCalibratorState.RtfSweeps && (!hasMatchingSerial || standard.SerialNumber == StandardSerialNumber)) ||
                    (State == AceRtfCalibratorState.IpaSweepsRequired && standard.SerialNumber == StandardSerialNumber);
                if (step.Enabled != enabled)
                {
                    step.Enabled = enabled;
                    updated = true;
                }
            }

            // FireEnabledStepsChanged is raised only when at least one step's Enabled flag
            // changed.
            if (updated)
                FireEnabledStepsChanged();
        }

        /// <summary>
        /// Writes every stored result as a tab-separated line of step, band and sweep type to the
        /// console.
        /// </summary>
        private void UpdateResults()
        {
            Console.WriteLine($"[AceRtfCalibrator] UpdateResults()");
            Console.WriteLine($"Step\t\tBand\tType");
            foreach (var state in Steps.Values)
            {
                foreach (var step in state)
                {
                    foreach (var result in step.Value.Results)
                    {
                        Console.WriteLine($"{step.Key}\t\t{result.Band}\t{result.SweepType}");
                    }
                }
            }
        }

        private void SaveResults(List<Result> results, AceRtfCalStep step)
        {
        }
    }
}
