/*
 * Supplies compile-time System.Text.Json metadata for the types the application serializes. The
 * source generator reads each JsonSerializable attribute and emits a typed JsonTypeInfo property
 * on this partial class, along with the types reachable from it, so JsonSerializer can be given
 * this context instead of inspecting types by reflection at run time. The PimPal, PimPalClient and
 * Production aliases pick which namespace a listed type comes from. Several PimPalClient result
 * classes each nest a type called Point, and the generator would name their properties and their
 * List properties identically. Each such entry therefore sets TypeInfoPropertyName to a name
 * prefixed with its owning class.
 */
using Gardezo.BpimCommon;
using Gardezo.BpimCommon.PimPal;
using Gardezo.BpimCommon.Production;
using Gardezo.Platform;
using Gardezo.Platform.Pim;
using Gardezo.PimPalClient;
using System.Text.Json.Serialization;
using PimPal = Gardezo.BpimCommon.PimPal;
using PimPalClient = Gardezo.PimPalClient;
using Production = Gardezo.BpimCommon.Production;

namespace Wellebex.Bpim;

// These options apply to every type in the context. AllowNamedFloatingPointLiterals writes
// double.NaN and the infinities as the JSON strings "NaN", "Infinity" and "-Infinity" and reads
// them back; without it, serializing a NaN measurement throws. PropertyNameCaseInsensitive lets
// incoming property names match whatever their casing, so "frontPort" and "FrontPort" bind to the
// same member. WriteIndented produces multi-line output, at the cost of larger payloads. The empty
// Converters array adds no custom converters. A type handed to the serializer as the top-level
// value through this context needs its own entry below, or the context has no metadata to return
// for it.
[JsonSourceGenerationOptions(
    // To be able to serialise Double.NaN values:
    NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,

    Converters = [],

    PropertyNameCaseInsensitive = true,

    WriteIndented = true)
]
[JsonSerializable(typeof(List<Notification>))]
[JsonSerializable(typeof(AISGData))]
[JsonSerializable(typeof(AISGModemPowerChannel))]
[JsonSerializable(typeof(DateTime))]
[JsonSerializable(typeof(Dictionary<FrontPort, Dictionary<CalStepId, PimPalStep>>))]
[JsonSerializable(typeof(Dictionary<FrontPort, List<Sweep>>))]
[JsonSerializable(typeof(Dictionary<ModeId, MeasurementData>))]
[JsonSerializable(typeof(Dictionary<int, int>))]
[JsonSerializable(typeof(FrontPort))]
[JsonSerializable(typeof(GroupPollData))]
[JsonSerializable(typeof(InstrumentConfiguration))]
[JsonSerializable(typeof(InstrumentGroupConfiguration))]
[JsonSerializable(typeof(InstrumentGroupMode))]
[JsonSerializable(typeof(List<PimPalClient.AnalyserBandpassResult.Point>), TypeInfoPropertyName = "PimPalAnalyserBandpassResultPointList")]
[JsonSerializable(typeof(List<PimPalClient.CharacterisationConfiguration.Point>), TypeInfoPropertyName = "PimPalCharacterisationConfigurationPointList")]
[JsonSerializable(typeof(List<PimPalClient.DtfResult.Point>), TypeInfoPropertyName = "PimPalDtfResultPointList")]
[JsonSerializable(typeof(List<PimPalClient.DtpResult.Point>), TypeInfoPropertyName = "PimPalDtpResultPointList")]
[JsonSerializable(typeof(List<int>))]
[JsonSerializable(typeof(List<PimPalClient.NoiseFloorResult.Point>), TypeInfoPropertyName = "PimPalNoiseFloorResultPointList")]
[JsonSerializable(typeof(List<object>))]
[JsonSerializable(typeof(List<Product>))]
[JsonSerializable(typeof(Production.Metadata))]
[JsonSerializable(typeof(List<PimPalClient.ResidualPimResult.Point>), TypeInfoPropertyName = "PimPalResidualPimResultPointList")]
[JsonSerializable(typeof(List<PimPalClient.RtfPimBandpassResult.Point>), TypeInfoPropertyName = "PimPalRtfPimBandpassResultPointList")]
[JsonSerializable(typeof(List<PimPalClient.RtfRlBandpassResult.Point>), TypeInfoPropertyName = "PimPalRtfRlBandpassResultPointList")]
[JsonSerializable(typeof(List<PimPalClient.StandardPimResult.Point>), TypeInfoPropertyName = "PimPalStandardPimResultPointList")]
[JsonSerializable(typeof(List<PimPalClient.StandardRlResult.Point>), TypeInfoPropertyName = "PimPalStandardRlResultPointList")]
[JsonSerializable(typeof(List<string>))]
[JsonSerializable(typeof(ModeConfiguration))]
[JsonSerializable(typeof(ModeConfigurationResult))]
[JsonSerializable(typeof(ModeId))]
[JsonSerializable(typeof(Notification))]
[JsonSerializable(typeof(PimPalClient.AnalyserBandpassResult), TypeInfoPropertyName = "PimPalAnalyserBandpassResult")]
[JsonSerializable(typeof(PimPalClient.AnalyserBandpassResult.Point), TypeInfoPropertyName = "PimPalAnalyserBandpassResultPoint")]
[JsonSerializable(typeof(PimPal.CalibrationState))]
[JsonSerializable(typeof(PimPal.CalStepId))]
[JsonSerializable(typeof(PimPalClient.CharacterisationConfiguration.Band), TypeInfoPropertyName = "PimPalCharacterisationConfigurationBand")]
[JsonSerializable(typeof(PimPalClient.CharacterisationConfiguration.Point), TypeInfoPropertyName = "PimPalCharacterisationConfigurationPoint")]
[JsonSerializable(typeof(PimPalClient.DtfResult), TypeInfoPropertyName = "PimPalDtfResult")]
[JsonSerializable(typeof(PimPalClient.DtfResult.Point), TypeInfoPropertyName = "PimPalDtfResultPoint")]
[JsonSerializable(typeof(PimPalClient.DtpResult), TypeInfoPropertyName = "PimPalDtpResult")]
[JsonSerializable(typeof(PimPalClient.DtpResult.Point), TypeInfoPropertyName = "PimPalDtpResultPoint")]
[JsonSerializable(typeof(PimPalClient.NoiseFloorResult), TypeInfoPropertyName = "PimPalNoiseFloorResult")]
[JsonSerializable(typeof(PimPalClient.NoiseFloorResult.Point), TypeInfoPropertyName = "PimPalNoiseFloorResultPoint")]
[JsonSerializable(typeof(PimPalClient.ResidualPimResult), TypeInfoPropertyName = "PimPalResidualPimResult")]
[JsonSerializable(typeof(PimPalClient.ResidualPimResult.Point), TypeInfoPropertyName = "PimPalResidualPimResultPoint")]
[JsonSerializable(typeof(PimPalClient.RtfPimBandpassResult), TypeInfoPropertyName = "PimPalRtfPimBandpassResult")]
[JsonSerializable(typeof(PimPalClient.RtfPimBandpassResult.Point), TypeInfoPropertyName = "PimPalRtfPimBandpassResultPoint")]
[JsonSerializable(typeof(PimPalClient.RtfRlBandpassResult), TypeInfoPropertyName = "PimPalRtfRlBandpassResult")]
[JsonSerializable(typeof(PimPalClient.RtfRlBandpassResult.Point), TypeInfoPropertyName = "PimPalRtfRlBandpassResultPoint")]
[JsonSerializable(typeof(PimPalClient.StandardPimResult), TypeInfoPropertyName = "PimPalStandardPimResult")]
[JsonSerializable(typeof(PimPalClient.StandardPimResult.Point), TypeInfoPropertyName = "PimPalStandardPimResultPoint")]
[JsonSerializable(typeof(PimPalClient.StandardRlResult), TypeInfoPropertyName = "PimPalStandardRlResult")]
[JsonSerializable(typeof(PimPalClient.StandardRlResult.Point), TypeInfoPropertyName = "PimPalStandardRlResultPoint")]
[JsonSerializable(typeof(PimPal.StepProgressEventArgs))]
[JsonSerializable(typeof(PimPal.StepsUpdatedEventArgs))]
[JsonSerializable(typeof(PimPalClient.CharacterisationConfiguration), TypeInfoPropertyName = "PimPalCharacterisationConfiguration")]
[JsonSerializable(typeof(PimPalClient.Sweep))]
[JsonSerializable(typeof(PimPalClient.SweepProgressEventArgs))]
[JsonSerializable(typeof(PimPalClient.SweepResultEventArgs))]
[JsonSerializable(typeof(PimPalClient.SweepType))]
[JsonSerializable(typeof(PimPalClient.Verification))]
[JsonSerializable(typeof(PollData))]
[JsonSerializable(typeof(Production.ProductionState))]
[JsonSerializable(typeof(Production.ResultEventArgs))]
[JsonSerializable(typeof(Production.StepConfiguration))]
[JsonSerializable(typeof(Production.StepEvent))]
[JsonSerializable(typeof(Gardezo.Platform.Range))]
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
