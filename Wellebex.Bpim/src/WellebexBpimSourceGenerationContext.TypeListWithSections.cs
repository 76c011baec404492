using System.Text.Json.Serialization;
using Gardezo.BpimCommon;
using Gardezo.PimPalClient;

namespace Wellebex.Bpim;

/// <summary>
/// Used for source generation of JSON serializer code, so no reflection happens at runtime.
/// </summary>
[JsonSourceGenerationOptions(
	Converters = new Type[] { },
	WriteIndented = true,
	NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
	PropertyNameCaseInsensitive = true
	)]

// AISGData
[JsonSerializable(typeof(AISGData))]
[JsonSerializable(typeof(AISGModemPowerChannel))]

// COMMON CLASSES
[JsonSerializable(typeof(DateTime))]
[JsonSerializable(typeof(Dictionary<int, int>))]
[JsonSerializable(typeof(int))]
[JsonSerializable(typeof(string))]

// Method Group
[JsonSerializable(typeof(InstrumentGroupConfiguration))]
[JsonSerializable(typeof(InstrumentGroupMode))]
[JsonSerializable(typeof(InstrumentConfiguration))]

// Poll Data
[JsonSerializable(typeof(ModeId))]
[JsonSerializable(typeof(PollData))]
[JsonSerializable(typeof(GroupPollData))]

// NOTIFICATIONS
[JsonSerializable(typeof(Notification))]
[JsonSerializable(typeof(List<Notification>))]

// SYSTEM CONFIGURATION
[JsonSerializable(typeof(SystemConfiguration))]
[JsonSerializable(typeof(SystemConfiguration.Instrument))]
[JsonSerializable(typeof(SystemConfiguration.InstrumentGroup))]

// METADATA
[JsonSerializable(typeof(Gardezo.Platform.Pim.FrontPort))]
[JsonSerializable(typeof(List<Gardezo.Platform.Pim.Product>))]
[JsonSerializable(typeof(Use))]
[JsonSerializable(typeof(Gardezo.BpimCommon.Production.Metadata))]
[JsonSerializable(typeof(Dictionary<Gardezo.Platform.Pim.FrontPort, Dictionary<Gardezo.BpimCommon.PimPal.CalStepId, Gardezo.BpimCommon.PimPal.PimPalStep>>))]
[JsonSerializable(typeof(Dictionary<Gardezo.Platform.Pim.FrontPort, List<Sweep>>))]

// MODE
[JsonSerializable(typeof(ModeConfiguration))]
[JsonSerializable(typeof(uint))]
[JsonSerializable(typeof(double))]
[JsonSerializable(typeof(bool))]
[JsonSerializable(typeof(List<int>))]
[JsonSerializable(typeof(List<object>))]
[JsonSerializable(typeof(Dictionary<ModeId, MeasurementData>))]
[JsonSerializable(typeof(byte))]
[JsonSerializable(typeof(ModeConfigurationResult))]
[JsonSerializable(typeof(List<string>))]

// Platform
[JsonSerializable(typeof(Gardezo.Platform.Range))]
[JsonSerializable(typeof(Gardezo.Platform.Pim.TransmitterID))]

// Measurements: PimPal
[JsonSerializable(typeof(CharacterisationConfiguration), TypeInfoPropertyName = "PimPalCharacterisationConfiguration")]
[JsonSerializable(typeof(List<CharacterisationConfiguration.Point>), TypeInfoPropertyName = "PimPalCharacterisationConfigurationPointList")]
[JsonSerializable(typeof(CharacterisationConfiguration.Point), TypeInfoPropertyName = "PimPalCharacterisationConfigurationPoint")]
[JsonSerializable(typeof(CharacterisationConfiguration.Band), TypeInfoPropertyName = "PimPalCharacterisationConfigurationBand")]

[JsonSerializable(typeof(List<NoiseFloorResult.Point>), TypeInfoPropertyName = "PimPalNoiseFloorResultPointList")]
[JsonSerializable(typeof(NoiseFloorResult.Point), TypeInfoPropertyName = "PimPalNoiseFloorResultPoint")]
[JsonSerializable(typeof(NoiseFloorResult), TypeInfoPropertyName = "PimPalNoiseFloorResult")]
[JsonSerializable(typeof(List<AnalyserBandpassResult.Point>), TypeInfoPropertyName = "PimPalAnalyserBandpassResultPointList")]
[JsonSerializable(typeof(AnalyserBandpassResult.Point), TypeInfoPropertyName = "PimPalAnalyserBandpassResultPoint")]
[JsonSerializable(typeof(AnalyserBandpassResult), TypeInfoPropertyName = "PimPalAnalyserBandpassResult")]
[JsonSerializable(typeof(List<RtfRlBandpassResult.Point>), TypeInfoPropertyName = "PimPalRtfRlBandpassResultPointList")]
[JsonSerializable(typeof(RtfRlBandpassResult.Point), TypeInfoPropertyName = "PimPalRtfRlBandpassResultPoint")]
[JsonSerializable(typeof(RtfRlBandpassResult), TypeInfoPropertyName = "PimPalRtfRlBandpassResult")]
[JsonSerializable(typeof(List<RtfPimBandpassResult.Point>), TypeInfoPropertyName = "PimPalRtfPimBandpassResultPointList")]
[JsonSerializable(typeof(RtfPimBandpassResult.Point), TypeInfoPropertyName = "PimPalRtfPimBandpassResultPoint")]
[JsonSerializable(typeof(RtfPimBandpassResult), TypeInfoPropertyName = "PimPalRtfPimBandpassResult")]
[JsonSerializable(typeof(List<ResidualPimResult.Point>), TypeInfoPropertyName = "PimPalResidualPimResultPointList")]
[JsonSerializable(typeof(ResidualPimResult.Point), TypeInfoPropertyName = "PimPalResidualPimResultPoint")]
[JsonSerializable(typeof(ResidualPimResult), TypeInfoPropertyName = "PimPalResidualPimResult")]
[JsonSerializable(typeof(List<StandardPimResult.Point>), TypeInfoPropertyName = "PimPalStandardPimResultPointList")]
[JsonSerializable(typeof(StandardPimResult.Point), TypeInfoPropertyName = "PimPalStandardPimResultPoint")]
[JsonSerializable(typeof(StandardPimResult), TypeInfoPropertyName = "PimPalStandardPimResult")]
[JsonSerializable(typeof(List<DtfResult.Point>), TypeInfoPropertyName = "PimPalDtfResultPointList")]
[JsonSerializable(typeof(DtfResult.Point), TypeInfoPropertyName = "PimPalDtfResultPoint")]
[JsonSerializable(typeof(DtfResult), TypeInfoPropertyName = "PimPalDtfResult")]
[JsonSerializable(typeof(List<DtpResult.Point>), TypeInfoPropertyName = "PimPalDtpResultPointList")]
[JsonSerializable(typeof(DtpResult.Point), TypeInfoPropertyName = "PimPalDtpResultPoint")]
[JsonSerializable(typeof(DtpResult), TypeInfoPropertyName = "PimPalDtpResult")]
[JsonSerializable(typeof(List<StandardRlResult.Point>), TypeInfoPropertyName = "PimPalStandardRlResultPointList")]
[JsonSerializable(typeof(StandardRlResult.Point), TypeInfoPropertyName = "PimPalStandardRlResultPoint")]
[JsonSerializable(typeof(StandardRlResult), TypeInfoPropertyName = "PimPalStandardRlResult")]
[JsonSerializable(typeof(Verification))]
[JsonSerializable(typeof(Sweep))]
[JsonSerializable(typeof(Gardezo.BpimCommon.PimPal.StepsUpdatedEventArgs))]
[JsonSerializable(typeof(Gardezo.BpimCommon.PimPal.StepProgressEventArgs))]
[JsonSerializable(typeof(SweepResultEventArgs))]
[JsonSerializable(typeof(SweepProgressEventArgs))]
[JsonSerializable(typeof(SweepType))]

// Calibration 
[JsonSerializable(typeof(Gardezo.BpimCommon.PimPal.CalStepId))]
[JsonSerializable(typeof(Gardezo.BpimCommon.PimPal.CalibrationState))]

// Production
[JsonSerializable(typeof(Gardezo.BpimCommon.Production.ProductionState))]
[JsonSerializable(typeof(Gardezo.BpimCommon.Production.ResultEventArgs))]
[JsonSerializable(typeof(Gardezo.BpimCommon.Production.StepConfiguration))]
[JsonSerializable(typeof(Gardezo.BpimCommon.Production.StepEvent))]
[JsonSerializable(typeof(Gardezo.BpimCommon.Production.TestResult))]
[JsonSerializable(typeof(Gardezo.BpimCommon.Production.TestStepEvent))]

internal partial class WellebexBpimSourceGenerationContext : JsonSerializerContext
{
}
