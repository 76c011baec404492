/*
 * Declares a System.Text.Json source-generation context, so the serializer's source generator can
 * emit serialization metadata at compile time for each type listed in a JsonSerializable
 * attribute, and for the types reachable from them. The class is partial and has no body because
 * the generator writes the other part. That part includes a static Default instance and one
 * JsonTypeInfo property per listed type. Callers pass the context, or one of its type-info
 * properties, to JsonSerializer. A type that has no metadata here cannot be handled through this
 * context. The options attribute applies to every listed type at once.
 */
using System;
using System.Collections.Generic;
using Gardezo.BpimCommon;
using Gardezo.BpimCommon.PimPal;
using Gardezo.BpimCommon.Production;
using Gardezo.Platform;
using Gardezo.Platform.Pim;
using Gardezo.PimPalClient;
using System.Text.Encodings.Web;
using System.Text.Unicode;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Wellebex.Bpim;

// The options produce indented output and match property names on read regardless of case. They
// also allow the named floating-point literals, so NaN and the infinities are read and written as
// JSON strings instead of failing. The empty Converters array registers no custom converters.
// TypeInfoPropertyName is needed on the client types because many of them nest a type called
// Point, and by default each would get the same generated property name, as would each List of
// Point. The prefixed names keep every generated property unique. A new nested type or list that
// repeats an existing name needs its own distinct TypeInfoPropertyName.
[JsonSourceGenerationOptions(WriteIndented = true,
    Converters = new Type[] { },
    PropertyNameCaseInsensitive = true,
    NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals)]
[JsonSerializable(typeof(AISGData))]
[JsonSerializable(typeof(AISGModemPowerChannel))]
[JsonSerializable(typeof(bool))]
[JsonSerializable(typeof(byte))]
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
[JsonSerializable(typeof(List<Gardezo.BpimCommon.Notification>))]
[JsonSerializable(typeof(List<Gardezo.Platform.Pim.Product>))]
[JsonSerializable(typeof(List<int>))]
[JsonSerializable(typeof(List<object>))]
[JsonSerializable(typeof(List<string>))]
[JsonSerializable(typeof(Gardezo.BpimCommon.InstrumentConfiguration))]
[JsonSerializable(typeof(Gardezo.BpimCommon.InstrumentGroupConfiguration))]
[JsonSerializable(typeof(Gardezo.BpimCommon.InstrumentGroupMode))]
[JsonSerializable(typeof(Gardezo.BpimCommon.GroupPollData))]
[JsonSerializable(typeof(Gardezo.BpimCommon.Production.Metadata))]
[JsonSerializable(typeof(Gardezo.BpimCommon.ModeConfiguration))]
[JsonSerializable(typeof(Gardezo.BpimCommon.ModeConfigurationResult))]
[JsonSerializable(typeof(Gardezo.BpimCommon.ModeId))]
[JsonSerializable(typeof(Dictionary<ModeId, MeasurementData>))]
[JsonSerializable(typeof(Gardezo.BpimCommon.Notification))]
[JsonSerializable(typeof(Gardezo.BpimCommon.PollData))]
[JsonSerializable(typeof(Gardezo.BpimCommon.PimPal.CalibrationState))]
[JsonSerializable(typeof(Gardezo.BpimCommon.Production.ProductionState))]
[JsonSerializable(typeof(Gardezo.BpimCommon.Production.ResultEventArgs))]
[JsonSerializable(typeof(Gardezo.BpimCommon.Production.StepConfiguration))]
[JsonSerializable(typeof(Gardezo.BpimCommon.Production.StepEvent))]
[JsonSerializable(typeof(Dictionary<FrontPort, Dictionary<CalStepId, PimPalStep>>))]
[JsonSerializable(typeof(Dictionary<FrontPort, List<Sweep>>))]
[JsonSerializable(typeof(Gardezo.BpimCommon.PimPal.CalStepId))]
[JsonSerializable(typeof(Gardezo.Platform.Pim.FrontPort))]
[JsonSerializable(typeof(Gardezo.BpimCommon.Production.TestResult))]
[JsonSerializable(typeof(Gardezo.BpimCommon.Production.TestStepEvent))]
[JsonSerializable(typeof(Gardezo.BpimCommon.PimPal.StepProgressEventArgs))]
[JsonSerializable(typeof(Gardezo.BpimCommon.PimPal.StepsUpdatedEventArgs))]
[JsonSerializable(typeof(Gardezo.BpimCommon.SystemConfiguration))]
[JsonSerializable(typeof(Gardezo.BpimCommon.SystemConfiguration.Instrument))]
[JsonSerializable(typeof(Gardezo.BpimCommon.SystemConfiguration.InstrumentGroup))]
[JsonSerializable(typeof(Gardezo.Platform.Pim.TransmitterID))]
[JsonSerializable(typeof(Gardezo.BpimCommon.Use))]
[JsonSerializable(typeof(Dictionary<int, int>))]
[JsonSerializable(typeof(int))]
[JsonSerializable(typeof(string))]
[JsonSerializable(typeof(double))]
[JsonSerializable(typeof(uint))]
[JsonSerializable(typeof(DateTime))]
internal partial class WellebexBpimSourceGenerationContext : JsonSerializerContext
{
}
