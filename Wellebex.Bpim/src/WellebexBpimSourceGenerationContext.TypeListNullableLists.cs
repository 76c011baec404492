/*
 * Declares the System.Text.Json source-generation context for this assembly. The serialization
 * source generator reads the attributes on the partial class below and emits a JsonTypeInfo
 * property for each listed type, so callers can pass WellebexBpimSourceGenerationContext.Default,
 * or one of its typed properties, to JsonSerializer instead of relying on runtime reflection. Only
 * the listed types, and the types the generator reaches through their members, get generated
 * metadata. Adding a new serialized type therefore means adding another JsonSerializable attribute
 * here. The using alias makes the TransmitterID attribute refer to the Gardezo.Platform.Pim type.
 */
using System.Text.Json.Serialization;
using Gardezo.BpimCommon;
using Gardezo.BpimCommon.PimPal;
using Gardezo.BpimCommon.Production;
using Gardezo.PimPalClient;
using Gardezo.Platform.Pim;
using Gardezo.Platform;
using TransmitterID = Gardezo.Platform.Pim.TransmitterID;

namespace Wellebex.Bpim;

// These options apply to every type in this context. Property names are matched case-insensitively
// when reading, and output is indented. AllowNamedFloatingPointLiterals reads and writes the
// strings "NaN", "Infinity" and "-Infinity" for double values, such as a sweep point with no
// measurement; without it, serializing a non-finite double throws. The Converters array is empty,
// so no custom converters are registered. The TypeInfoPropertyName arguments give the generated
// properties distinct names, such as PimPalDtfResultPoint and PimPalNoiseFloorResultPoint. Without
// them, the nested Point types of the result classes would all default to the same property name.
[JsonSourceGenerationOptions(
	PropertyNameCaseInsensitive = true,
	WriteIndented = true,
	NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
	Converters = new Type[]
	{
	}
)]
[JsonSerializable(typeof(string))]
[JsonSerializable(typeof(bool))]
[JsonSerializable(typeof(byte))]
[JsonSerializable(typeof(uint))]
[JsonSerializable(typeof(int))]
[JsonSerializable(typeof(double))]
[JsonSerializable(typeof(SystemConfiguration))]
[JsonSerializable(typeof(SystemConfiguration.InstrumentGroup))]
[JsonSerializable(typeof(SystemConfiguration.Instrument))]
[JsonSerializable(typeof(ModeId))]
[JsonSerializable(typeof(InstrumentConfiguration))]
[JsonSerializable(typeof(Gardezo.Platform.Range))]
[JsonSerializable(typeof(Gardezo.BpimCommon.Production.Metadata))]
[JsonSerializable(typeof(DateTime))]
[JsonSerializable(typeof(List<string?>))]
[JsonSerializable(typeof(List<object?>))]
[JsonSerializable(typeof(List<int>))]
[JsonSerializable(typeof(List<Product>))]
[JsonSerializable(typeof(List<Notification>))]
[JsonSerializable(typeof(Notification))]
[JsonSerializable(typeof(PollData))]
[JsonSerializable(typeof(GroupPollData))]
[JsonSerializable(typeof(AISGModemPowerChannel))]
[JsonSerializable(typeof(AISGData))]
[JsonSerializable(typeof(Dictionary<FrontPort, List<Sweep>>))]
[JsonSerializable(typeof(Dictionary<ModeId, MeasurementData>))]
[JsonSerializable(typeof(ModeConfigurationResult))]
[JsonSerializable(typeof(TestStepEvent))]
[JsonSerializable(typeof(global::Gardezo.BpimCommon.Production.StepEvent))]
[JsonSerializable(typeof(TestResult))]
[JsonSerializable(typeof(ProductionState))]
[JsonSerializable(typeof(StepConfiguration))]
[JsonSerializable(typeof(ResultEventArgs))]
[JsonSerializable(typeof(CalibrationState))]
[JsonSerializable(typeof(CalStepId))]
[JsonSerializable(typeof(StepProgressEventArgs))]
[JsonSerializable(typeof(StepsUpdatedEventArgs))]
[JsonSerializable(typeof(SweepType))]
[JsonSerializable(typeof(SweepProgressEventArgs))]
[JsonSerializable(typeof(SweepResultEventArgs))]
[JsonSerializable(typeof(Sweep))]
[JsonSerializable(typeof(Verification))]
[JsonSerializable(typeof(Dictionary<FrontPort, Dictionary<CalStepId, PimPalStep>>))]
[JsonSerializable(typeof(Dictionary<int, int>))]
// Transmission result types
[JsonSerializable(typeof(StandardPimResult), TypeInfoPropertyName = "PimPalStandardPimResult")]
[JsonSerializable(typeof(StandardPimResult.Point), TypeInfoPropertyName = "PimPalStandardPimResultPoint")]
[JsonSerializable(typeof(List<StandardPimResult.Point>), TypeInfoPropertyName = "PimPalStandardPimResultPointList")]
[JsonSerializable(typeof(StandardRlResult), TypeInfoPropertyName = "PimPalStandardRlResult")]
[JsonSerializable(typeof(StandardRlResult.Point), TypeInfoPropertyName = "PimPalStandardRlResultPoint")]
[JsonSerializable(typeof(List<StandardRlResult.Point>), TypeInfoPropertyName = "PimPalStandardRlResultPointList")]
[JsonSerializable(typeof(RtfPimBandpassResult), TypeInfoPropertyName = "PimPalRtfPimBandpassResult")]
[JsonSerializable(typeof(RtfPimBandpassResult.Point), TypeInfoPropertyName = "PimPalRtfPimBandpassResultPoint")]
[JsonSerializable(typeof(List<RtfPimBandpassResult.Point>), TypeInfoPropertyName = "PimPalRtfPimBandpassResultPointList")]
[JsonSerializable(typeof(RtfRlBandpassResult), TypeInfoPropertyName = "PimPalRtfRlBandpassResult")]
[JsonSerializable(typeof(RtfRlBandpassResult.Point), TypeInfoPropertyName = "PimPalRtfRlBandpassResultPoint")]
[JsonSerializable(typeof(List<RtfRlBandpassResult.Point>), TypeInfoPropertyName = "PimPalRtfRlBandpassResultPointList")]
[JsonSerializable(typeof(NoiseFloorResult), TypeInfoPropertyName = "PimPalNoiseFloorResult")]
[JsonSerializable(typeof(NoiseFloorResult.Point), TypeInfoPropertyName = "PimPalNoiseFloorResultPoint")]
[JsonSerializable(typeof(List<NoiseFloorResult.Point>), TypeInfoPropertyName = "PimPalNoiseFloorResultPointList")]
[JsonSerializable(typeof(ResidualPimResult), TypeInfoPropertyName = "PimPalResidualPimResult")]
[JsonSerializable(typeof(ResidualPimResult.Point), TypeInfoPropertyName = "PimPalResidualPimResultPoint")]
[JsonSerializable(typeof(List<ResidualPimResult.Point>), TypeInfoPropertyName = "PimPalResidualPimResultPointList")]
[JsonSerializable(typeof(AnalyserBandpassResult), TypeInfoPropertyName = "PimPalAnalyserBandpassResult")]
[JsonSerializable(typeof(AnalyserBandpassResult.Point), TypeInfoPropertyName = "PimPalAnalyserBandpassResultPoint")]
[JsonSerializable(typeof(List<AnalyserBandpassResult.Point>), TypeInfoPropertyName = "PimPalAnalyserBandpassResultPointList")]
[JsonSerializable(typeof(DtfResult), TypeInfoPropertyName = "PimPalDtfResult")]
[JsonSerializable(typeof(DtfResult.Point), TypeInfoPropertyName = "PimPalDtfResultPoint")]
[JsonSerializable(typeof(List<DtfResult.Point>), TypeInfoPropertyName = "PimPalDtfResultPointList")]
[JsonSerializable(typeof(DtpResult), TypeInfoPropertyName = "PimPalDtpResult")]
[JsonSerializable(typeof(DtpResult.Point), TypeInfoPropertyName = "PimPalDtpResultPoint")]
[JsonSerializable(typeof(List<DtpResult.Point>), TypeInfoPropertyName = "PimPalDtpResultPointList")]
[JsonSerializable(typeof(CharacterisationConfiguration), TypeInfoPropertyName = "PimPalCharacterisationConfiguration")]
[JsonSerializable(typeof(CharacterisationConfiguration.Band), TypeInfoPropertyName = "PimPalCharacterisationConfigurationBand")]
[JsonSerializable(typeof(CharacterisationConfiguration.Point), TypeInfoPropertyName = "PimPalCharacterisationConfigurationPoint")]
[JsonSerializable(typeof(List<CharacterisationConfiguration.Point>), TypeInfoPropertyName = "PimPalCharacterisationConfigurationPointList")]
[JsonSerializable(typeof(InstrumentGroupConfiguration))]
[JsonSerializable(typeof(InstrumentGroupMode))]
[JsonSerializable(typeof(FrontPort))]
[JsonSerializable(typeof(TransmitterID))]
[JsonSerializable(typeof(Gardezo.BpimCommon.Use))]
[JsonSerializable(typeof(ModeConfiguration))]
internal partial class WellebexBpimSourceGenerationContext : JsonSerializerContext
{
}
