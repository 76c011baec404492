/*
 * Converts values in both directions between the program's own types and the matching IwaProtoMan
 * types, using pairs of extension methods all named ToIwaProtoman and FromIwaProtoman, so the
 * compiler picks the overload from the receiver's type. Each enum conversion is a switch
 * expression that matches member by member, so the result depends on the member names lining up,
 * not on the two enums sharing numeric values. Any value without an arm reaches the discard arm
 * and throws ArgumentException with that value in the message, including an integer cast to the
 * enum that names no member. The class has no fields, so the methods can be called in any order.
 */
using Gardezo.CaaCommon;
using Gardezo.CaaCore.Enums;
using System;

namespace Gardezo.CaaCore.Iwa;

/// <summary>
/// Every To arm in each pair has a matching From arm, so a round trip returns its input; for
/// example SynthPower.Pos2.ToIwaProtoman().FromIwaProtoman() yields Pos2.
/// </summary>
public static class IwaProtomanTypeExtensions {
  /// <summary>
  /// Builds a new ADCParams with an object initializer that sets only AverageFactor and
  /// DelaySamples, so any other member of ADCParams keeps its declared default.
  /// </summary>
  public static IwaProtoMan.ADCParams ToIwaProtoman(this CaaCommon.AdcParams p) => new IwaProtoMan.ADCParams() { AverageFactor = p.AverageFactor, DelaySamples = p.DelaySamples };
  /// <summary>
  /// Goes back through the AdcParams constructor, passing AverageFactor first and DelaySamples
  /// second; this positional order must match the constructor's parameters, or the two values land
  /// in the wrong places.
  /// </summary>
  public static CaaCommon.AdcParams FromIwaProtoman(this IwaProtoMan.ADCParams p) => new CaaCommon.AdcParams(p.AverageFactor, p.DelaySamples);

  /// <summary>
  /// Maps the four ADC channels one to one by name; for example AdcChannel.Phase becomes
  /// ADC_Channel.Phase, and any other value throws.
  /// </summary>
  public static IwaProtoMan.ADC_Channel ToIwaProtoman(this AdcChannel channel) => channel switch {
    AdcChannel.BatteryVoltage => IwaProtoMan.ADC_Channel.BatteryVoltage,
    AdcChannel.ReversePower => IwaProtoMan.ADC_Channel.ReversePower,
    AdcChannel.ForwardPower => IwaProtoMan.ADC_Channel.ForwardPower,
    AdcChannel.Phase => IwaProtoMan.ADC_Channel.Phase,
    _ => throw new ArgumentException("Unknown Gardezo.Iwa.AdcChannel: " + channel),
  };

  /// <summary>
  /// Reverse of the channel mapping; the exception text names the IwaProtoman type, so the message
  /// shows which direction of conversion failed.
  /// </summary>
  public static AdcChannel FromIwaProtoman(this IwaProtoMan.ADC_Channel channel) => channel switch {
    IwaProtoMan.ADC_Channel.BatteryVoltage => AdcChannel.BatteryVoltage,
    IwaProtoMan.ADC_Channel.ReversePower => AdcChannel.ReversePower,
    IwaProtoMan.ADC_Channel.ForwardPower => AdcChannel.ForwardPower,
    IwaProtoMan.ADC_Channel.Phase => AdcChannel.Phase,
    _ => throw new ArgumentException("Unknown IwaProtoman.AdcChannel: " + channel),
  };

  /// <summary>
  /// AllPorts is the only mapped mode, so adding a mode to either enum needs a new arm both here
  /// and in the reverse method, or the new value throws.
  /// </summary>
  public static Gardezo.CaaCore.IwaProtoMan.ADC_Mode ToIwaProtoman(this AdcMode mode) => mode switch {
    AdcMode.AllPorts => IwaProtoMan.ADC_Mode.AllPorts,
    _ => throw new ArgumentException("Unknown Gardezo.Iwa.AdcMode: " + mode),
  };

  /// <summary>
  /// Reverse of the single-arm mode mapping; any protocol mode other than AllPorts throws.
  /// </summary>
  public static AdcMode FromIwaProtoman(this IwaProtoMan.ADC_Mode mode) => mode switch {
    IwaProtoMan.ADC_Mode.AllPorts => AdcMode.AllPorts,
    _ => throw new ArgumentException("Unknown IwaProtoman.AdcMode: " + mode),
  };

  /// <summary>
  /// Turns a protocol sweep state into one of the four local states, Idle, Sweeping, DataReady or
  /// Error.
  /// </summary>
  public static SweepState FromIwaProtoman(this IwaProtoMan.SweepState state) => state switch {
    IwaProtoMan.SweepState.Idle => SweepState.Idle,
    IwaProtoMan.SweepState.Sweeping => SweepState.Sweeping,
    IwaProtoMan.SweepState.DataReady => SweepState.DataReady,
    IwaProtoMan.SweepState.Error => SweepState.Error,
    _ => throw new ArgumentException("Unknown IwaProtoman.SweepState: " + state),
  };

  /// <summary>
  /// Inverse of the sweep-state mapping above, with the same four members matched by name.
  /// </summary>
  public static IwaProtoMan.SweepState ToIwaProtoman(this SweepState state) => state switch {
    SweepState.Idle => IwaProtoMan.SweepState.Idle,
    SweepState.Sweeping => IwaProtoMan.SweepState.Sweeping,
    SweepState.DataReady => IwaProtoMan.SweepState.DataReady,
    SweepState.Error => IwaProtoMan.SweepState.Error,
    _ => throw new ArgumentException("Unknown Iwa.SweepState: " + state),
  };

  /// <summary>
  /// Only LocalOsc1 and LocalOsc2 are mapped; this enum is separate from SynthType, whose members
  /// of the same names go through the Synth overloads.
  /// </summary>
  public static IwaProtoMan.LocalOscillator ToIwaProtoman(this LocalOscillator localOsc) => localOsc switch {
    LocalOscillator.LocalOsc1 => IwaProtoMan.LocalOscillator.LocalOsc1,
    LocalOscillator.LocalOsc2 => IwaProtoMan.LocalOscillator.LocalOsc2,
    _ => throw new ArgumentException("Unknown Gardezo.Iwa.LocalOscillator: " + localOsc),
  };
  /// <summary>
  /// Reverse of the two-member oscillator mapping; a protocol value outside the two throws.
  /// </summary>
  public static LocalOscillator FromIwaProtoman(this IwaProtoMan.LocalOscillator localOsc) => localOsc switch {
    IwaProtoMan.LocalOscillator.LocalOsc1 => LocalOscillator.LocalOsc1,
    IwaProtoMan.LocalOscillator.LocalOsc2 => LocalOscillator.LocalOsc2,
    _ => throw new ArgumentException("Unknown IwaProtoman.LocalOscillator: " + localOsc),
  };

  /// <summary>
  /// SynthType covers Stimulus as well as the two local oscillators, so three arms are needed here,
  /// against two in the LocalOscillator pair.
  /// </summary>
  public static IwaProtoMan.Synth ToIwaProtoman(this SynthType synth) => synth switch {
    SynthType.Stimulus => IwaProtoMan.Synth.Stimulus,
    SynthType.LocalOsc1 => IwaProtoMan.Synth.LocalOsc1,
    SynthType.LocalOsc2 => IwaProtoMan.Synth.LocalOsc2,
    _ => throw new ArgumentException("Unknown Gardezo.Iwa.SynthType: " + synth),
  };
  /// <summary>
  /// Reverse of the three-member synth mapping; for example IwaProtoMan.Synth.Stimulus becomes
  /// SynthType.Stimulus.
  /// </summary>
  public static SynthType FromIwaProtoman(this IwaProtoMan.Synth synth) => synth switch {
    IwaProtoMan.Synth.Stimulus => SynthType.Stimulus,
    IwaProtoMan.Synth.LocalOsc1 => SynthType.LocalOsc1,
    IwaProtoMan.Synth.LocalOsc2 => SynthType.LocalOsc2,
    _ => throw new ArgumentException("Unknown IwaProtoman.Synth: " + synth),
  };

  /// <summary>
  /// Maps the three synth modes Off, RfDisabled and RfEnabled by name.
  /// </summary>
  public static IwaProtoMan.SynthMode ToIwaProtoman(this SynthMode synthMode) => synthMode switch {
    SynthMode.Off => IwaProtoMan.SynthMode.Off,
    SynthMode.RfDisabled => IwaProtoMan.SynthMode.RfDisabled,
    SynthMode.RfEnabled => IwaProtoMan.SynthMode.RfEnabled,
    _ => throw new ArgumentException("Unknown Gardezo.Iwa.SynthMode: " + synthMode),
  };
  /// <summary>
  /// Reverse of the synth-mode mapping, with the same three members.
  /// </summary>
  public static SynthMode FromIwaProtoman(this IwaProtoMan.SynthMode synthMode) => synthMode switch {
    IwaProtoMan.SynthMode.Off => SynthMode.Off,
    IwaProtoMan.SynthMode.RfDisabled => SynthMode.RfDisabled,
    IwaProtoMan.SynthMode.RfEnabled => SynthMode.RfEnabled,
    _ => throw new ArgumentException("Unknown IwaProtoman.SynthMode: " + synthMode),
  };

  /// <summary>
  /// The member names differ only in letter case, for example Adf4356 becomes ADF4356, so each arm
  /// is written out explicitly rather than looked up by name.
  /// </summary>
  public static IwaProtoMan.SynthDriver ToIwaProtoman(this SynthDriver driver) => driver switch {
    SynthDriver.Adf4350 => IwaProtoMan.SynthDriver.ADF4350,
    SynthDriver.Adf4351 => IwaProtoMan.SynthDriver.ADF4351,
    SynthDriver.Adf4356 => IwaProtoMan.SynthDriver.ADF4356,
    SynthDriver.Adf5356 => IwaProtoMan.SynthDriver.ADF5356,
    _ => throw new ArgumentException("Unknown Gardezo.Iwa.SynthMode: " + driver),
  };
  /// <summary>
  /// Reverse of the driver mapping; for example IwaProtoMan.SynthDriver.ADF5356 becomes
  /// SynthDriver.Adf5356.
  /// </summary>
  public static SynthDriver FromIwaProtoman(this IwaProtoMan.SynthDriver driver) => driver switch {
    IwaProtoMan.SynthDriver.ADF4350 => SynthDriver.Adf4350,
    IwaProtoMan.SynthDriver.ADF4351 => SynthDriver.Adf4351,
    IwaProtoMan.SynthDriver.ADF4356 => SynthDriver.Adf4356,
    IwaProtoMan.SynthDriver.ADF5356 => SynthDriver.Adf5356,
    _ => throw new ArgumentException("Unknown IwaProtoman.SynthMode: " + driver),
  };

  /// <summary>
  /// Maps the two synth outputs RfOutA and RfOutB; no other output value is accepted.
  /// </summary>
  public static IwaProtoMan.SynthOutputChannel ToIwaProtoman(this SynthOutputChannel outputChannel) => outputChannel switch {
    SynthOutputChannel.RfOutA => IwaProtoMan.SynthOutputChannel.RfOutA,
    SynthOutputChannel.RfOutB => IwaProtoMan.SynthOutputChannel.RfOutB,
    _ => throw new ArgumentException("Unknown Gardezo.Iwa.SynthOutputChannel: " + outputChannel),
  };
  /// <summary>
  /// Reverse of the two-output mapping.
  /// </summary>
  public static SynthOutputChannel FromIwaProtoman(this IwaProtoMan.SynthOutputChannel outputChannel) => outputChannel switch {
    IwaProtoMan.SynthOutputChannel.RfOutA => SynthOutputChannel.RfOutA,
    IwaProtoMan.SynthOutputChannel.RfOutB => SynthOutputChannel.RfOutB,
    _ => throw new ArgumentException("Unknown IwaProtoman.SynthOutputChannel: " + outputChannel),
  };

  /// <summary>
  /// Maps the four named power levels one to one; the names are carried over unchanged and no
  /// numeric level is computed.
  /// </summary>
  public static IwaProtoMan.SynthPower ToIwaProtoman(this SynthPower power) => power switch {
    SynthPower.Neg4 => IwaProtoMan.SynthPower.Neg4,
    SynthPower.Neg1 => IwaProtoMan.SynthPower.Neg1,
    SynthPower.Pos2 => IwaProtoMan.SynthPower.Pos2,
    SynthPower.Pos5 => IwaProtoMan.SynthPower.Pos5,
    _ => throw new ArgumentException("Unknown Gardezo.Iwa.SynthPower: " + power),
  };
  /// <summary>
  /// Reverse of the power mapping; a protocol value outside Neg4, Neg1, Pos2 and Pos5 throws.
  /// </summary>
  public static SynthPower FromIwaProtoman(this IwaProtoMan.SynthPower power) => power switch {
    IwaProtoMan.SynthPower.Neg4 => SynthPower.Neg4,
    IwaProtoMan.SynthPower.Neg1 => SynthPower.Neg1,
    IwaProtoMan.SynthPower.Pos2 => SynthPower.Pos2,
    IwaProtoMan.SynthPower.Pos5 => SynthPower.Pos5,
    _ => throw new ArgumentException("Unknown IwaProtoman.SynthPower: " + power),
  };

  /// <summary>
  /// The return type is written with its full namespace, but it names the same
  /// IwaProtoMan.SynthAlgorithm that the arms produce; only Standard and MaxPhase are mapped.
  /// </summary>
  public static Gardezo.CaaCore.IwaProtoMan.SynthAlgorithm ToIwaProtoman(this SynthAlgorithm algorithm) => algorithm switch {
    SynthAlgorithm.Standard => IwaProtoMan.SynthAlgorithm.Standard,
    SynthAlgorithm.MaxPhase => IwaProtoMan.SynthAlgorithm.MaxPhase,
    _ => throw new ArgumentException("Unknown Gardezo.Iwa.SynthAlgorithm: " + algorithm),
  };
  /// <summary>
  /// Reverse of the two-member algorithm mapping.
  /// </summary>
  public static SynthAlgorithm FromIwaProtoman(this IwaProtoMan.SynthAlgorithm algorithm) => algorithm switch {
    IwaProtoMan.SynthAlgorithm.Standard => SynthAlgorithm.Standard,
    IwaProtoMan.SynthAlgorithm.MaxPhase => SynthAlgorithm.MaxPhase,
    _ => throw new ArgumentException("Unknown IwaProtoman.SynthAlgorithm: " + algorithm),
  };

  /// <summary>
  /// Converts a protocol instrument state into one of the four local states, Idle, ReturnLoss,
  /// ReturnLossCal or PhaseDetectorCal.
  /// </summary>
  public static InstrumentState FromIwaProtoman(this IwaProtoMan.InstrumentState state) => state switch {
    IwaProtoMan.InstrumentState.Idle => InstrumentState.Idle,
    IwaProtoMan.InstrumentState.ReturnLoss => InstrumentState.ReturnLoss,
    IwaProtoMan.InstrumentState.ReturnLossCal => InstrumentState.ReturnLossCal,
    IwaProtoMan.InstrumentState.PhaseDetectorCal => InstrumentState.PhaseDetectorCal,
    _ => throw new ArgumentException("Unknown IwaProtoman.InstrumentState: " + state),
  };

  /// <summary>
  /// Inverse of the instrument-state mapping above, with the same four members.
  /// </summary>
  public static IwaProtoMan.InstrumentState ToIwaProtoman(this InstrumentState state) => state switch {
    InstrumentState.Idle => IwaProtoMan.InstrumentState.Idle,
    InstrumentState.ReturnLoss => IwaProtoMan.InstrumentState.ReturnLoss,
    InstrumentState.ReturnLossCal => IwaProtoMan.InstrumentState.ReturnLossCal,
    InstrumentState.PhaseDetectorCal => IwaProtoMan.InstrumentState.PhaseDetectorCal,
    _ => throw new ArgumentException("Unknown Gardezo.Iwa.InstrumentState: " + state),
  };

  /// <summary>
  /// Maps all five protocol measurement modes, Idle, FrequencySweep, TimeSweep, Calibration and
  /// SimpleSweep, to their local counterparts.
  /// </summary>
  public static MeasurementMode FromIwaProtoman(this IwaProtoMan.MeasurementMode mode) => mode switch {
    IwaProtoMan.MeasurementMode.Idle => MeasurementMode.Idle,
    IwaProtoMan.MeasurementMode.FrequencySweep => MeasurementMode.FrequencySweep,
    IwaProtoMan.MeasurementMode.TimeSweep => MeasurementMode.TimeSweep,
    IwaProtoMan.MeasurementMode.Calibration => MeasurementMode.Calibration,
    IwaProtoMan.MeasurementMode.SimpleSweep => MeasurementMode.SimpleSweep,
    _ => throw new ArgumentException("Unknown IwaProtoman.MeasurementMode: " + mode),
  };

  /// <summary>
  /// Inverse of the measurement-mode mapping, with the same five members.
  /// </summary>
  public static IwaProtoMan.MeasurementMode ToIwaProtoman(this MeasurementMode mode) => mode switch {
    MeasurementMode.Idle => IwaProtoMan.MeasurementMode.Idle,
    MeasurementMode.FrequencySweep => IwaProtoMan.MeasurementMode.FrequencySweep,
    MeasurementMode.TimeSweep => IwaProtoMan.MeasurementMode.TimeSweep,
    MeasurementMode.Calibration => IwaProtoMan.MeasurementMode.Calibration,
    MeasurementMode.SimpleSweep => IwaProtoMan.MeasurementMode.SimpleSweep,
    _ => throw new ArgumentException("Unknown Gardezo.Iwa.MeasurementMode: " + mode),
  };
  /// <summary>
  /// Maps the five communication modes by name, keeping the mixed-case member names such as
  /// iWRAPUpdate exactly as declared.
  /// </summary>
  public static IwaProtoMan.CommunicationMode ToIwaProtoman(this CommunicationMode mode) => mode switch {
    CommunicationMode.Standard => IwaProtoMan.CommunicationMode.Standard,
    CommunicationMode.Passthrough => IwaProtoMan.CommunicationMode.Passthrough,
    CommunicationMode.iWRAPUpdate => IwaProtoMan.CommunicationMode.iWRAPUpdate,
    CommunicationMode.iWRAPEcho => IwaProtoMan.CommunicationMode.iWRAPEcho,
    CommunicationMode.BtLeEcho => IwaProtoMan.CommunicationMode.BtLeEcho,
    _ => throw new ArgumentException("Unknown Gardezo.Iwa.CommunicationMode: " + mode),
  };

  /// <summary>
  /// Reverse of the communication-mode mapping.
  /// </summary>
  public static CommunicationMode FromIwaProtoman(this IwaProtoMan.CommunicationMode mode) => mode switch {
    IwaProtoMan.CommunicationMode.Standard => CommunicationMode.Standard,
    IwaProtoMan.CommunicationMode.Passthrough => CommunicationMode.Passthrough,
    IwaProtoMan.CommunicationMode.iWRAPUpdate => CommunicationMode.iWRAPUpdate,
    IwaProtoMan.CommunicationMode.iWRAPEcho => CommunicationMode.iWRAPEcho,
    IwaProtoMan.CommunicationMode.BtLeEcho => CommunicationMode.BtLeEcho,
    _ => throw new ArgumentException("Unknown IwaProtoman.CommunicationMode: " + mode),
  };

  /// <summary>
  /// The local type is spelled with its full namespace so the receiver is the Enums ChargingMode;
  /// Unknown is an ordinary member here and maps to Unknown instead of throwing.
  /// </summary>
  public static IwaProtoMan.ChargingMode ToIwaProtoman(this Gardezo.CaaCore.Enums.ChargingMode mode) => mode switch {
    Gardezo.CaaCore.Enums.ChargingMode.Low => IwaProtoMan.ChargingMode.Low,
    Gardezo.CaaCore.Enums.ChargingMode.Standard => IwaProtoMan.ChargingMode.Standard,
    Gardezo.CaaCore.Enums.ChargingMode.High => IwaProtoMan.ChargingMode.High,
    Gardezo.CaaCore.Enums.ChargingMode.Unknown => IwaProtoMan.ChargingMode.Unknown,
    _ => throw new ArgumentException("Unknown Gardezo.Iwa.ChargingMode: " + mode),
  };

  /// <summary>
  /// Reverse of the charging mapping; only values outside Low, Standard, High and Unknown throw.
  /// </summary>
  public static Gardezo.CaaCore.Enums.ChargingMode FromIwaProtoman(this IwaProtoMan.ChargingMode mode) => mode switch {
    IwaProtoMan.ChargingMode.Low => Gardezo.CaaCore.Enums.ChargingMode.Low,
    IwaProtoMan.ChargingMode.Standard => Gardezo.CaaCore.Enums.ChargingMode.Standard,
    IwaProtoMan.ChargingMode.High => Gardezo.CaaCore.Enums.ChargingMode.High,
    IwaProtoMan.ChargingMode.Unknown => Gardezo.CaaCore.Enums.ChargingMode.Unknown,
    _ => throw new ArgumentException("Unknown IwaProtoman.ChargingMode: " + mode),
  };

  /// <summary>
  /// Each arm matches exactly one named reset cause, so any value that is not one of the six listed
  /// members, such as a bitwise combination of two of them, reaches the discard arm and throws.
  /// </summary>
  public static IwaProtoMan.ResetFlags ToIwaProtoman(this ResetFlags flags) => flags switch {
    ResetFlags.BrownOutReset => IwaProtoMan.ResetFlags.BrownOutReset,
    ResetFlags.WDTTimedOut => IwaProtoMan.ResetFlags.WDTTimedOut,
    ResetFlags.SWReset => IwaProtoMan.ResetFlags.SWReset,
    ResetFlags.ExternalReset => IwaProtoMan.ResetFlags.ExternalReset,
    ResetFlags.IllegalOpReset => IwaProtoMan.ResetFlags.IllegalOpReset,
    ResetFlags.TrapReset => IwaProtoMan.ResetFlags.TrapReset,
    _ => throw new ArgumentException("Unknown Gardezo.Iwa.ResetFlags: " + flags),
  };

  /// <summary>
  /// Reverse of the reset mapping; it too accepts only a value equal to a single listed member.
  /// </summary>
  public static ResetFlags FromIwaProtoman(this IwaProtoMan.ResetFlags flags) => flags switch {
    IwaProtoMan.ResetFlags.BrownOutReset => ResetFlags.BrownOutReset,
    IwaProtoMan.ResetFlags.WDTTimedOut => ResetFlags.WDTTimedOut,
    IwaProtoMan.ResetFlags.SWReset => ResetFlags.SWReset,
    IwaProtoMan.ResetFlags.ExternalReset => ResetFlags.ExternalReset,
    IwaProtoMan.ResetFlags.IllegalOpReset => ResetFlags.IllegalOpReset,
    IwaProtoMan.ResetFlags.TrapReset => ResetFlags.TrapReset,
    _ => throw new ArgumentException("Unknown IwaProtoman.ResetFlags: " + flags),
  };

  /// <summary>
  /// As with the reset flags, only a value equal to one of the five listed alarms maps, and any
  /// other value throws.
  /// </summary>
  public static IwaProtoMan.AlarmFlags ToIwaProtoman(this Gardezo.CaaCore.Enums.AlarmFlags flags) => flags switch {
    Gardezo.CaaCore.Enums.AlarmFlags.ChargeFault => IwaProtoMan.AlarmFlags.ChargeFault,
    Gardezo.CaaCore.Enums.AlarmFlags.ShutDownButtonPress => IwaProtoMan.AlarmFlags.ShutDownButtonPress,
    Gardezo.CaaCore.Enums.AlarmFlags.ShutDownLowBattery => IwaProtoMan.AlarmFlags.ShutDownLowBattery,
    Gardezo.CaaCore.Enums.AlarmFlags.ShutDownNoInteraction => IwaProtoMan.AlarmFlags.ShutDownNoInteraction,
    Gardezo.CaaCore.Enums.AlarmFlags.OverTemperature => IwaProtoMan.AlarmFlags.OverTemperature,
    _ => throw new ArgumentException("Unknown Gardezo.Iwa.AlarmFlags: " + flags),
  };

  /// <summary>
  /// Reverse of the alarm mapping, matching the same five single members.
  /// </summary>
  public static Gardezo.CaaCore.Enums.AlarmFlags FromIwaProtoman(this IwaProtoMan.AlarmFlags flags) => flags switch {
    IwaProtoMan.AlarmFlags.ChargeFault => Gardezo.CaaCore.Enums.AlarmFlags.ChargeFault,
    IwaProtoMan.AlarmFlags.ShutDownButtonPress => Gardezo.CaaCore.Enums.AlarmFlags.ShutDownButtonPress,
    IwaProtoMan.AlarmFlags.ShutDownLowBattery => Gardezo.CaaCore.Enums.AlarmFlags.ShutDownLowBattery,
    IwaProtoMan.AlarmFlags.ShutDownNoInteraction => Gardezo.CaaCore.Enums.AlarmFlags.ShutDownNoInteraction,
    IwaProtoMan.AlarmFlags.OverTemperature => Gardezo.CaaCore.Enums.AlarmFlags.OverTemperature,
    _ => throw new ArgumentException("Unknown IwaProtoman.AlarmFlags: " + flags),
  };

  /// <summary>
  /// The local members carry a suffix after the letter that the protocol members lack, so the
  /// suffix is dropped here; for example C_010 becomes C, and Off_011 becomes Off.
  /// </summary>
  public static IwaProtoMan.FilterBankSixWaySwitch ToIwaProtoman(this FilterBankSixWaySwitch switches) => switches switch {
    FilterBankSixWaySwitch.A_000 => IwaProtoMan.FilterBankSixWaySwitch.A,
    FilterBankSixWaySwitch.B_100 => IwaProtoMan.FilterBankSixWaySwitch.B,
    FilterBankSixWaySwitch.C_010 => IwaProtoMan.FilterBankSixWaySwitch.C,
    FilterBankSixWaySwitch.D_110 => IwaProtoMan.FilterBankSixWaySwitch.D,
    FilterBankSixWaySwitch.E_001 => IwaProtoMan.FilterBankSixWaySwitch.E,
    FilterBankSixWaySwitch.F_101 => IwaProtoMan.FilterBankSixWaySwitch.F,
    FilterBankSixWaySwitch.Off_011 => IwaProtoMan.FilterBankSixWaySwitch.Off,
    _ => throw new ArgumentException("Unknown Gardezo.Iwa.FilterBankSixWaySwitch: " + switches),
  };

  /// <summary>
  /// Restores the suffixed local names, so IwaProtoMan.FilterBankSixWaySwitch.C comes back as
  /// C_010; all seven members, Off included, have an arm.
  /// </summary>
  public static FilterBankSixWaySwitch FromIwaProtoman(this IwaProtoMan.FilterBankSixWaySwitch switches) => switches switch {
    IwaProtoMan.FilterBankSixWaySwitch.A => FilterBankSixWaySwitch.A_000,
    IwaProtoMan.FilterBankSixWaySwitch.B => FilterBankSixWaySwitch.B_100,
    IwaProtoMan.FilterBankSixWaySwitch.C => FilterBankSixWaySwitch.C_010,
    IwaProtoMan.FilterBankSixWaySwitch.D => FilterBankSixWaySwitch.D_110,
    IwaProtoMan.FilterBankSixWaySwitch.E => FilterBankSixWaySwitch.E_001,
    IwaProtoMan.FilterBankSixWaySwitch.F => FilterBankSixWaySwitch.F_101,
    IwaProtoMan.FilterBankSixWaySwitch.Off => FilterBankSixWaySwitch.Off_011,
    _ => throw new ArgumentException("Unknown IwaProtoman.FilterBankSixWaySwitch: " + switches),
  };

  /// <summary>
  /// Maps the eight lettered positions A through H by dropping the local suffix, for example G_0011
  /// becomes G; unlike the six-way bank, this enum has no Off member.
  /// </summary>
  public static IwaProtoMan.FilterBankEightWaySwitch ToIwaProtoman(this FilterBankEightWaySwitch switches) => switches switch {
    FilterBankEightWaySwitch.A_0000 => IwaProtoMan.FilterBankEightWaySwitch.A,
    FilterBankEightWaySwitch.B_0100 => IwaProtoMan.FilterBankEightWaySwitch.B,
    FilterBankEightWaySwitch.C_0010 => IwaProtoMan.FilterBankEightWaySwitch.C,
    FilterBankEightWaySwitch.D_0110 => IwaProtoMan.FilterBankEightWaySwitch.D,
    FilterBankEightWaySwitch.E_0001 => IwaProtoMan.FilterBankEightWaySwitch.E,
    FilterBankEightWaySwitch.F_0101 => IwaProtoMan.FilterBankEightWaySwitch.F,
    FilterBankEightWaySwitch.G_0011 => IwaProtoMan.FilterBankEightWaySwitch.G,
    FilterBankEightWaySwitch.H_0111 => IwaProtoMan.FilterBankEightWaySwitch.H,
    _ => throw new ArgumentException("Unknown Gardezo.Iwa.FilterBankSixWaySwitch: " + switches),
  };

  /// <summary>
  /// Restores the suffixed names for all eight positions, so IwaProtoMan.FilterBankEightWaySwitch.H
  /// comes back as H_0111.
  /// </summary>
  public static FilterBankEightWaySwitch FromIwaProtoman(this IwaProtoMan.FilterBankEightWaySwitch switches) => switches switch {
    IwaProtoMan.FilterBankEightWaySwitch.A => FilterBankEightWaySwitch.A_0000,
    IwaProtoMan.FilterBankEightWaySwitch.B => FilterBankEightWaySwitch.B_0100,
    IwaProtoMan.FilterBankEightWaySwitch.C => FilterBankEightWaySwitch.C_0010,
    IwaProtoMan.FilterBankEightWaySwitch.D => FilterBankEightWaySwitch.D_0110,
    IwaProtoMan.FilterBankEightWaySwitch.E => FilterBankEightWaySwitch.E_0001,
    IwaProtoMan.FilterBankEightWaySwitch.F => FilterBankEightWaySwitch.F_0101,
    IwaProtoMan.FilterBankEightWaySwitch.G => FilterBankEightWaySwitch.G_0011,
    IwaProtoMan.FilterBankEightWaySwitch.H => FilterBankEightWaySwitch.H_0111,
    _ => throw new ArgumentException("Unknown IwaProtoman.FilterBankSixWaySwitch: " + switches),
  };
}
