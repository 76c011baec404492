/*
 * Gives System.Text.Json compile-time metadata for a fixed set of configuration, calibration,
 * sweep-result, production and primitive types, so they can be serialized without reflection. Each
 * JsonSerializable attribute makes the source generator emit the matching half of this partial
 * class, with one JsonTypeInfo property per listed type, reached through the generated Default
 * instance. The single JsonSourceGenerationOptions attribute sets the options for every type in
 * the context, wherever it sits among the other attributes. Reads match property names regardless
 * of case, and writes are indented. Doubles such as NaN or positive and negative infinity are
 * written and read as the named strings instead of causing an error.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

using Gardezo.BpimCommon;
using Gardezo.BpimCommon.PimPal;
using Gardezo.Platform.Pim;
using Gardezo.PimPalClient;

namespace Wellebex.Bpim;

// Without its own TypeInfoPropertyName, a listed type gets a generated property name taken from
// its simple type name. The PimPalClient result classes each nest a type called Point, so
// DtfResult.Point and NoiseFloorResult.Point would both map to the same name, and the generated
// code would clash. Prefixing each with PimPal and its outer class, as in PimPalDtfResultPoint,
// and giving each List of points a distinct PointList name, keeps every generated property unique.
// A type that is neither listed nor reachable through a listed type's members has no metadata
// here. Listing bool, byte, double, int, string and uint lets bare values be serialized as
// top-level JSON.
[JsonSerializable(typeof(AISGModemPowerChannel))]
[JsonSerializable(typeof(AISGData))]
[JsonSerializable(typeof(DateTime))]
[JsonSerializable(typeof(Dictionary<FrontPort, Dictionary<CalStepId, PimPalStep>>))]
[JsonSerializable(typeof(Dictionary<FrontPort, List<Sweep>>))]
[JsonSerializable(typeof(Dictionary<ModeId, MeasurementData>))]
[JsonSerializable(typeof(Dictionary<int, int>))]
[JsonSerializable(typeof(FrontPort))]
[JsonSerializable(typeof(GroupPollData))]
[JsonSerializable(typeof(List<object>))]
[JsonSerializable(typeof(List<string>))]
[JsonSerializable(typeof(ModeConfiguration))]
[JsonSerializable(typeof(ModeConfigurationResult))]
[JsonSerializable(typeof(ModeId))]
[JsonSerializable(typeof(Notification))]
[JsonSerializable(typeof(PollData))]
[JsonSerializable(typeof(Gardezo.BpimCommon.Production.ProductionState))]
[JsonSerializable(typeof(Gardezo.BpimCommon.Production.ResultEventArgs))]
[JsonSerializable(typeof(Gardezo.BpimCommon.Production.StepConfiguration))]
[JsonSerializable(typeof(Gardezo.BpimCommon.Production.StepEvent))]
[JsonSerializable(typeof(Gardezo.BpimCommon.Production.TestResult))]
[JsonSerializable(typeof(Gardezo.BpimCommon.Production.TestStepEvent))]
[JsonSerializable(typeof(InstrumentConfiguration))]
[JsonSerializable(typeof(InstrumentGroupConfiguration))]
[JsonSerializable(typeof(InstrumentGroupMode))]
[JsonSerializable(typeof(Gardezo.BpimCommon.PimPal.CalStepId))]
[JsonSerializable(typeof(Gardezo.BpimCommon.PimPal.CalibrationState))]
[JsonSerializable(typeof(Gardezo.BpimCommon.PimPal.StepProgressEventArgs))]
[JsonSerializable(typeof(Gardezo.BpimCommon.PimPal.StepsUpdatedEventArgs))]
[JsonSerializable(typeof(Gardezo.PimPalClient.AnalyserBandpassResult), TypeInfoPropertyName = "PimPalAnalyserBandpassResult")]
[JsonSerializable(typeof(Gardezo.PimPalClient.AnalyserBandpassResult.Point), TypeInfoPropertyName = "PimPalAnalyserBandpassResultPoint")]
[JsonSerializable(typeof(Gardezo.PimPalClient.CharacterisationConfiguration), TypeInfoPropertyName = "PimPalCharacterisationConfiguration")]
[JsonSerializable(typeof(Gardezo.PimPalClient.CharacterisationConfiguration.Band), TypeInfoPropertyName = "PimPalCharacterisationConfigurationBand")]
[JsonSerializable(typeof(Gardezo.PimPalClient.CharacterisationConfiguration.Point), TypeInfoPropertyName = "PimPalCharacterisationConfigurationPoint")]
[JsonSerializable(typeof(Gardezo.PimPalClient.DtfResult), TypeInfoPropertyName = "PimPalDtfResult")]
[JsonSerializable(typeof(Gardezo.PimPalClient.DtfResult.Point), TypeInfoPropertyName = "PimPalDtfResultPoint")]
[JsonSerializable(typeof(Gardezo.PimPalClient.DtpResult), TypeInfoPropertyName = "PimPalDtpResult")]
[JsonSerializable(typeof(Gardezo.PimPalClient.DtpResult.Point), TypeInfoPropertyName = "PimPalDtpResultPoint")]
[JsonSerializable(typeof(Gardezo.PimPalClient.NoiseFloorResult), TypeInfoPropertyName = "PimPalNoiseFloorResult")]
[JsonSerializable(typeof(Gardezo.PimPalClient.NoiseFloorResult.Point), TypeInfoPropertyName = "PimPalNoiseFloorResultPoint")]
[JsonSerializable(typeof(Gardezo.PimPalClient.ResidualPimResult), TypeInfoPropertyName = "PimPalResidualPimResult")]
[JsonSerializable(typeof(Gardezo.PimPalClient.ResidualPimResult.Point), TypeInfoPropertyName = "PimPalResidualPimResultPoint")]
[JsonSerializable(typeof(Gardezo.PimPalClient.RtfPimBandpassResult), TypeInfoPropertyName = "PimPalRtfPimBandpassResult")]
[JsonSerializable(typeof(Gardezo.PimPalClient.RtfPimBandpassResult.Point), TypeInfoPropertyName = "PimPalRtfPimBandpassResultPoint")]
[JsonSerializable(typeof(Gardezo.PimPalClient.RtfRlBandpassResult), TypeInfoPropertyName = "PimPalRtfRlBandpassResult")]
[JsonSerializable(typeof(Gardezo.PimPalClient.RtfRlBandpassResult.Point), TypeInfoPropertyName = "PimPalRtfRlBandpassResultPoint")]
[JsonSerializable(typeof(Gardezo.PimPalClient.StandardPimResult), TypeInfoPropertyName = "PimPalStandardPimResult")]
[JsonSerializable(typeof(Gardezo.PimPalClient.StandardPimResult.Point), TypeInfoPropertyName = "PimPalStandardPimResultPoint")]
[JsonSerializable(typeof(Gardezo.PimPalClient.StandardRlResult), TypeInfoPropertyName = "PimPalStandardRlResult")]
[JsonSerializable(typeof(Gardezo.PimPalClient.StandardRlResult.Point), TypeInfoPropertyName = "PimPalStandardRlResultPoint")]
[JsonSerializable(typeof(Gardezo.PimPalClient.Sweep))]
[JsonSerializable(typeof(Gardezo.PimPalClient.SweepProgressEventArgs))]
[JsonSerializable(typeof(Gardezo.PimPalClient.SweepResultEventArgs))]
[JsonSerializable(typeof(Gardezo.PimPalClient.SweepType))]
[JsonSerializable(typeof(Gardezo.PimPalClient.Verification))]
[JsonSerializable(typeof(Gardezo.BpimCommon.Production.Metadata))]
[JsonSerializable(typeof(Gardezo.Platform.Range))]
[JsonSerializable(typeof(List<Gardezo.PimPalClient.AnalyserBandpassResult.Point>), TypeInfoPropertyName = "PimPalAnalyserBandpassResultPointList")]
[JsonSerializable(typeof(List<Gardezo.PimPalClient.CharacterisationConfiguration.Point>), TypeInfoPropertyName = "PimPalCharacterisationConfigurationPointList")]
[JsonSerializable(typeof(List<Gardezo.PimPalClient.DtfResult.Point>), TypeInfoPropertyName = "PimPalDtfResultPointList")]
[JsonSerializable(typeof(List<Gardezo.PimPalClient.DtpResult.Point>), TypeInfoPropertyName = "PimPalDtpResultPointList")]
[JsonSerializable(typeof(List<Gardezo.PimPalClient.NoiseFloorResult.Point>), TypeInfoPropertyName = "PimPalNoiseFloorResultPointList")]
[JsonSerializable(typeof(List<Gardezo.PimPalClient.ResidualPimResult.Point>), TypeInfoPropertyName = "PimPalResidualPimResultPointList")]
[JsonSerializable(typeof(List<Gardezo.PimPalClient.RtfPimBandpassResult.Point>), TypeInfoPropertyName = "PimPalRtfPimBandpassResultPointList")]
[JsonSerializable(typeof(List<Gardezo.PimPalClient.RtfRlBandpassResult.Point>), TypeInfoPropertyName = "PimPalRtfRlBandpassResultPointList")]
[JsonSerializable(typeof(List<Gardezo.PimPalClient.StandardPimResult.Point>), TypeInfoPropertyName = "PimPalStandardPimResultPointList")]
[JsonSerializable(typeof(List<Gardezo.PimPalClient.StandardRlResult.Point>), TypeInfoPropertyName = "PimPalStandardRlResultPointList")]
[JsonSerializable(typeof(List<Notification>))]
[JsonSerializable(typeof(List<Product>))]
[JsonSerializable(typeof(List<int>))]
[JsonSerializable(typeof(SystemConfiguration))]
[JsonSerializable(typeof(SystemConfiguration.Instrument))]
[JsonSerializable(typeof(SystemConfiguration.InstrumentGroup))]
[JsonSerializable(typeof(TransmitterID))]
[JsonSerializable(typeof(Use))]
[JsonSourceGenerationOptions(
    Converters = new Type[] { },
    NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
    PropertyNameCaseInsensitive = true,
    WriteIndented = true
    )]
[JsonSerializable(typeof(bool))]
[JsonSerializable(typeof(byte))]
[JsonSerializable(typeof(double))]
[JsonSerializable(typeof(int))]
[JsonSerializable(typeof(string))]
[JsonSerializable(typeof(uint))]
internal partial class WellebexBpimSourceGenerationContext : JsonSerializerContext
{
}
