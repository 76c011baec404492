using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Gardezo.BpimCommon;
using Gardezo.BpimCommon.Production;
using Gardezo.Platform.Pim;
using Gardezo.PimPalClient;
using PimPal = Gardezo.BpimCommon.PimPal;


namespace Wellebex.Bpim;

// These options are fixed into the generated metadata. PropertyNameCaseInsensitive lets a JSON key
// such as "startfrequency" bind to a property named StartFrequency when reading. WriteIndented
// makes the written output multi-line. AllowNamedFloatingPointLiterals reads and writes NaN,
// Infinity and -Infinity as the JSON strings "NaN", "Infinity" and "-Infinity", because JSON
// numbers cannot hold these values. The TypeInfoPropertyName values below give each generated
// property a unique name. Several result classes each nest a type called Point, and
// nameof(List<T>) gives only "List". For example, List<DtfResult.Point> becomes the property
// PimPalDtfResultPointList, while DtfResult.Point becomes PimPalDtfResultPoint.
[JsonSourceGenerationOptions(
	PropertyNameCaseInsensitive = true,
	WriteIndented = true,
	NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,

	Converters=[])]
// PIM Analyzer
[JsonSerializable(typeof(Sweep))]
[JsonSerializable(typeof(SweepResultEventArgs))]
[JsonSerializable(typeof(SweepProgressEventArgs))]
[JsonSerializable(typeof(AnalyserBandpassResult), TypeInfoPropertyName = "PimPal" + nameof(AnalyserBandpassResult))]
[JsonSerializable(typeof(AnalyserBandpassResult.Point), TypeInfoPropertyName = "PimPal" + nameof(AnalyserBandpassResult) + nameof(AnalyserBandpassResult.Point))]
[JsonSerializable(typeof(CharacterisationConfiguration), TypeInfoPropertyName = "PimPal" + nameof(CharacterisationConfiguration))]
[JsonSerializable(typeof(CharacterisationConfiguration.Band), TypeInfoPropertyName = "PimPal" + nameof(CharacterisationConfiguration) + nameof(CharacterisationConfiguration.Band))]
[JsonSerializable(typeof(CharacterisationConfiguration.Point), TypeInfoPropertyName = "PimPal" + nameof(CharacterisationConfiguration) + nameof(CharacterisationConfiguration.Point))]
[JsonSerializable(typeof(DtfResult), TypeInfoPropertyName = "PimPal" + nameof(DtfResult))]
[JsonSerializable(typeof(DtfResult.Point), TypeInfoPropertyName = "PimPal" + nameof(DtfResult) + nameof(DtfResult.Point))]
[JsonSerializable(typeof(DtpResult), TypeInfoPropertyName = "PimPal" + nameof(DtpResult))]
[JsonSerializable(typeof(DtpResult.Point), TypeInfoPropertyName = "PimPal" + nameof(DtpResult) + nameof(DtpResult.Point))]
[JsonSerializable(typeof(NoiseFloorResult), TypeInfoPropertyName = "PimPal" + nameof(NoiseFloorResult))]
[JsonSerializable(typeof(NoiseFloorResult.Point), TypeInfoPropertyName = "PimPal" + nameof(NoiseFloorResult) + nameof(NoiseFloorResult.Point))]
[JsonSerializable(typeof(ResidualPimResult), TypeInfoPropertyName = "PimPal" + nameof(ResidualPimResult))]
[JsonSerializable(typeof(ResidualPimResult.Point), TypeInfoPropertyName = "PimPal" + nameof(ResidualPimResult) + nameof(ResidualPimResult.Point))]
[JsonSerializable(typeof(RtfPimBandpassResult), TypeInfoPropertyName = "PimPal" + nameof(RtfPimBandpassResult))]
[JsonSerializable(typeof(RtfPimBandpassResult.Point), TypeInfoPropertyName = "PimPal" + nameof(RtfPimBandpassResult) + nameof(RtfPimBandpassResult.Point))]
[JsonSerializable(typeof(RtfRlBandpassResult), TypeInfoPropertyName = "PimPal" + nameof(RtfRlBandpassResult))]
[JsonSerializable(typeof(RtfRlBandpassResult.Point), TypeInfoPropertyName = "PimPal" + nameof(RtfRlBandpassResult) + nameof(RtfRlBandpassResult.Point))]
[JsonSerializable(typeof(StandardPimResult), TypeInfoPropertyName = "PimPal" + nameof(StandardPimResult))]
[JsonSerializable(typeof(StandardPimResult.Point), TypeInfoPropertyName = "PimPal" + nameof(StandardPimResult) + nameof(StandardPimResult.Point))]
[JsonSerializable(typeof(StandardRlResult), TypeInfoPropertyName = "PimPal" + nameof(StandardRlResult))]
[JsonSerializable(typeof(StandardRlResult.Point), TypeInfoPropertyName = "PimPal" + nameof(StandardRlResult) + nameof(StandardRlResult.Point))]
[JsonSerializable(typeof(SweepType))]
[JsonSerializable(typeof(Verification))]
[JsonSerializable(typeof(Gardezo.Platform.Range))]
[JsonSerializable(typeof(List<AnalyserBandpassResult.Point>), TypeInfoPropertyName = "PimPal" + nameof(AnalyserBandpassResult) + nameof(AnalyserBandpassResult.Point) + nameof(List<AnalyserBandpassResult.Point>))]
[JsonSerializable(typeof(List<CharacterisationConfiguration.Point>), TypeInfoPropertyName = "PimPal" + nameof(CharacterisationConfiguration) + nameof(CharacterisationConfiguration.Point) + nameof(List<CharacterisationConfiguration.Point>))]
[JsonSerializable(typeof(List<DtfResult.Point>), TypeInfoPropertyName = "PimPal" + nameof(DtfResult) + nameof(DtfResult.Point) + nameof(List<DtfResult.Point>))]
[JsonSerializable(typeof(List<DtpResult.Point>), TypeInfoPropertyName = "PimPal" + nameof(DtpResult) + nameof(DtpResult.Point) + nameof(List<DtpResult.Point>))]
[JsonSerializable(typeof(List<NoiseFloorResult.Point>), TypeInfoPropertyName = "PimPal" + nameof(NoiseFloorResult) + nameof(NoiseFloorResult.Point) + nameof(List<NoiseFloorResult.Point>))]
[JsonSerializable(typeof(List<ResidualPimResult.Point>), TypeInfoPropertyName = "PimPal" + nameof(ResidualPimResult) + nameof(ResidualPimResult.Point) + nameof(List<ResidualPimResult.Point>))]
[JsonSerializable(typeof(List<RtfPimBandpassResult.Point>), TypeInfoPropertyName = "PimPal" + nameof(RtfPimBandpassResult) + nameof(RtfPimBandpassResult.Point) + nameof(List<RtfPimBandpassResult.Point>))]
[JsonSerializable(typeof(List<RtfRlBandpassResult.Point>), TypeInfoPropertyName = "PimPal" + nameof(RtfRlBandpassResult) + nameof(RtfRlBandpassResult.Point) + nameof(List<RtfRlBandpassResult.Point>))]
[JsonSerializable(typeof(List<StandardPimResult.Point>), TypeInfoPropertyName = "PimPal" + nameof(StandardPimResult) + nameof(StandardPimResult.Point) + nameof(List<StandardPimResult.Point>))]
[JsonSerializable(typeof(List<StandardRlResult.Point>), TypeInfoPropertyName = "PimPal" + nameof(StandardRlResult) + nameof(StandardRlResult.Point) + nameof(List<StandardRlResult.Point>))]
// BPIM
[JsonSerializable(typeof(List<Notification>))]
[JsonSerializable(typeof(AISGData))]
[JsonSerializable(typeof(AISGModemPowerChannel))]
[JsonSerializable(typeof(GroupPollData))]
[JsonSerializable(typeof(InstrumentConfiguration))]
[JsonSerializable(typeof(InstrumentGroupConfiguration))]
[JsonSerializable(typeof(InstrumentGroupMode))]
[JsonSerializable(typeof(Metadata))]
[JsonSerializable(typeof(ModeConfiguration))]
[JsonSerializable(typeof(ModeConfigurationResult))]
[JsonSerializable(typeof(ModeId))]
[JsonSerializable(typeof(Notification))]
[JsonSerializable(typeof(PollData))]
[JsonSerializable(typeof(ProductionState))]
[JsonSerializable(typeof(ResultEventArgs))]
[JsonSerializable(typeof(StepConfiguration))]
[JsonSerializable(typeof(StepEvent))]
[JsonSerializable(typeof(SystemConfiguration))]
[JsonSerializable(typeof(SystemConfiguration))]
[JsonSerializable(typeof(SystemConfiguration.Instrument))]
[JsonSerializable(typeof(SystemConfiguration.InstrumentGroup))]
[JsonSerializable(typeof(TestResult))]
[JsonSerializable(typeof(TestStepEvent))]
[JsonSerializable(typeof(TransmitterID))]
[JsonSerializable(typeof(Use))]
[JsonSerializable(typeof(List<Product>))]
[JsonSerializable(typeof(DateTime))]
[JsonSerializable(typeof(PimPal.CalibrationState))]
[JsonSerializable(typeof(PimPal.CalStepId))]
[JsonSerializable(typeof(PimPal.StepProgressEventArgs))]
[JsonSerializable(typeof(PimPal.StepsUpdatedEventArgs))]
[JsonSerializable(typeof(List<object>))]
[JsonSerializable(typeof(Dictionary<FrontPort, Dictionary<PimPal.CalStepId, PimPal.PimPalStep>>))]
[JsonSerializable(typeof(Dictionary<FrontPort, List<Sweep>>))]
[JsonSerializable(typeof(Dictionary<ModeId, MeasurementData>))]
[JsonSerializable(typeof(Dictionary<int, int>))]
[JsonSerializable(typeof(List<int>))]
[JsonSerializable(typeof(List<string>))]
[JsonSerializable(typeof(double))]
[JsonSerializable(typeof(bool))]
[JsonSerializable(typeof(uint))]
[JsonSerializable(typeof(int))]
[JsonSerializable(typeof(byte))]
[JsonSerializable(typeof(string))]
[JsonSerializable(typeof(FrontPort))]
internal partial class WellebexBpimSourceGenerationContext : JsonSerializerContext
{
}
