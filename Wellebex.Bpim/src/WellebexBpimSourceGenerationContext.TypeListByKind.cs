/*
 * Declares a System.Text.Json source-generation context, so that serializer metadata for the
 * listed types is produced at compile time instead of being discovered by reflection at run time.
 * The attributes below are the whole input: the generator reads them and writes the other partial
 * half of the class, with one JsonTypeInfo property per listed type. Callers pass those
 * properties, or the context itself, to JsonSerializer. A type that is neither listed nor
 * reachable through a listed type's members has no metadata here. Every type passed to the context
 * has to be added to this list.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Gardezo.BpimCommon;
using Gardezo.BpimCommon.Production;
using Gardezo.PimPalClient;

namespace Wellebex.Bpim;

// These options are baked into the generated metadata and hold for every type listed. With
// AllowNamedFloatingPointLiterals, NaN and the infinities are written and read as the JSON strings
// "NaN", "Infinity" and "-Infinity" rather than failing. PropertyNameCaseInsensitive lets a
// property such as "modeid" bind to ModeId when reading. WriteIndented makes the output
// pretty-printed. The TypeInfoPropertyName values further down give each nested Point type, and
// each list of them, its own property name. Without them, names built from the type alone, such as
// Point or ListPoint, would be the same across the result classes.
[JsonSourceGenerationOptions(
    NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
    PropertyNameCaseInsensitive = true,
    WriteIndented = true)]

// Enums
[JsonSerializable(typeof(InstrumentGroupMode))]
// Classes
[JsonSerializable(typeof(ModeConfigurationResult))]
[JsonSerializable(typeof(PollData))]
[JsonSerializable(typeof(Notification))]
[JsonSerializable(typeof(SystemConfiguration))]
[JsonSerializable(typeof(ModeId))]
[JsonSerializable(typeof(ModeConfiguration))]
[JsonSerializable(typeof(SystemConfiguration.Instrument))]
[JsonSerializable(typeof(SystemConfiguration.InstrumentGroup))]
[JsonSerializable(typeof(GroupPollData))]
[JsonSerializable(typeof(DateTime))]
[JsonSerializable(typeof(Use))]
[JsonSerializable(typeof(Gardezo.Platform.Pim.TransmitterID))]
[JsonSerializable(typeof(Gardezo.Platform.Pim.FrontPort))]
[JsonSerializable(typeof(StepConfiguration))]
[JsonSerializable(typeof(ResultEventArgs))]
[JsonSerializable(typeof(StepEvent))]
[JsonSerializable(typeof(ProductionState))]
[JsonSerializable(typeof(Gardezo.BpimCommon.Production.Metadata))]
[JsonSerializable(typeof(TestStepEvent))]
[JsonSerializable(typeof(TestResult))]
[JsonSerializable(typeof(InstrumentConfiguration))]
[JsonSerializable(typeof(InstrumentGroupConfiguration))]
[JsonSerializable(typeof(AISGData))]
[JsonSerializable(typeof(AISGModemPowerChannel))]
[JsonSerializable(typeof(Gardezo.BpimCommon.PimPal.CalStepId))]
[JsonSerializable(typeof(Gardezo.BpimCommon.PimPal.StepProgressEventArgs))]
[JsonSerializable(typeof(Gardezo.BpimCommon.PimPal.StepsUpdatedEventArgs))]
[JsonSerializable(typeof(Gardezo.BpimCommon.PimPal.CalibrationState))]
[JsonSerializable(typeof(Gardezo.PimPalClient.SweepProgressEventArgs))]
[JsonSerializable(typeof(Gardezo.PimPalClient.SweepResultEventArgs))]
[JsonSerializable(typeof(Gardezo.PimPalClient.NoiseFloorResult), TypeInfoPropertyName = "PimPalNoiseFloorResult")]
[JsonSerializable(typeof(Gardezo.PimPalClient.NoiseFloorResult.Point), TypeInfoPropertyName = "PimPalNoiseFloorResultPoint")]
[JsonSerializable(typeof(Gardezo.PimPalClient.AnalyserBandpassResult), TypeInfoPropertyName = "PimPalAnalyserBandpassResult")]
[JsonSerializable(typeof(Gardezo.PimPalClient.AnalyserBandpassResult.Point), TypeInfoPropertyName = "PimPalAnalyserBandpassResultPoint")]
[JsonSerializable(typeof(Gardezo.PimPalClient.CharacterisationConfiguration), TypeInfoPropertyName = "PimPalCharacterisationConfiguration")]
[JsonSerializable(typeof(Gardezo.PimPalClient.CharacterisationConfiguration.Band), TypeInfoPropertyName = "PimPalCharacterisationConfigurationBand")]
[JsonSerializable(typeof(Gardezo.PimPalClient.CharacterisationConfiguration.Point), TypeInfoPropertyName = "PimPalCharacterisationConfigurationPoint")]
[JsonSerializable(typeof(Gardezo.PimPalClient.DtfResult), TypeInfoPropertyName = "PimPalDtfResult")]
[JsonSerializable(typeof(Gardezo.PimPalClient.DtfResult.Point), TypeInfoPropertyName = "PimPalDtfResultPoint")]
[JsonSerializable(typeof(Gardezo.PimPalClient.DtpResult), TypeInfoPropertyName = "PimPalDtpResult")]
[JsonSerializable(typeof(Gardezo.PimPalClient.DtpResult.Point), TypeInfoPropertyName = "PimPalDtpResultPoint")]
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
[JsonSerializable(typeof(Gardezo.PimPalClient.SweepType))]
[JsonSerializable(typeof(Gardezo.PimPalClient.Verification))]
[JsonSerializable(typeof(Gardezo.Platform.Range))]
[JsonSerializable(typeof(List<Gardezo.BpimCommon.Notification>))]
[JsonSerializable(typeof(List<Gardezo.Platform.Pim.Product>))]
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
[JsonSerializable(typeof(Dictionary<Gardezo.Platform.Pim.FrontPort, Dictionary<Gardezo.BpimCommon.PimPal.CalStepId, Gardezo.BpimCommon.PimPal.PimPalStep>>))]
[JsonSerializable(typeof(Dictionary<Gardezo.Platform.Pim.FrontPort, List<Gardezo.PimPalClient.Sweep>>))]
[JsonSerializable(typeof(Dictionary<Gardezo.BpimCommon.ModeId, Gardezo.BpimCommon.MeasurementData>))]

// primitives etc
[JsonSerializable(typeof(List<int>))]
[JsonSerializable(typeof(List<object>))]
[JsonSerializable(typeof(List<string>))]
[JsonSerializable(typeof(Dictionary<int, int>))]
[JsonSerializable(typeof(uint))]
[JsonSerializable(typeof(int))]
[JsonSerializable(typeof(double))]
[JsonSerializable(typeof(bool))]
[JsonSerializable(typeof(byte))]
[JsonSerializable(typeof(string))]
internal partial class WellebexBpimSourceGenerationContext : JsonSerializerContext;
