/*
 * Converts values between the application's own types in the Enums and CaaCommon namespaces and
 * the matching types in IvaProtoMan, in both directions, through overloaded extension methods.
 * Each ToIvaProtoman overload takes an application value and returns its IvaProtoMan counterpart,
 * and each FromIvaProtoman overload does the reverse; the compiler picks the overload from the
 * type of the receiver. Enum members are matched by name in a switch rather than by a numeric
 * cast, so the two sides may number their members differently. Any value without a case throws
 * ArgumentException. Every pair lists the same members in both directions, so a listed value
 * converted one way and back comes out unchanged.
 */
using System;

namespace Gardezo.CaaCore.Iva
{
    /// <summary>
    /// The class keeps no fields. Each method reads only its argument and builds or selects a
    /// result, so calls need no particular order and share no data.
    /// </summary>
    public static class IvaProtomanTypeExtensions
    {
        /// <summary>
        /// Copies the two ADC settings into a new IvaProtoMan.ADCParams through an object
        /// initializer. Only these two members are set; anything else on the target stays as its
        /// parameterless constructor left it. No null check is made on p.
        /// </summary>
        public static IvaProtoMan.ADCParams ToIvaProtoman(this CaaCommon.AdcParams p)
        {
            return new IvaProtoMan.ADCParams()
            {
                AverageFactor = p.AverageFactor,
                DelaySamples = p.DelaySamples
            };
        }

        /// <summary>
        /// Reverse of the method above. The two values go to the CaaCommon.AdcParams constructor by
        /// position, so the order here has to follow that constructor's parameter order; if both
        /// parameters share a type, a swapped pair would still compile and would silently exchange
        /// the two settings.
        /// </summary>
        public static CaaCommon.AdcParams FromIvaProtoman(this IvaProtoMan.ADCParams p)
        {
            return new CaaCommon.AdcParams(p.AverageFactor, p.DelaySamples);
        }

        /// <summary>
        /// Maps each of the seven application ADC channels to the IvaProtoMan channel of the same
        /// name. A member added to Enums.AdcChannel still compiles without a case here, because the
        /// default branch catches it, but it throws at run time until a case is added here and in
        /// the reverse method below.
        /// </summary>
        public static IvaProtoMan.ADC_Channel ToIvaProtoman(this Enums.AdcChannel channel)
        {
            // A switch on the member, rather than a cast, keeps the result right even when the two
            // enums give the same name different integers; a cast would copy the integer and could
            // land on the wrong name.
            switch (channel)
            {
                case Enums.AdcChannel.AttenPort:
                    return IvaProtoMan.ADC_Channel.AttenPort;
                case Enums.AdcChannel.BatteryVoltage:
                    return IvaProtoMan.ADC_Channel.BatteryVoltage;
                case Enums.AdcChannel.OverPower:
                    return IvaProtoMan.ADC_Channel.OverPower;
                case Enums.AdcChannel.RLPort3:
                    return IvaProtoMan.ADC_Channel.RLPort3;
                case Enums.AdcChannel.RLPort4:
                    return IvaProtoMan.ADC_Channel.RLPort4;
                case Enums.AdcChannel.RLPort5:
                    return IvaProtoMan.ADC_Channel.RLPort5;
                case Enums.AdcChannel.RLPort6:
                    return IvaProtoMan.ADC_Channel.RLPort6;
                default:
                    // Reached by any value outside the seven cases, for example an integer cast to
                    // the enum. Enum.ToString then returns the number itself, so
                    // (Enums.AdcChannel)99 produces a message ending in 99.
                    throw new ArgumentException("Unknown Gardezo.IVA.ADCChannel: " + channel.ToString());
            }
        }

        /// <summary>
        /// Inverse of the channel mapping above, with the same seven names, so any listed channel
        /// converted there and back returns the original value.
        /// </summary>
        public static Enums.AdcChannel FromIvaProtoman(this IvaProtoMan.ADC_Channel channel)
        {
            switch (channel)
            {
                case IvaProtoMan.ADC_Channel.AttenPort:
                    return Enums.AdcChannel.AttenPort;
                case IvaProtoMan.ADC_Channel.BatteryVoltage:
                    return Enums.AdcChannel.BatteryVoltage;
                case IvaProtoMan.ADC_Channel.OverPower:
                    return Enums.AdcChannel.OverPower;
                case IvaProtoMan.ADC_Channel.RLPort3:
                    return Enums.AdcChannel.RLPort3;
                case IvaProtoMan.ADC_Channel.RLPort4:
                    return Enums.AdcChannel.RLPort4;
                case IvaProtoMan.ADC_Channel.RLPort5:
                    return Enums.AdcChannel.RLPort5;
                case IvaProtoMan.ADC_Channel.RLPort6:
                    return Enums.AdcChannel.RLPort6;
                default:
                    // The message names the IvaProtoman type, which sets this failure apart from
                    // the one thrown by the forward method.
                    throw new ArgumentException("Unknown IvaProtoman.ADCChannel: " + channel.ToString());
            }
        }

        /// <summary>
        /// This mapping has six cases, with AllPorts and without the battery and over-power entries
        /// of the channel enum. Its AttnPort spelling differs from the channel enum's AttenPort; a
        /// mode and a channel are separate types that this class never converts into each other.
        /// </summary>
        public static IvaProtoMan.ADC_Mode ToIvaProtoman(this Enums.AdcMode mode)
        {
            switch (mode)
            {
                case Enums.AdcMode.AllPorts:
                    return IvaProtoMan.ADC_Mode.AllPorts;
                case Enums.AdcMode.AttnPort:
                    return IvaProtoMan.ADC_Mode.AttnPort;
                case Enums.AdcMode.Port3:
                    return IvaProtoMan.ADC_Mode.Port3;
                case Enums.AdcMode.Port4:
                    return IvaProtoMan.ADC_Mode.Port4;
                case Enums.AdcMode.Port5:
                    return IvaProtoMan.ADC_Mode.Port5;
                case Enums.AdcMode.Port6:
                    return IvaProtoMan.ADC_Mode.Port6;
                default:
                    // Any mode outside the six names lands here, including a value that exists
                    // only among the channels.
                    throw new ArgumentException("Unknown Gardezo.IVA.ADCMode: " + mode.ToString());
            }
        }

        /// <summary>
        /// Reverse of the mode mapping; both switches list the same six names and must be edited
        /// together.
        /// </summary>
        public static Enums.AdcMode FromIvaProtoman(this IvaProtoMan.ADC_Mode mode)
        {
            switch (mode)
            {
                case IvaProtoMan.ADC_Mode.AllPorts:
                    return Enums.AdcMode.AllPorts;
                case IvaProtoMan.ADC_Mode.AttnPort:
                    return Enums.AdcMode.AttnPort;
                case IvaProtoMan.ADC_Mode.Port3:
                    return Enums.AdcMode.Port3;
                case IvaProtoMan.ADC_Mode.Port4:
                    return Enums.AdcMode.Port4;
                case IvaProtoMan.ADC_Mode.Port5:
                    return Enums.AdcMode.Port5;
                case IvaProtoMan.ADC_Mode.Port6:
                    return Enums.AdcMode.Port6;
                default:
                    throw new ArgumentException("Unknown IvaProtoman.ADCMode: " + mode.ToString());
            }
        }

        /// <summary>
        /// Returns the CaaCommon sweep state, not an Enums type. The four states Idle, Sweeping,
        /// DataReady and Error map one to one, and any other value throws rather than being treated
        /// as Error.
        /// </summary>
        public static CaaCommon.SweepState FromIvaProtoman(this IvaProtoMan.SweepState state)
        {
            switch (state)
            {
                case IvaProtoMan.SweepState.Idle:
                    return CaaCommon.SweepState.Idle;
                case IvaProtoMan.SweepState.Sweeping:
                    return CaaCommon.SweepState.Sweeping;
                case IvaProtoMan.SweepState.DataReady:
                    return CaaCommon.SweepState.DataReady;
                case IvaProtoMan.SweepState.Error:
                    return CaaCommon.SweepState.Error;
                default:
                    throw new ArgumentException("Unknown IvaProtoman.SweepState: " + state.ToString());
            }
        }

        /// <summary>
        /// Forward direction for the same four sweep states, keeping the pair symmetric.
        /// </summary>
        public static IvaProtoMan.SweepState ToIvaProtoman(this CaaCommon.SweepState state)
        {
            switch (state)
            {
                case CaaCommon.SweepState.Idle:
                    return IvaProtoMan.SweepState.Idle;
                case CaaCommon.SweepState.Sweeping:
                    return IvaProtoMan.SweepState.Sweeping;
                case CaaCommon.SweepState.DataReady:
                    return IvaProtoMan.SweepState.DataReady;
                case CaaCommon.SweepState.Error:
                    return IvaProtoMan.SweepState.Error;
                default:
                    throw new ArgumentException("Unknown IvaProtoman.SweepState: " + state.ToString());
            }
        }

        /// <summary>
        /// Two-way table with just two entries, Stimulus and LocalOsc. A third member added to
        /// Enums.SynthType would reach the default here and throw.
        /// </summary>
        public static IvaProtoMan.Synth ToIvaProtoman(this Enums.SynthType synth)
        {
            switch (synth)
            {
                case Enums.SynthType.Stimulus:
                    return IvaProtoMan.Synth.Stimulus;
                case Enums.SynthType.LocalOsc:
                    return IvaProtoMan.Synth.LocalOsc;
                default:
                    throw new ArgumentException("Unknown Gardezo.IVA.SynthType: " + synth.ToString());
            }
        }

        /// <summary>
        /// Reverse of the synth mapping; the same two names on each side.
        /// </summary>
        public static Enums.SynthType FromIvaProtoman(this IvaProtoMan.Synth synth)
        {
            switch (synth)
            {
                case IvaProtoMan.Synth.Stimulus:
                    return Enums.SynthType.Stimulus;
                case IvaProtoMan.Synth.LocalOsc:
                    return Enums.SynthType.LocalOsc;
                default:
                    throw new ArgumentException("Unknown IvaProtoman.Synth: " + synth.ToString());
            }
        }

        /// <summary>
        /// The three synth modes map by name. Off, RfDisabled and RfEnabled stay distinct in both
        /// directions, so RfDisabled is never folded into Off.
        /// </summary>
        public static IvaProtoMan.SynthMode ToIvaProtoman(this Enums.SynthMode mode)
        {
            switch (mode)
            {
                case Enums.SynthMode.Off:
                    return IvaProtoMan.SynthMode.Off;
                case Enums.SynthMode.RfDisabled:
                    return IvaProtoMan.SynthMode.RfDisabled;
                case Enums.SynthMode.RfEnabled:
                    return IvaProtoMan.SynthMode.RfEnabled;
                default:
                    // Only a value outside the three names reaches this branch; Off is an ordinary
                    // case above, not the fallback.
                    throw new ArgumentException("Unknown Gardezo.IVA.SynthMode: " + mode.ToString());
            }
        }

        public static Enums.SynthMode FromIvaProtoman(this IvaProtoMan.SynthMode mode)
        {
            switch (mode)
            {
                case IvaProtoMan.SynthMode.Off:
                    return Enums.SynthMode.Off;
                case IvaProtoMan.SynthMode.RfDisabled:
                    return Enums.SynthMode.RfDisabled;
                case IvaProtoMan.SynthMode.RfEnabled:
                    return Enums.SynthMode.RfEnabled;
                default:
                    throw new ArgumentException("Unknown IvaProtoman.SynthMode: " + mode.ToString());
            }
        }

        /// <summary>
        /// Only the four named levels exist in this mapping. Because matching is by name, the
        /// underlying integers of the two enums need not agree: Neg4 may hold a different number on
        /// each side and still convert correctly.
        /// </summary>
        public static IvaProtoMan.SynthPower ToIvaProtoman(this Enums.SynthPower power)
        {
            switch (power)
            {
                case Enums.SynthPower.Neg4:
                    return IvaProtoMan.SynthPower.Neg4;
                case Enums.SynthPower.Neg1:
                    return IvaProtoMan.SynthPower.Neg1;
                case Enums.SynthPower.Pos2:
                    return IvaProtoMan.SynthPower.Pos2;
                case Enums.SynthPower.Pos5:
                    return IvaProtoMan.SynthPower.Pos5;
                default:
                    // No rounding to the nearest level is done; a value that is not one of the
                    // four names throws.
                    throw new ArgumentException("Unknown Gardezo.IVA.SynthPower: " + power.ToString());
            }
        }

        /// <summary>
        /// Reverse of the power mapping with the same four names.
        /// </summary>
        public static Enums.SynthPower FromIvaProtoman(this IvaProtoMan.SynthPower power)
        {
            switch (power)
            {
                case IvaProtoMan.SynthPower.Neg4:
                    return Enums.SynthPower.Neg4;
                case IvaProtoMan.SynthPower.Neg1:
                    return Enums.SynthPower.Neg1;
                case IvaProtoMan.SynthPower.Pos2:
                    return Enums.SynthPower.Pos2;
                case IvaProtoMan.SynthPower.Pos5:
                    return Enums.SynthPower.Pos5;
                default:
                    throw new ArgumentException("Unknown IvaProtoman.SynthPower: " + power.ToString());
            }
        }

        /// <summary>
        /// Standard and MaxPhase are the only two cases; any other value throws instead of falling
        /// back to Standard.
        /// </summary>
        public static IvaProtoMan.SynthAlgorithm ToIvaProtoman(this Enums.SynthAlgorithm algorithm)
        {
            switch (algorithm)
            {
                case Enums.SynthAlgorithm.Standard:
                    return IvaProtoMan.SynthAlgorithm.Standard;
                case Enums.SynthAlgorithm.MaxPhase:
                    return IvaProtoMan.SynthAlgorithm.MaxPhase;
                default:
                    throw new ArgumentException("Unknown Gardezo.IVA.SynthAlgorithm: " + algorithm.ToString());
            }
        }

        /// <summary>
        /// Reverse of the algorithm mapping; the two names match one to one.
        /// </summary>
        public static Enums.SynthAlgorithm FromIvaProtoman(this IvaProtoMan.SynthAlgorithm algorithm)
        {
            switch (algorithm)
            {
                case IvaProtoMan.SynthAlgorithm.Standard:
                    return Enums.SynthAlgorithm.Standard;
                case IvaProtoMan.SynthAlgorithm.MaxPhase:
                    return Enums.SynthAlgorithm.MaxPhase;
                default:
                    throw new ArgumentException("Unknown IvaProtoman.SynthAlgorithm: " + algorithm.ToString());
            }
        }

        /// <summary>
        /// The largest table in the class, with ten members including the calibration and alignment
        /// states. Each maps to the same name, and the target is the CaaCommon type, as with the
        /// sweep state pair.
        /// </summary>
        public static CaaCommon.InstrumentState FromIvaProtoman(this IvaProtoMan.InstrumentState state)
        {
            switch (state)
            {
                case IvaProtoMan.InstrumentState.Idle:
                    return CaaCommon.InstrumentState.Idle;
                case IvaProtoMan.InstrumentState.ReturnLoss:
                    return CaaCommon.InstrumentState.ReturnLoss;
                case IvaProtoMan.InstrumentState.ReceiveHigh:
                    return CaaCommon.InstrumentState.ReceiveHigh;
                case IvaProtoMan.InstrumentState.ReceiveLow:
                    return CaaCommon.InstrumentState.ReceiveLow;
                case IvaProtoMan.InstrumentState.Transmit:
                    return CaaCommon.InstrumentState.Transmit;
                case IvaProtoMan.InstrumentState.ReturnLossCal:
                    return CaaCommon.InstrumentState.ReturnLossCal;
                case IvaProtoMan.InstrumentState.OverPowerCal:
                    return CaaCommon.InstrumentState.OverPowerCal;
                case IvaProtoMan.InstrumentState.IFFilterAlignment:
                    return CaaCommon.InstrumentState.IFFilterAlignment;
                case IvaProtoMan.InstrumentState.Load:
                    return CaaCommon.InstrumentState.Load;
                case IvaProtoMan.InstrumentState.FactoryCalPort:
                    return CaaCommon.InstrumentState.FactoryCalPort;
                // A value the IvaProtoMan side defines without a case here ends up in this branch,
                // so a new instrument state has to be added to both switches before such a value
                // is passed in.
                default:
                    throw new ArgumentException("Unknown IvaProtoman.InstrumentState: " + state.ToString());
            }
        }

        /// <summary>
        /// Forward direction for the same ten instrument states, Idle through FactoryCalPort.
        /// </summary>
        public static IvaProtoMan.InstrumentState ToIvaProtoman(this CaaCommon.InstrumentState state)
        {
            switch (state)
            {
                case CaaCommon.InstrumentState.Idle:
                    return IvaProtoMan.InstrumentState.Idle;
                case CaaCommon.InstrumentState.ReturnLoss:
                    return IvaProtoMan.InstrumentState.ReturnLoss;
                case CaaCommon.InstrumentState.ReceiveHigh:
                    return IvaProtoMan.InstrumentState.ReceiveHigh;
                case CaaCommon.InstrumentState.ReceiveLow:
                    return IvaProtoMan.InstrumentState.ReceiveLow;
                case CaaCommon.InstrumentState.Transmit:
                    return IvaProtoMan.InstrumentState.Transmit;
                case CaaCommon.InstrumentState.ReturnLossCal:
                    return IvaProtoMan.InstrumentState.ReturnLossCal;
                case CaaCommon.InstrumentState.OverPowerCal:
                    return IvaProtoMan.InstrumentState.OverPowerCal;
                case CaaCommon.InstrumentState.IFFilterAlignment:
                    return IvaProtoMan.InstrumentState.IFFilterAlignment;
                case CaaCommon.InstrumentState.Load:
                    return IvaProtoMan.InstrumentState.Load;
                case CaaCommon.InstrumentState.FactoryCalPort:
                    return IvaProtoMan.InstrumentState.FactoryCalPort;
                default:
                    throw new ArgumentException("Unknown Gardezo.IVA.InstrumentState: " + state.ToString());
            }
        }

        /// <summary>
        /// Nine measurement modes, Idle through SimpleSweep, map by name to Enums.MeasurementMode.
        /// Stimulus and Load are also member names in the synth and instrument state enums; only
        /// the receiver's type decides which overload runs, so the member names never clash.
        /// </summary>
        public static Enums.MeasurementMode FromIvaProtoman(this IvaProtoMan.MeasurementMode mode)
        {
            switch (mode)
            {
                case IvaProtoMan.MeasurementMode.Idle:
                    return Enums.MeasurementMode.Idle;
                case IvaProtoMan.MeasurementMode.FrequencySweep:
                    return Enums.MeasurementMode.FrequencySweep;
                case IvaProtoMan.MeasurementMode.TimeSweep:
                    return Enums.MeasurementMode.TimeSweep;
                case IvaProtoMan.MeasurementMode.Transometer:
                    return Enums.MeasurementMode.Transometer;
                case IvaProtoMan.MeasurementMode.Stimulus:
                    return Enums.MeasurementMode.Stimulus;
                case IvaProtoMan.MeasurementMode.Calibration:
                    return Enums.MeasurementMode.Calibration;
                case IvaProtoMan.MeasurementMode.Sync:
                    return Enums.MeasurementMode.Sync;
                case IvaProtoMan.MeasurementMode.Load:
                    return Enums.MeasurementMode.Load;
                case IvaProtoMan.MeasurementMode.SimpleSweep:
                    return Enums.MeasurementMode.SimpleSweep;
                default:
                    // Any measurement mode beyond the nine listed throws; none is mapped to Idle.
                    throw new ArgumentException("Unknown IvaProtoman.MeasurementMode: " + mode.ToString());
            }
        }

        /// <summary>
        /// Forward direction for the same nine modes; both switches must be edited together to keep
        /// round trips exact.
        /// </summary>
        public static IvaProtoMan.MeasurementMode ToIvaProtoman(this Enums.MeasurementMode mode)
        {
            switch (mode)
            {
                case Enums.MeasurementMode.Idle:
                    return IvaProtoMan.MeasurementMode.Idle;
                case Enums.MeasurementMode.FrequencySweep:
                    return IvaProtoMan.MeasurementMode.FrequencySweep;
                case Enums.MeasurementMode.TimeSweep:
                    return IvaProtoMan.MeasurementMode.TimeSweep;
                case Enums.MeasurementMode.Transometer:
                    return IvaProtoMan.MeasurementMode.Transometer;
                case Enums.MeasurementMode.Stimulus:
                    return IvaProtoMan.MeasurementMode.Stimulus;
                case Enums.MeasurementMode.Calibration:
                    return IvaProtoMan.MeasurementMode.Calibration;
                case Enums.MeasurementMode.Sync:
                    return IvaProtoMan.MeasurementMode.Sync;
                case Enums.MeasurementMode.Load:
                    return IvaProtoMan.MeasurementMode.Load;
                case Enums.MeasurementMode.SimpleSweep:
                    return IvaProtoMan.MeasurementMode.SimpleSweep;
                default:
                    throw new ArgumentException("Unknown Gardezo.IVA.MeasurementMode: " + mode.ToString());
            }
        }

        /// <summary>
        /// Two roles, Transmitter and Receiver, with no neutral member, so every accepted input
        /// yields one of the two and everything else throws.
        /// </summary>
        public static IvaProtoMan.SyncRole ToIvaProtoman(this Enums.SyncRole role)
        {
            switch (role)
            {
                case Enums.SyncRole.Transmitter:
                    return IvaProtoMan.SyncRole.Transmitter;
                case Enums.SyncRole.Receiver:
                    return IvaProtoMan.SyncRole.Receiver;
                default:
                    throw new ArgumentException("Unknown Gardezo.IVA.SyncRole: " + role.ToString());
            }
        }

        /// <summary>
        /// Reverse of the role mapping with the same two names.
        /// </summary>
        public static Enums.SyncRole FromIvaProtoman(this IvaProtoMan.SyncRole role)
        {
            switch (role)
            {
                case IvaProtoMan.SyncRole.Transmitter:
                    return Enums.SyncRole.Transmitter;
                case IvaProtoMan.SyncRole.Receiver:
                    return Enums.SyncRole.Receiver;
                default:
                    throw new ArgumentException("Unknown IvaProtoman.SyncRole: " + role.ToString());
            }
        }

        /// <summary>
        /// Three sync states, Idle, Syncing and Synced, converted one to one by name.
        /// </summary>
        public static IvaProtoMan.TransometerSyncState ToIvaProtoman(this Enums.TransometerSyncState state)
        {
            switch (state)
            {
                case Enums.TransometerSyncState.Idle:
                    return IvaProtoMan.TransometerSyncState.Idle;
                case Enums.TransometerSyncState.Syncing:
                    return IvaProtoMan.TransometerSyncState.Syncing;
                case Enums.TransometerSyncState.Synced:
                    return IvaProtoMan.TransometerSyncState.Synced;
                default:
                    throw new ArgumentException("Unknown Gardezo.IVA.TransometerSyncState: " + state.ToString());
            }
        }

        /// <summary>
        /// Reverse of the sync state mapping; the same three names on each side.
        /// </summary>
        public static Enums.TransometerSyncState FromIvaProtoman(this IvaProtoMan.TransometerSyncState state)
        {
            switch (state)
            {
                case IvaProtoMan.TransometerSyncState.Idle:
                    return Enums.TransometerSyncState.Idle;
                case IvaProtoMan.TransometerSyncState.Syncing:
                    return Enums.TransometerSyncState.Syncing;
                case IvaProtoMan.TransometerSyncState.Synced:
                    return Enums.TransometerSyncState.Synced;
                default:
                    throw new ArgumentException("Unknown IvaProtoman.TransometerSyncState: " + state.ToString());
            }
        }

        /// <summary>
        /// Four communication modes, including the two iWRAP members, whose names are spelled the
        /// same on both sides; each maps to the member of the same name.
        /// </summary>
        public static IvaProtoMan.CommunicationMode ToIvaProtoman(this Enums.CommunicationMode mode)
        {
            switch (mode)
            {
                case Enums.CommunicationMode.Standard:
                    return IvaProtoMan.CommunicationMode.Standard;
                case Enums.CommunicationMode.Passthrough:
                    return IvaProtoMan.CommunicationMode.Passthrough;
                case Enums.CommunicationMode.iWRAPUpdate:
                    return IvaProtoMan.CommunicationMode.iWRAPUpdate;
                case Enums.CommunicationMode.iWRAPEcho:
                    return IvaProtoMan.CommunicationMode.iWRAPEcho;
                default:
                    throw new ArgumentException("Unknown Gardezo.IVA.CommunicationMode: " + mode.ToString());
            }
        }

        /// <summary>
        /// Reverse of the communication mode mapping with the same four names.
        /// </summary>
        public static Enums.CommunicationMode FromIvaProtoman(this IvaProtoMan.CommunicationMode mode)
        {
            switch (mode)
            {
                case IvaProtoMan.CommunicationMode.Standard:
                    return Enums.CommunicationMode.Standard;
                case IvaProtoMan.CommunicationMode.Passthrough:
                    return Enums.CommunicationMode.Passthrough;
                case IvaProtoMan.CommunicationMode.iWRAPUpdate:
                    return Enums.CommunicationMode.iWRAPUpdate;
                case IvaProtoMan.CommunicationMode.iWRAPEcho:
                    return Enums.CommunicationMode.iWRAPEcho;
                default:
                    throw new ArgumentException("Unknown IvaProtoman.CommunicationMode: " + mode.ToString());
            }
        }

        /// <summary>
        /// Unknown is an ordinary member here. It converts to the other side's Unknown instead of
        /// reaching the default branch, so only values outside the four names throw.
        /// </summary>
        public static IvaProtoMan.ChargingMode ToIvaProtoman(this Enums.ChargingMode mode)
        {
            switch (mode)
            {
                case Enums.ChargingMode.Low:
                    return IvaProtoMan.ChargingMode.Low;
                case Enums.ChargingMode.Standard:
                    return IvaProtoMan.ChargingMode.Standard;
                case Enums.ChargingMode.High:
                    return IvaProtoMan.ChargingMode.High;
                case Enums.ChargingMode.Unknown:
                    return IvaProtoMan.ChargingMode.Unknown;
                default:
                    // Only an undefined value, such as an integer cast to the enum, gets here;
                    // Unknown is already handled above.
                    throw new ArgumentException("Unknown Gardezo.IVA.ChargingMode: " + mode.ToString());
            }
        }

        /// <summary>
        /// Reverse of the charging mode mapping, where Unknown again passes through as a normal
        /// value.
        /// </summary>
        public static Enums.ChargingMode FromIvaProtoman(this IvaProtoMan.ChargingMode mode)
        {
            switch (mode)
            {
                case IvaProtoMan.ChargingMode.Low:
                    return Enums.ChargingMode.Low;
                case IvaProtoMan.ChargingMode.Standard:
                    return Enums.ChargingMode.Standard;
                case IvaProtoMan.ChargingMode.High:
                    return Enums.ChargingMode.High;
                case IvaProtoMan.ChargingMode.Unknown:
                    return Enums.ChargingMode.Unknown;
                default:
                    throw new ArgumentException("Unknown IvaProtoman.ChargingMode: " + mode.ToString());
            }
        }

        /// <summary>
        /// Matching is by exact value, so only one of the six listed members converts at a time. A
        /// value equal to none of them, such as two members combined with a bitwise OR whose result
        /// matches no listed member, reaches the default and throws.
        /// </summary>
        public static IvaProtoMan.ResetFlags ToIvaProtoman(this Enums.ResetFlags flags)
        {
            switch (flags)
            {
                case Enums.ResetFlags.BrownOutReset:
                    return IvaProtoMan.ResetFlags.BrownOutReset;
                case Enums.ResetFlags.WDTTimedOut:
                    return IvaProtoMan.ResetFlags.WDTTimedOut;
                case Enums.ResetFlags.SWReset:
                    return IvaProtoMan.ResetFlags.SWReset;
                case Enums.ResetFlags.ExternalReset:
                    return IvaProtoMan.ResetFlags.ExternalReset;
                case Enums.ResetFlags.IllegalOpReset:
                    return IvaProtoMan.ResetFlags.IllegalOpReset;
                case Enums.ResetFlags.TrapReset:
                    return IvaProtoMan.ResetFlags.TrapReset;
                default:
                    throw new ArgumentException("Unknown Gardezo.IVA.ResetFlags: " + flags.ToString());
            }
        }

        /// <summary>
        /// Reverse of the reset mapping, with the same six members and the same exact-value rule.
        /// </summary>
        public static Enums.ResetFlags FromIvaProtoman(this IvaProtoMan.ResetFlags flags)
        {
            switch (flags)
            {
                case IvaProtoMan.ResetFlags.BrownOutReset:
                    return Enums.ResetFlags.BrownOutReset;
                case IvaProtoMan.ResetFlags.WDTTimedOut:
                    return Enums.ResetFlags.WDTTimedOut;
                case IvaProtoMan.ResetFlags.SWReset:
                    return Enums.ResetFlags.SWReset;
                case IvaProtoMan.ResetFlags.ExternalReset:
                    return Enums.ResetFlags.ExternalReset;
                case IvaProtoMan.ResetFlags.IllegalOpReset:
                    return Enums.ResetFlags.IllegalOpReset;
                case IvaProtoMan.ResetFlags.TrapReset:
                    return Enums.ResetFlags.TrapReset;
                default:
                    throw new ArgumentException("Unknown IvaProtoman.ResetFlags: " + flags.ToString());
            }
        }

        /// <summary>
        /// Same exact-value rule as the reset flags: each of the five alarm members converts on its
        /// own, and any value that is not exactly one of them throws.
        /// </summary>
        public static IvaProtoMan.AlarmFlags ToIvaProtoman(this Enums.AlarmFlags flags)
        {
            switch (flags)
            {
                case Enums.AlarmFlags.ChargeFault:
                    return IvaProtoMan.AlarmFlags.ChargeFault;
                case Enums.AlarmFlags.ShutDownButtonPress:
                    return IvaProtoMan.AlarmFlags.ShutDownButtonPress;
                case Enums.AlarmFlags.ShutDownLowBattery:
                    return IvaProtoMan.AlarmFlags.ShutDownLowBattery;
                case Enums.AlarmFlags.ShutDownNoInteraction:
                    return IvaProtoMan.AlarmFlags.ShutDownNoInteraction;
                case Enums.AlarmFlags.OverTemperature:
                    return IvaProtoMan.AlarmFlags.OverTemperature;
                default:
                    throw new ArgumentException("Unknown Gardezo.IVA.AlarmFlags: " + flags.ToString());
            }
        }

        /// <summary>
        /// Reverse of the alarm mapping with the same five members.
        /// </summary>
        public static Enums.AlarmFlags FromIvaProtoman(this IvaProtoMan.AlarmFlags flags)
        {
            switch (flags)
            {
                case IvaProtoMan.AlarmFlags.ChargeFault:
                    return Enums.AlarmFlags.ChargeFault;
                case IvaProtoMan.AlarmFlags.ShutDownButtonPress:
                    return Enums.AlarmFlags.ShutDownButtonPress;
                case IvaProtoMan.AlarmFlags.ShutDownLowBattery:
                    return Enums.AlarmFlags.ShutDownLowBattery;
                case IvaProtoMan.AlarmFlags.ShutDownNoInteraction:
                    return Enums.AlarmFlags.ShutDownNoInteraction;
                case IvaProtoMan.AlarmFlags.OverTemperature:
                    return Enums.AlarmFlags.OverTemperature;
                default:
                    // Covers every undefined value on the IvaProtoMan side; no alarm value is
                    // dropped or replaced by a default member.
                    throw new ArgumentException("Unknown IvaProtoman.AlarmFlags: " + flags.ToString());
            }
        }
    }
}
