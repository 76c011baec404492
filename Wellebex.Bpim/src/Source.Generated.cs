namespace Wellebex.Bpim
{
    using System;
    using System.CodeDom.Compiler;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using Gardezo.BpimCommon;
    using Gardezo.BpimCommon.PimPal;
    using Gardezo.BpimCommon.Production;
    using Gardezo.Platform.Pim;
    using Gardezo.PimPalClient;

    [JsonSourceGenerationOptions(
        Converters = new Type[] { },
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true)]
    [JsonSerializable(typeof(AISGData))]
    [JsonSerializable(typeof(AISGModemPowerChannel))]
    [JsonSerializable(typeof(AnalyserBandpassResult), TypeInfoPropertyName = "PimPalAnalyserBandpassResult")]
    [JsonSerializable(typeof(AnalyserBandpassResult.Point), TypeInfoPropertyName = "PimPalAnalyserBandpassResultPoint")]
    [JsonSerializable(typeof(CharacterisationConfiguration), TypeInfoPropertyName = "PimPalCharacterisationConfiguration")]
    [JsonSerializable(typeof(CharacterisationConfiguration.Band), TypeInfoPropertyName = "PimPalCharacterisationConfigurationBand")]
    [JsonSerializable(typeof(CharacterisationConfiguration.Point), TypeInfoPropertyName = "PimPalCharacterisationConfigurationPoint")]
    [JsonSerializable(typeof(CalStepId))]
    [JsonSerializable(typeof(CalibrationState))]
    [JsonSerializable(typeof(DateTime))]
    [JsonSerializable(typeof(DtfResult), TypeInfoPropertyName = "PimPalDtfResult")]
    [JsonSerializable(typeof(DtfResult.Point), TypeInfoPropertyName = "PimPalDtfResultPoint")]
    [JsonSerializable(typeof(DtpResult), TypeInfoPropertyName = "PimPalDtpResult")]
    [JsonSerializable(typeof(DtpResult.Point), TypeInfoPropertyName = "PimPalDtpResultPoint")]
    [JsonSerializable(typeof(System.Collections.Generic.Dictionary<FrontPort, System.Collections.Generic.Dictionary<CalStepId, PimPalStep>>))]
    [JsonSerializable(typeof(System.Collections.Generic.Dictionary<FrontPort, System.Collections.Generic.List<Sweep>>))]
    [JsonSerializable(typeof(System.Collections.Generic.Dictionary<ModeId, MeasurementData>))]
    [JsonSerializable(typeof(System.Collections.Generic.Dictionary<int, int>))]
    [JsonSerializable(typeof(FrontPort))]
    [JsonSerializable(typeof(GroupPollData))]
    [JsonSerializable(typeof(InstrumentConfiguration))]
    [JsonSerializable(typeof(InstrumentGroupConfiguration))]
    [JsonSerializable(typeof(InstrumentGroupMode))]
    [JsonSerializable(typeof(NoiseFloorResult), TypeInfoPropertyName = "PimPalNoiseFloorResult")]
    [JsonSerializable(typeof(NoiseFloorResult.Point), TypeInfoPropertyName = "PimPalNoiseFloorResultPoint")]
    [JsonSerializable(typeof(ResidualPimResult), TypeInfoPropertyName = "PimPalResidualPimResult")]
    [JsonSerializable(typeof(ResidualPimResult.Point), TypeInfoPropertyName = "PimPalResidualPimResultPoint")]
    [JsonSerializable(typeof(RtfPimBandpassResult), TypeInfoPropertyName = "PimPalRtfPimBandpassResult")]
    [JsonSerializable(typeof(RtfPimBandpassResult.Point), TypeInfoPropertyName = "PimPalRtfPimBandpassResultPoint")]
    [JsonSerializable(typeof(RtfRlBandpassResult), TypeInfoPropertyName = "PimPalRtfRlBandpassResult")]
    [JsonSerializable(typeof(RtfRlBandpassResult.Point), TypeInfoPropertyName = "PimPalRtfRlBandpassResultPoint")]
    [JsonSerializable(typeof(StandardPimResult), TypeInfoPropertyName = "PimPalStandardPimResult")]
    [JsonSerializable(typeof(StandardPimResult.Point), TypeInfoPropertyName = "PimPalStandardPimResultPoint")]
    [JsonSerializable(typeof(StandardRlResult), TypeInfoPropertyName = "PimPalStandardRlResult")]
    [JsonSerializable(typeof(StandardRlResult.Point), TypeInfoPropertyName = "PimPalStandardRlResultPoint")]
    [JsonSerializable(typeof(StepProgressEventArgs))]
    [JsonSerializable(typeof(StepsUpdatedEventArgs))]
    [JsonSerializable(typeof(System.Collections.Generic.List<AnalyserBandpassResult.Point>), TypeInfoPropertyName = "PimPalAnalyserBandpassResultPointList")]
    [JsonSerializable(typeof(System.Collections.Generic.List<CharacterisationConfiguration.Point>), TypeInfoPropertyName = "PimPalCharacterisationConfigurationPointList")]
    [JsonSerializable(typeof(System.Collections.Generic.List<DtfResult.Point>), TypeInfoPropertyName = "PimPalDtfResultPointList")]
    [JsonSerializable(typeof(System.Collections.Generic.List<DtpResult.Point>), TypeInfoPropertyName = "PimPalDtpResultPointList")]
    [JsonSerializable(typeof(System.Collections.Generic.List<NoiseFloorResult.Point>), TypeInfoPropertyName = "PimPalNoiseFloorResultPointList")]
    [JsonSerializable(typeof(System.Collections.Generic.List<ResidualPimResult.Point>), TypeInfoPropertyName = "PimPalResidualPimResultPointList")]
    [JsonSerializable(typeof(System.Collections.Generic.List<RtfPimBandpassResult.Point>), TypeInfoPropertyName = "PimPalRtfPimBandpassResultPointList")]
    [JsonSerializable(typeof(System.Collections.Generic.List<RtfRlBandpassResult.Point>), TypeInfoPropertyName = "PimPalRtfRlBandpassResultPointList")]
    [JsonSerializable(typeof(System.Collections.Generic.List<StandardPimResult.Point>), TypeInfoPropertyName = "PimPalStandardPimResultPointList")]
    [JsonSerializable(typeof(System.Collections.Generic.List<StandardRlResult.Point>), TypeInfoPropertyName = "PimPalStandardRlResultPointList")]
    [JsonSerializable(typeof(Sweep))]
    [JsonSerializable(typeof(SweepProgressEventArgs))]
    [JsonSerializable(typeof(SweepResultEventArgs))]
    [JsonSerializable(typeof(SweepType))]
    [JsonSerializable(typeof(Verification))]
    [JsonSerializable(typeof(System.Collections.Generic.List<Notification>))]
    [JsonSerializable(typeof(System.Collections.Generic.List<Product>))]
    [JsonSerializable(typeof(System.Collections.Generic.List<int>))]
    [JsonSerializable(typeof(System.Collections.Generic.List<object>))]
    [JsonSerializable(typeof(System.Collections.Generic.List<string>))]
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
    [JsonSerializable(typeof(Gardezo.Platform.Range))]
    [GeneratedCode("System.Text.Json.SourceGeneration", "9.0.14.36724")]
    internal partial class WellebexBpimSourceGenerationContext : JsonSerializerContext, System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
    }
}
