using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

using Gardezo.BpimCommon;
using Gardezo.BpimCommon.PimPal;
using Gardezo.BpimCommon.Production;
using Gardezo.Platform.Pim;
using Gardezo.PimPalClient;
using Wellebex.Bpim;

namespace Wellebex.Bpim
{
	/// <summary>
	/// Shared JSON source generation context for Wellebex BPIM components.
	/// </summary>
	[JsonSerializable(typeof(AnalyserBandpassResult), TypeInfoPropertyName = "PimPalAnalyserBandpassResult")]
	[JsonSerializable(typeof(AnalyserBandpassResult.Point), TypeInfoPropertyName = "PimPalAnalyserBandpassResultPoint")]
	[JsonSerializable(typeof(List<AnalyserBandpassResult.Point>), TypeInfoPropertyName = "PimPalAnalyserBandpassResultPointList")]
	[JsonSerializable(typeof(CharacterisationConfiguration), TypeInfoPropertyName = "PimPalCharacterisationConfiguration")]
	[JsonSerializable(typeof(CharacterisationConfiguration.Band), TypeInfoPropertyName = "PimPalCharacterisationConfigurationBand")]
	[JsonSerializable(typeof(CharacterisationConfiguration.Point), TypeInfoPropertyName = "PimPalCharacterisationConfigurationPoint")]
	[JsonSerializable(typeof(List<CharacterisationConfiguration.Point>), TypeInfoPropertyName = "PimPalCharacterisationConfigurationPointList")]
	[JsonSerializable(typeof(DtfResult), TypeInfoPropertyName = "PimPalDtfResult")]
	[JsonSerializable(typeof(DtfResult.Point), TypeInfoPropertyName = "PimPalDtfResultPoint")]
	[JsonSerializable(typeof(List<DtfResult.Point>), TypeInfoPropertyName = "PimPalDtfResultPointList")]
	[JsonSerializable(typeof(DtpResult), TypeInfoPropertyName = "PimPalDtpResult")]
	[JsonSerializable(typeof(DtpResult.Point), TypeInfoPropertyName = "PimPalDtpResultPoint")]
	[JsonSerializable(typeof(List<DtpResult.Point>), TypeInfoPropertyName = "PimPalDtpResultPointList")]
	[JsonSerializable(typeof(NoiseFloorResult), TypeInfoPropertyName = "PimPalNoiseFloorResult")]
	[JsonSerializable(typeof(NoiseFloorResult.Point), TypeInfoPropertyName = "PimPalNoiseFloorResultPoint")]
	[JsonSerializable(typeof(List<NoiseFloorResult.Point>), TypeInfoPropertyName = "PimPalNoiseFloorResultPointList")]
	[JsonSerializable(typeof(ResidualPimResult), TypeInfoPropertyName = "PimPalResidualPimResult")]
	[JsonSerializable(typeof(ResidualPimResult.Point), TypeInfoPropertyName = "PimPalResidualPimResultPoint")]
	[JsonSerializable(typeof(List<ResidualPimResult.Point>), TypeInfoPropertyName = "PimPalResidualPimResultPointList")]
	[JsonSerializable(typeof(RtfPimBandpassResult), TypeInfoPropertyName = "PimPalRtfPimBandpassResult")]
	[JsonSerializable(typeof(RtfPimBandpassResult.Point), TypeInfoPropertyName = "PimPalRtfPimBandpassResultPoint")]
	[JsonSerializable(typeof(List<RtfPimBandpassResult.Point>), TypeInfoPropertyName = "PimPalRtfPimBandpassResultPointList")]
	[JsonSerializable(typeof(RtfRlBandpassResult), TypeInfoPropertyName = "PimPalRtfRlBandpassResult")]
	[JsonSerializable(typeof(RtfRlBandpassResult.Point), TypeInfoPropertyName = "PimPalRtfRlBandpassResultPoint")]
	[JsonSerializable(typeof(List<RtfRlBandpassResult.Point>), TypeInfoPropertyName = "PimPalRtfRlBandpassResultPointList")]
	[JsonSerializable(typeof(StandardPimResult), TypeInfoPropertyName = "PimPalStandardPimResult")]
	[JsonSerializable(typeof(StandardPimResult.Point), TypeInfoPropertyName = "PimPalStandardPimResultPoint")]
	[JsonSerializable(typeof(List<StandardPimResult.Point>), TypeInfoPropertyName = "PimPalStandardPimResultPointList")]
	[JsonSerializable(typeof(StandardRlResult), TypeInfoPropertyName = "PimPalStandardRlResult")]
	[JsonSerializable(typeof(StandardRlResult.Point), TypeInfoPropertyName = "PimPalStandardRlResultPoint")]
	[JsonSerializable(typeof(List<StandardRlResult.Point>), TypeInfoPropertyName = "PimPalStandardRlResultPointList")]
	[JsonSerializable(typeof(Sweep))]
	[JsonSerializable(typeof(SweepProgressEventArgs))]
	[JsonSerializable(typeof(SweepResultEventArgs))]
	[JsonSerializable(typeof(SweepType))]
	[JsonSerializable(typeof(Verification))]
	[JsonSerializable(typeof(CalibrationState))]
	[JsonSerializable(typeof(CalStepId))]
	[JsonSerializable(typeof(StepProgressEventArgs))]
	[JsonSerializable(typeof(StepsUpdatedEventArgs))]
	[JsonSerializable(typeof(GroupPollData))]
	[JsonSerializable(typeof(AISGData))]
	[JsonSerializable(typeof(AISGModemPowerChannel))]
	[JsonSerializable(typeof(InstrumentConfiguration))]
	[JsonSerializable(typeof(InstrumentGroupConfiguration))]
	[JsonSerializable(typeof(InstrumentGroupMode))]
	[JsonSerializable(typeof(ModeConfiguration))]
	[JsonSerializable(typeof(ModeConfigurationResult))]
	[JsonSerializable(typeof(ModeId))]
	[JsonSerializable(typeof(Notification))]
	[JsonSerializable(typeof(PollData))]
	[JsonSerializable(typeof(Metadata))]
	[JsonSerializable(typeof(ProductionState))]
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
	[JsonSerializable(typeof(Gardezo.Platform.Range))]

	[JsonSerializable(typeof(byte))]
	[JsonSerializable(typeof(bool))]
	[JsonSerializable(typeof(uint))]
	[JsonSerializable(typeof(int))]
	[JsonSerializable(typeof(double))]
	[JsonSerializable(typeof(string))]
	[JsonSerializable(typeof(DateTime))]

	[JsonSerializable(typeof(List<int>))]
	[JsonSerializable(typeof(List<Notification>))]
	[JsonSerializable(typeof(List<object>))]
	[JsonSerializable(typeof(List<Product>))]
	[JsonSerializable(typeof(List<string>))]
	[JsonSerializable(typeof(Dictionary<FrontPort, List<Sweep>>))]

	[JsonSerializable(typeof(Dictionary<FrontPort, Dictionary<CalStepId, PimPalStep>>))]
	[JsonSerializable(typeof(Dictionary<int, int>))]
	[JsonSerializable(typeof(Dictionary<ModeId, MeasurementData>))]
	[JsonSerializable(typeof(FrontPort))]

	[JsonSourceGenerationOptions
	(
		WriteIndented = true,
		NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
		Converters = [],
		PropertyNameCaseInsensitive = true
	)]
	internal partial class WellebexBpimSourceGenerationContext : JsonSerializerContext
	{
	}
}
