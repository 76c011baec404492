/*
 * Registers types with the System.Text.Json source generator, which emits their serialization
 * metadata at build time and fills in the empty partial context class at the end. Code can then
 * serialize and deserialize the listed types through this context without runtime reflection.
 * Values are looked up by type in this context, so a type missing from the attribute list has no
 * metadata here. The aliases let the attributes refer to the client and platform types without
 * full namespaces: Bounds is Gardezo.Platform.Range, and PimPalClient, Platform and Production
 * stand for their namespaces.
 */
namespace Wellebex.Bpim;

using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

using Gardezo.BpimCommon;
using Gardezo.BpimCommon.PimPal;
using Gardezo.BpimCommon.Production;
using Gardezo.Platform.Pim;
using Production = Gardezo.BpimCommon.Production;

using PimPalClient = Gardezo.PimPalClient;
using Platform = Gardezo.Platform;
using Bounds = Gardezo.Platform.Range;

// These options apply to every type registered below. Output is indented, and property names match
// without regard to case on reading. Floating-point values may be written and read as the strings
// "NaN", "Infinity" and "-Infinity". The converter list is empty. Several PimPalClient result
// types each nest a type named Point. TypeInfoPropertyName gives each registration of these types
// its own generated property name, such as PimPalDtfResultPoint, so the generated members do not
// collide. The region directives only group the attributes and have no effect on the generator.
[JsonSourceGenerationOptions(
    WriteIndented = true,
    PropertyNameCaseInsensitive = true,
    NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
    Converters = new Type[]{})]
#region Standard Generator Types
[JsonSerializable(typeof(int))]
[JsonSerializable(typeof(bool))]
[JsonSerializable(typeof(byte))]
[JsonSerializable(typeof(uint))]
[JsonSerializable(typeof(double))]
[JsonSerializable(typeof(string))]
[JsonSerializable(typeof(List<int>))]
[JsonSerializable(typeof(List<string>))]
[JsonSerializable(typeof(List<object>))]
#endregion

#region Bpim Notifications
[JsonSerializable(typeof(Notification))]
[JsonSerializable(typeof(List<Notification>))]
#endregion

#region Bpim Core
[JsonSerializable(typeof(List<Product>))]
[JsonSerializable(typeof(SystemConfiguration))]
[JsonSerializable(typeof(InstrumentConfiguration))]
[JsonSerializable(typeof(InstrumentGroupConfiguration))]
[JsonSerializable(typeof(TransmitterID))]
[JsonSerializable(typeof(Bounds))]
[JsonSerializable(typeof(FrontPort))]
[JsonSerializable(typeof(Use))]
#endregion 

#region AIGS
[JsonSerializable(typeof(AISGModemPowerChannel))]
[JsonSerializable(typeof(AISGData))]
#endregion

#region Production Notifications
[JsonSerializable(typeof(Metadata))]
[JsonSerializable(typeof(ProductionState))]
[JsonSerializable(typeof(ResultEventArgs))]
[JsonSerializable(typeof(StepConfiguration))]
[JsonSerializable(typeof(StepEvent))]
[JsonSerializable(typeof(TestStepEvent))]
[JsonSerializable(typeof(TestResult))]
#endregion

#region Modes

[JsonSerializable(typeof(InstrumentGroupMode))]
[JsonSerializable(typeof(ModeConfigurationResult))]
[JsonSerializable(typeof(ModeConfiguration))]
[JsonSerializable(typeof(ModeId))]
[JsonSerializable(typeof(Dictionary<ModeId, MeasurementData>))]
[JsonSerializable(typeof(Dictionary<FrontPort, List<PimPalClient.Sweep>>))]

[JsonSerializable(typeof(Dictionary<FrontPort, Dictionary<CalStepId, PimPalStep>>))]
#endregion

#region Interference hunt
[JsonSerializable(typeof(Dictionary<int, int>))]
#endregion

#region JSon output

[JsonSerializable(typeof(SystemConfiguration.InstrumentGroup))]
[JsonSerializable(typeof(SystemConfiguration.Instrument))]
[JsonSerializable(typeof(PollData))]
[JsonSerializable(typeof(GroupPollData))]
#endregion

#region Events from this library
[JsonSerializable(typeof(StepsUpdatedEventArgs))]
[JsonSerializable(typeof(StepProgressEventArgs))]
[JsonSerializable(typeof(CalStepId))]
[JsonSerializable(typeof(CalibrationState))]
[JsonSerializable(typeof(DateTime))]
#endregion

#region Events to this library
[JsonSerializable(typeof(PimPalClient.SweepProgressEventArgs))]
[JsonSerializable(typeof(PimPalClient.SweepResultEventArgs))]
[JsonSerializable(typeof(PimPalClient.Verification))]
[JsonSerializable(typeof(PimPalClient.SweepType))]
[JsonSerializable(typeof(PimPalClient.ResidualPimResult), TypeInfoPropertyName = "PimPalResidualPimResult")]
[JsonSerializable(typeof(List<PimPalClient.ResidualPimResult.Point>), TypeInfoPropertyName = "PimPalResidualPimResultPointList")]
[JsonSerializable(typeof(PimPalClient.ResidualPimResult.Point), TypeInfoPropertyName = "PimPalResidualPimResultPoint")]

[JsonSerializable(typeof(PimPalClient.DtfResult), TypeInfoPropertyName = "PimPalDtfResult")]
[JsonSerializable(typeof(List<PimPalClient.DtfResult.Point>), TypeInfoPropertyName = "PimPalDtfResultPointList")]
[JsonSerializable(typeof(PimPalClient.DtfResult.Point), TypeInfoPropertyName = "PimPalDtfResultPoint")]

[JsonSerializable(typeof(PimPalClient.DtpResult), TypeInfoPropertyName = "PimPalDtpResult")]
[JsonSerializable(typeof(List<PimPalClient.DtpResult.Point>), TypeInfoPropertyName = "PimPalDtpResultPointList")]
[JsonSerializable(typeof(PimPalClient.DtpResult.Point), TypeInfoPropertyName = "PimPalDtpResultPoint")]

[JsonSerializable(typeof(PimPalClient.NoiseFloorResult), TypeInfoPropertyName = "PimPalNoiseFloorResult")]
[JsonSerializable(typeof(List<PimPalClient.NoiseFloorResult.Point>), TypeInfoPropertyName = "PimPalNoiseFloorResultPointList")]
[JsonSerializable(typeof(PimPalClient.NoiseFloorResult.Point), TypeInfoPropertyName = "PimPalNoiseFloorResultPoint")]

[JsonSerializable(typeof(PimPalClient.CharacterisationConfiguration), TypeInfoPropertyName = "PimPalCharacterisationConfiguration")]
[JsonSerializable(typeof(List<PimPalClient.CharacterisationConfiguration.Point>), TypeInfoPropertyName = "PimPalCharacterisationConfigurationPointList")]
[JsonSerializable(typeof(PimPalClient.CharacterisationConfiguration.Point), TypeInfoPropertyName = "PimPalCharacterisationConfigurationPoint")]
[JsonSerializable(typeof(PimPalClient.CharacterisationConfiguration.Band), TypeInfoPropertyName = "PimPalCharacterisationConfigurationBand")]

[JsonSerializable(typeof(PimPalClient.AnalyserBandpassResult), TypeInfoPropertyName = "PimPalAnalyserBandpassResult")]
[JsonSerializable(typeof(List<PimPalClient.AnalyserBandpassResult.Point>), TypeInfoPropertyName = "PimPalAnalyserBandpassResultPointList")]
[JsonSerializable(typeof(PimPalClient.AnalyserBandpassResult.Point), TypeInfoPropertyName = "PimPalAnalyserBandpassResultPoint")]

[JsonSerializable(typeof(PimPalClient.StandardPimResult), TypeInfoPropertyName = "PimPalStandardPimResult")]
[JsonSerializable(typeof(List<PimPalClient.StandardPimResult.Point>), TypeInfoPropertyName = "PimPalStandardPimResultPointList")]
[JsonSerializable(typeof(PimPalClient.StandardPimResult.Point), TypeInfoPropertyName = "PimPalStandardPimResultPoint")]

[JsonSerializable(typeof(PimPalClient.StandardRlResult), TypeInfoPropertyName = "PimPalStandardRlResult")]
[JsonSerializable(typeof(List<PimPalClient.StandardRlResult.Point>), TypeInfoPropertyName = "PimPalStandardRlResultPointList")]
[JsonSerializable(typeof(PimPalClient.StandardRlResult.Point), TypeInfoPropertyName = "PimPalStandardRlResultPoint")]

[JsonSerializable(typeof(PimPalClient.RtfPimBandpassResult), TypeInfoPropertyName = "PimPalRtfPimBandpassResult")]
[JsonSerializable(typeof(List<PimPalClient.RtfPimBandpassResult.Point>), TypeInfoPropertyName = "PimPalRtfPimBandpassResultPointList")]
[JsonSerializable(typeof(PimPalClient.RtfPimBandpassResult.Point), TypeInfoPropertyName = "PimPalRtfPimBandpassResultPoint")]

[JsonSerializable(typeof(PimPalClient.RtfRlBandpassResult), TypeInfoPropertyName = "PimPalRtfRlBandpassResult")]
[JsonSerializable(typeof(List<PimPalClient.RtfRlBandpassResult.Point>), TypeInfoPropertyName = "PimPalRtfRlBandpassResultPointList")]
[JsonSerializable(typeof(PimPalClient.RtfRlBandpassResult.Point), TypeInfoPropertyName = "PimPalRtfRlBandpassResultPoint")]

[JsonSerializable(typeof(PimPalClient.Sweep))]
#endregion

internal partial class WellebexBpimSourceGenerationContext : JsonSerializerContext {
    }
