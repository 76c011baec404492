/*
 * Declares the compile-time JSON serialization context that System.Text.Json uses for every type
 * listed on the class, so those types can be serialized and deserialized without reflection. The
 * source generator completes the empty partial class. It emits the serialization code and a typed
 * property for each listed type, plus the static Default instance that callers pass to
 * JsonSerializer. A type that is not listed here has no generated metadata in this context. The
 * Production alias and the fully qualified names pin each attribute to the exact type the
 * generated code must reference.
 */
namespace Wellebex.Bpim;

using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

using Gardezo.BpimCommon;
using Gardezo.BpimCommon.PimPal;
using Gardezo.Platform.Pim;
using Gardezo.PimPalClient;

using Production = Gardezo.BpimCommon.Production;

// WriteIndented gives multi-line output. PropertyNameCaseInsensitive lets incoming JSON match
// members whatever their case, so "startfreq" binds to StartFreq. AllowNamedFloatingPointLiterals
// makes double.NaN or infinity read and write as the strings "NaN" or "Infinity" instead of
// failing. The generator names each type's property from the type name. That would give several
// nested Point types the same name, and their lists would clash too. The explicit
// TypeInfoPropertyName values keep each property unique, such as PimPalDtfResultPoint. Primitives
// and the generic lists and dictionaries are registered so they work as root values directly.
[JsonSourceGenerationOptions(WriteIndented = true, PropertyNameCaseInsensitive = true, NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals)]
[JsonSerializable(typeof(AISGData))]
[JsonSerializable(typeof(AISGModemPowerChannel))]
[JsonSerializable(typeof(DateTime))]

[JsonSerializable(typeof(AnalyserBandpassResult), TypeInfoPropertyName = "PimPalAnalyserBandpassResult")]
[JsonSerializable(typeof(AnalyserBandpassResult.Point), TypeInfoPropertyName = "PimPalAnalyserBandpassResultPoint")]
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

[JsonSerializable(typeof(List<AnalyserBandpassResult.Point>), TypeInfoPropertyName = "PimPalAnalyserBandpassResultPointList")]
[JsonSerializable(typeof(List<DtfResult.Point>), TypeInfoPropertyName = "PimPalDtfResultPointList")]
[JsonSerializable(typeof(List<DtpResult.Point>), TypeInfoPropertyName = "PimPalDtpResultPointList")]
[JsonSerializable(typeof(List<NoiseFloorResult.Point>), TypeInfoPropertyName = "PimPalNoiseFloorResultPointList")]
[JsonSerializable(typeof(List<ResidualPimResult.Point>), TypeInfoPropertyName = "PimPalResidualPimResultPointList")]
[JsonSerializable(typeof(List<RtfPimBandpassResult.Point>), TypeInfoPropertyName = "PimPalRtfPimBandpassResultPointList")]
[JsonSerializable(typeof(List<RtfRlBandpassResult.Point>), TypeInfoPropertyName = "PimPalRtfRlBandpassResultPointList")]
[JsonSerializable(typeof(List<StandardPimResult.Point>), TypeInfoPropertyName = "PimPalStandardPimResultPointList")]
[JsonSerializable(typeof(List<StandardRlResult.Point>), TypeInfoPropertyName = "PimPalStandardRlResultPointList")]

[JsonSerializable(typeof(Sweep))]
[JsonSerializable(typeof(SweepProgressEventArgs))]
[JsonSerializable(typeof(Gardezo.PimPalClient.SweepResultEventArgs))]
[JsonSerializable(typeof(SweepType))]
[JsonSerializable(typeof(Verification))]

[JsonSerializable(typeof(Gardezo.Platform.Range))]

[JsonSerializable(typeof(Dictionary<FrontPort, Dictionary<CalStepId, PimPalStep>>))]
[JsonSerializable(typeof(Dictionary<ModeId, MeasurementData>))]
[JsonSerializable(typeof(Dictionary<FrontPort, List<Sweep>>))]
[JsonSerializable(typeof(Dictionary<int, int>))]
[JsonSerializable(typeof(FrontPort))]
[JsonSerializable(typeof(GroupPollData))]
[JsonSerializable(typeof(InstrumentConfiguration))]
[JsonSerializable(typeof(InstrumentGroupConfiguration))]
[JsonSerializable(typeof(InstrumentGroupMode))]
[JsonSerializable(typeof(CalStepId))]
[JsonSerializable(typeof(Gardezo.BpimCommon.PimPal.CalibrationState))]
[JsonSerializable(typeof(Gardezo.BpimCommon.PimPal.StepProgressEventArgs))]
[JsonSerializable(typeof(Gardezo.BpimCommon.PimPal.StepsUpdatedEventArgs))]
[JsonSerializable(typeof(SystemConfiguration))]

[JsonSerializable(typeof(CharacterisationConfiguration), TypeInfoPropertyName = "PimPalCharacterisationConfiguration")]
[JsonSerializable(typeof(CharacterisationConfiguration.Band), TypeInfoPropertyName = "PimPalCharacterisationConfigurationBand")]
[JsonSerializable(typeof(CharacterisationConfiguration.Point), TypeInfoPropertyName = "PimPalCharacterisationConfigurationPoint")]
[JsonSerializable(typeof(List<CharacterisationConfiguration.Point>), TypeInfoPropertyName = "PimPalCharacterisationConfigurationPointList")]

[JsonSerializable(typeof(List<Notification>))]
[JsonSerializable(typeof(List<Product>))]
[JsonSerializable(typeof(List<int>))]
[JsonSerializable(typeof(List<object>))]
[JsonSerializable(typeof(List<string>))]

[JsonSerializable(typeof(Production.Metadata))]
[JsonSerializable(typeof(ModeConfiguration))]
[JsonSerializable(typeof(ModeConfigurationResult))]
[JsonSerializable(typeof(ModeId))]
[JsonSerializable(typeof(Notification))]
[JsonSerializable(typeof(PollData))]
[JsonSerializable(typeof(Production.ProductionState))]
[JsonSerializable(typeof(Production.ResultEventArgs))]
[JsonSerializable(typeof(Production.StepConfiguration))]
[JsonSerializable(typeof(Production.StepEvent))]
[JsonSerializable(typeof(SystemConfiguration))]
[JsonSerializable(typeof(SystemConfiguration.Instrument))]
[JsonSerializable(typeof(SystemConfiguration.InstrumentGroup))]
[JsonSerializable(typeof(Production.TestResult))]
[JsonSerializable(typeof(Production.TestStepEvent))]
[JsonSerializable(typeof(TransmitterID))]
[JsonSerializable(typeof(Use))]

[JsonSerializable(typeof(bool))]
[JsonSerializable(typeof(byte))]
[JsonSerializable(typeof(double))]
[JsonSerializable(typeof(int))]
[JsonSerializable(typeof(string))]
[JsonSerializable(typeof(uint))]
internal partial class WellebexBpimSourceGenerationContext : JsonSerializerContext
{
}
