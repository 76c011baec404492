using Gardezo.BpimCommon;
using Gardezo.BpimCommon.Production;
using Gardezo.BpimCommon.PimPal;
using Gardezo.Platform;
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Collections.Generic;
using Gardezo.Platform.Pim;
using Gardezo.PimPalClient;
using Gardezo.BpimCommon.Admin;
using Use = Gardezo.BpimCommon.Use;
using SystemConfiguration = Gardezo.BpimCommon.SystemConfiguration;

namespace Wellebex.Bpim
{
    /// <summary>
    /// Centralized source generation for JSON serialization.
    /// Replaces expensive reflection-based serialization with compile-time generated code.
    /// </summary>
    [JsonSourceGenerationOptions(WriteIndented = true, PropertyNameCaseInsensitive = true, NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals)]
    [JsonSerializable(typeof(Dictionary<FrontPort, Dictionary<CalStepId, PimPalStep>>))]
    [JsonSerializable(typeof(Dictionary<FrontPort, List<Sweep>>))]
    [JsonSerializable(typeof(Dictionary<ModeId, MeasurementData>))]
    [JsonSerializable(typeof(Dictionary<int, int>))]
    [JsonSerializable(typeof(GroupPollData))]
    [JsonSerializable(typeof(InstrumentConfiguration))]
    [JsonSerializable(typeof(InstrumentGroupConfiguration))]
    [JsonSerializable(typeof(InstrumentGroupMode))]
    [JsonSerializable(typeof(CalStepId))]
    [JsonSerializable(typeof(CalibrationState))]
    [JsonSerializable(typeof(StepProgressEventArgs))]
    [JsonSerializable(typeof(StepsUpdatedEventArgs))]
    [JsonSerializable(typeof(SweepProgressEventArgs))]
    [JsonSerializable(typeof(SweepResultEventArgs))]
    [JsonSerializable(typeof(Verification))]

    [JsonSerializable(typeof(AnalyserBandpassResult), TypeInfoPropertyName = "PimPalAnalyserBandpassResult")]
    [JsonSerializable(typeof(List<AnalyserBandpassResult.Point>), TypeInfoPropertyName = "PimPalAnalyserBandpassResultPointList")]
    [JsonSerializable(typeof(AnalyserBandpassResult.Point), TypeInfoPropertyName = "PimPalAnalyserBandpassResultPoint")]

    [JsonSerializable(typeof(CharacterisationConfiguration), TypeInfoPropertyName = "PimPalCharacterisationConfiguration")]
    [JsonSerializable(typeof(List<CharacterisationConfiguration.Point>), TypeInfoPropertyName = "PimPalCharacterisationConfigurationPointList")]
    [JsonSerializable(typeof(CharacterisationConfiguration.Point), TypeInfoPropertyName = "PimPalCharacterisationConfigurationPoint")]
    [JsonSerializable(typeof(CharacterisationConfiguration.Band), TypeInfoPropertyName = "PimPalCharacterisationConfigurationBand")]

    [JsonSerializable(typeof(DtfResult), TypeInfoPropertyName = "PimPalDtfResult")]
    [JsonSerializable(typeof(List<DtfResult.Point>), TypeInfoPropertyName = "PimPalDtfResultPointList")]
    [JsonSerializable(typeof(DtfResult.Point), TypeInfoPropertyName = "PimPalDtfResultPoint")]

    [JsonSerializable(typeof(DtpResult), TypeInfoPropertyName = "PimPalDtpResult")]
    [JsonSerializable(typeof(List<DtpResult.Point>), TypeInfoPropertyName = "PimPalDtpResultPointList")]
    [JsonSerializable(typeof(DtpResult.Point), TypeInfoPropertyName = "PimPalDtpResultPoint")]

    [JsonSerializable(typeof(NoiseFloorResult), TypeInfoPropertyName = "PimPalNoiseFloorResult")]
    [JsonSerializable(typeof(List<NoiseFloorResult.Point>), TypeInfoPropertyName = "PimPalNoiseFloorResultPointList")]
    [JsonSerializable(typeof(NoiseFloorResult.Point), TypeInfoPropertyName = "PimPalNoiseFloorResultPoint")]

    [JsonSerializable(typeof(ResidualPimResult), TypeInfoPropertyName = "PimPalResidualPimResult")]
    [JsonSerializable(typeof(List<ResidualPimResult.Point>), TypeInfoPropertyName = "PimPalResidualPimResultPointList")]
    [JsonSerializable(typeof(ResidualPimResult.Point), TypeInfoPropertyName = "PimPalResidualPimResultPoint")]

    [JsonSerializable(typeof(RtfPimBandpassResult), TypeInfoPropertyName = "PimPalRtfPimBandpassResult")]
    [JsonSerializable(typeof(List<RtfPimBandpassResult.Point>), TypeInfoPropertyName = "PimPalRtfPimBandpassResultPointList")]
    [JsonSerializable(typeof(RtfPimBandpassResult.Point), TypeInfoPropertyName = "PimPalRtfPimBandpassResultPoint")]

    [JsonSerializable(typeof(RtfRlBandpassResult), TypeInfoPropertyName = "PimPalRtfRlBandpassResult")]
    [JsonSerializable(typeof(List<RtfRlBandpassResult.Point>), TypeInfoPropertyName = "PimPalRtfRlBandpassResultPointList")]
    [JsonSerializable(typeof(RtfRlBandpassResult.Point), TypeInfoPropertyName = "PimPalRtfRlBandpassResultPoint")]

    [JsonSerializable(typeof(StandardPimResult), TypeInfoPropertyName = "PimPalStandardPimResult")]
    [JsonSerializable(typeof(List<StandardPimResult.Point>), TypeInfoPropertyName = "PimPalStandardPimResultPointList")]
    [JsonSerializable(typeof(StandardPimResult.Point), TypeInfoPropertyName = "PimPalStandardPimResultPoint")]

    [JsonSerializable(typeof(StandardRlResult), TypeInfoPropertyName = "PimPalStandardRlResult")]
    [JsonSerializable(typeof(List<StandardRlResult.Point>), TypeInfoPropertyName = "PimPalStandardRlResultPointList")]
    [JsonSerializable(typeof(StandardRlResult.Point), TypeInfoPropertyName = "PimPalStandardRlResultPoint")]
    [JsonSerializable(typeof(Gardezo.PimPalClient.Sweep))]
    [JsonSerializable(typeof(SweepType))]
    [JsonSerializable(typeof(Gardezo.Platform.Range))]
    [JsonSerializable(typeof(List<int>))]
    [JsonSerializable(typeof(List<Notification>))]
    [JsonSerializable(typeof(List<object>))]
    [JsonSerializable(typeof(List<string>))]
    [JsonSerializable(typeof(List<Product>))]
    [JsonSerializable(typeof(Metadata))]
    [JsonSerializable(typeof(AISGData))]
    [JsonSerializable(typeof(AISGModemPowerChannel))]
    [JsonSerializable(typeof(DateTime))]
    [JsonSerializable(typeof(FrontPort))]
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
    [JsonSerializable(typeof(SystemConfiguration.Instrument))]
    [JsonSerializable(typeof(SystemConfiguration.InstrumentGroup))]
    [JsonSerializable(typeof(TestResult))]
    [JsonSerializable(typeof(TestStepEvent))]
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

}
