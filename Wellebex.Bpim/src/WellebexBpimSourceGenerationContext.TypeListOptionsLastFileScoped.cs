/*
 * Declares a System.Text.Json source-generation context that gives compile-time serialization
 * metadata for the instrument, calibration, sweep, measurement result and production types, so
 * their JSON handling does not rely on runtime reflection. Each JsonSerializable attribute asks
 * the source generator to emit a JsonTypeInfo for that type, and for the types reachable through
 * its public members, into the other half of this partial class. The options apply to every
 * generated type: output is indented, NaN and the infinities are read and written as named string
 * literals, and property names match on read regardless of case.
 */
using Gardezo.BpimCommon;
using Gardezo.BpimCommon.PimPal;
using Gardezo.BpimCommon.Production;
using Gardezo.Platform;
using Gardezo.Platform.Pim;
using Gardezo.PimPalClient;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Wellebex.Bpim;

// The generator names each generated JsonTypeInfo property after its type's simple name, and
// several nested PimPal types share the name Point (for example DtfResult.Point and
// DtpResult.Point), as do their List forms. TypeInfoPropertyName gives each one a distinct
// prefixed name, such as PimPalDtfResultPoint, so that the generated members do not collide.
// FrontPort, Product and Range are written with their namespaces so that only the intended type is
// referenced. A type with no entry here and not reachable from a listed type gets no metadata from
// this context, so serializing it through the context fails.
[JsonSerializable(typeof(AISGData))]
[JsonSerializable(typeof(AISGModemPowerChannel))]
[JsonSerializable(typeof(DateTime))]
[JsonSerializable(typeof(Dictionary<Gardezo.Platform.Pim.FrontPort, Dictionary<CalStepId, PimPalStep>>))]
[JsonSerializable(typeof(Dictionary<Gardezo.Platform.Pim.FrontPort, List<Sweep>>))]
[JsonSerializable(typeof(Dictionary<ModeId, MeasurementData>))]
[JsonSerializable(typeof(Dictionary<int, int>))]
[JsonSerializable(typeof(Gardezo.Platform.Pim.FrontPort))]
[JsonSerializable(typeof(GroupPollData))]
[JsonSerializable(typeof(InstrumentConfiguration))]
[JsonSerializable(typeof(InstrumentGroupConfiguration))]
[JsonSerializable(typeof(InstrumentGroupMode))]
[JsonSerializable(typeof(CalStepId))]
[JsonSerializable(typeof(CalibrationState))]
[JsonSerializable(typeof(StepProgressEventArgs))]
[JsonSerializable(typeof(StepsUpdatedEventArgs))]
[JsonSerializable(typeof(SystemConfiguration))]

[JsonSerializable(typeof(AnalyserBandpassResult), TypeInfoPropertyName = "PimPalAnalyserBandpassResult")]
[JsonSerializable(typeof(AnalyserBandpassResult.Point), TypeInfoPropertyName = "PimPalAnalyserBandpassResultPoint")]
[JsonSerializable(typeof(CharacterisationConfiguration), TypeInfoPropertyName = "PimPalCharacterisationConfiguration")]
[JsonSerializable(typeof(CharacterisationConfiguration.Band), TypeInfoPropertyName = "PimPalCharacterisationConfigurationBand")]
[JsonSerializable(typeof(CharacterisationConfiguration.Point), TypeInfoPropertyName = "PimPalCharacterisationConfigurationPoint")]
[JsonSerializable(typeof(DtfResult), TypeInfoPropertyName = "PimPalDtfResult")]
[JsonSerializable(typeof(DtfResult.Point), TypeInfoPropertyName = "PimPalDtfResultPoint")]
[JsonSerializable(typeof(DtpResult), TypeInfoPropertyName = "PimPalDtpResult")]
[JsonSerializable(typeof(DtpResult.Point), TypeInfoPropertyName = "PimPalDtpResultPoint")]
[JsonSerializable(typeof(NoiseFloorResult), TypeInfoPropertyName = "PimPalNoiseFloorResult")]
[JsonSerializable(typeof(NoiseFloorResult.Point), TypeInfoPropertyName = "PimPalNoiseFloorResultPoint")]
[JsonSerializable(typeof(ResidualPimResult), TypeInfoPropertyName = "PimPalResidualPimResult")]
[JsonSerializable(typeof(ResidualPimResult.Point), TypeInfoPropertyName = "PimPalResidualPimResultPoint")]
[JsonSerializable(typeof(RtfPimBandpassResult), TypeInfoPropertyName = "PimPalRtfPimBandpassResult")]
[JsonSerializable(typeof(RtfPimBandpassResult.Point), TypeInfoPropertyName = "PimPalRtfPimBandpassResultPoint")]
[JsonSerializable(typeof(RtfRlBandpassResult), TypeInfoPropertyName = "PimPalRtfRlBandpassResult")]
[JsonSerializable(typeof(RtfRlBandpassResult.Point), TypeInfoPropertyName = "PimPalRtfRlBandpassResultPoint")]
[JsonSerializable(typeof(StandardPimResult), TypeInfoPropertyName = "PimPalStandardPimResult")]
[JsonSerializable(typeof(StandardPimResult.Point), TypeInfoPropertyName = "PimPalStandardPimResultPoint")]
[JsonSerializable(typeof(StandardRlResult), TypeInfoPropertyName = "PimPalStandardRlResult")]
[JsonSerializable(typeof(StandardRlResult.Point), TypeInfoPropertyName = "PimPalStandardRlResultPoint")]
[JsonSerializable(typeof(Sweep))]
[JsonSerializable(typeof(SweepProgressEventArgs))]
[JsonSerializable(typeof(SweepResultEventArgs))]
[JsonSerializable(typeof(SweepType))]
[JsonSerializable(typeof(Verification))]

[JsonSerializable(typeof(Gardezo.Platform.Range))]

[JsonSerializable(typeof(List<AnalyserBandpassResult.Point>), TypeInfoPropertyName = "PimPalAnalyserBandpassResultPointList")]
[JsonSerializable(typeof(List<CharacterisationConfiguration.Point>), TypeInfoPropertyName = "PimPalCharacterisationConfigurationPointList")]
[JsonSerializable(typeof(List<DtfResult.Point>), TypeInfoPropertyName = "PimPalDtfResultPointList")]
[JsonSerializable(typeof(List<DtpResult.Point>), TypeInfoPropertyName = "PimPalDtpResultPointList")]
[JsonSerializable(typeof(List<NoiseFloorResult.Point>), TypeInfoPropertyName = "PimPalNoiseFloorResultPointList")]
[JsonSerializable(typeof(List<ResidualPimResult.Point>), TypeInfoPropertyName = "PimPalResidualPimResultPointList")]
[JsonSerializable(typeof(List<RtfPimBandpassResult.Point>), TypeInfoPropertyName = "PimPalRtfPimBandpassResultPointList")]
[JsonSerializable(typeof(List<RtfRlBandpassResult.Point>), TypeInfoPropertyName = "PimPalRtfRlBandpassResultPointList")]
[JsonSerializable(typeof(List<StandardPimResult.Point>), TypeInfoPropertyName = "PimPalStandardPimResultPointList")]
[JsonSerializable(typeof(List<StandardRlResult.Point>), TypeInfoPropertyName = "PimPalStandardRlResultPointList")]

[JsonSerializable(typeof(List<Notification>))]
[JsonSerializable(typeof(List<Gardezo.Platform.Pim.Product>))]
[JsonSerializable(typeof(List<int>))]
[JsonSerializable(typeof(List<object>))]
[JsonSerializable(typeof(List<string>))]

[JsonSerializable(typeof(Metadata))]
[JsonSerializable(typeof(ModeConfiguration))]
[JsonSerializable(typeof(ModeConfigurationResult))]
[JsonSerializable(typeof(ModeId))]
[JsonSerializable(typeof(Notification))]
[JsonSerializable(typeof(PollData))]
[JsonSerializable(typeof(Gardezo.BpimCommon.Production.ProductionState))]
[JsonSerializable(typeof(ResultEventArgs))]
[JsonSerializable(typeof(StepConfiguration))]
[JsonSerializable(typeof(StepEvent))]
[JsonSerializable(typeof(SystemConfiguration))]
[JsonSerializable(typeof(SystemConfiguration.Instrument))]
[JsonSerializable(typeof(SystemConfiguration.InstrumentGroup))]
[JsonSerializable(typeof(TestResult))]
[JsonSerializable(typeof(TestStepEvent))]
[JsonSerializable(typeof(TransmitterID))]
[JsonSerializable(typeof(Use))]

[JsonSerializable(typeof(bool))]
[JsonSerializable(typeof(byte))]
[JsonSerializable(typeof(double))]
[JsonSerializable(typeof(int))]
[JsonSerializable(typeof(string))]
[JsonSerializable(typeof(uint))]
[JsonSourceGenerationOptions(WriteIndented = true, NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals, PropertyNameCaseInsensitive = true)]
partial class WellebexBpimSourceGenerationContext : JsonSerializerContext
{
}
