/*
 * Declares a System.Text.Json source-generation context: at build time the generator emits a
 * JsonTypeInfo property for each type named in the attributes below, so serializer calls given
 * this context, or one of its properties, work from precomputed metadata rather than runtime
 * reflection. Only the closed types listed are covered; a List<long>, for example, would need its
 * own attribute. Several nested types share the simple name Point, as do their lists, so each gets
 * an explicit TypeInfoPropertyName such as PimPalDtfResultPoint, which keeps the generated
 * property names distinct.
 */
#nullable disable
using System.Text.Json.Serialization.Metadata;

namespace Wellebex.Bpim
{
    using System;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using Gardezo.PimPalClient;
    using Gardezo.Platform.Pim;
    using Gardezo.BpimCommon;
    using Gardezo.BpimCommon.PimPal;
    using Gardezo.BpimCommon.Production;
    using System.Collections.Generic;

    // These options shape the context's default Options instance and reach every type listed.
    // JsonSerializerDefaults.General keeps property names exactly as declared in C#, and
    // PropertyNameCaseInsensitive then lets reads match them regardless of case, so "frontport"
    // binds to FrontPort. AllowNamedFloatingPointLiterals writes double.NaN as "NaN" and
    // infinities as "Infinity" or "-Infinity", and reads those strings back; without it such
    // values throw. WriteIndented makes output multi-line, which costs size but not meaning.
    [JsonSourceGenerationOptions(JsonSerializerDefaults.General, NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals, PropertyNameCaseInsensitive = true, WriteIndented = true)]
    [JsonSerializable(typeof(bool))]
    [JsonSerializable(typeof(double))]
    [JsonSerializable(typeof(int))]
    [JsonSerializable(typeof(string))]
    [JsonSerializable(typeof(uint))]
    [JsonSerializable(typeof(byte))]
    [JsonSerializable(typeof(DateTime))]
    [JsonSerializable(typeof(List<object>))]
    [JsonSerializable(typeof(Gardezo.Platform.Range))]
    [JsonSerializable(typeof(List<int>))]
    [JsonSerializable(typeof(List<Product>))]
    [JsonSerializable(typeof(InstrumentConfiguration))]
    [JsonSerializable(typeof(InstrumentGroupConfiguration))]
    [JsonSerializable(typeof(List<string>))]
    [JsonSerializable(typeof(PollData))]
    [JsonSerializable(typeof(GroupPollData))]
    [JsonSerializable(typeof(Dictionary<int, int>))]
    [JsonSerializable(typeof(SystemConfiguration))]
    [JsonSerializable(typeof(SystemConfiguration))]
    [JsonSerializable(typeof(SystemConfiguration.Instrument))]
    [JsonSerializable(typeof(SystemConfiguration.InstrumentGroup))]
    [JsonSerializable(typeof(InstrumentGroupMode))]
    [JsonSerializable(typeof(TransmitterID))]
    [JsonSerializable(typeof(FrontPort))]
    [JsonSerializable(typeof(Metadata))]
    [JsonSerializable(typeof(ModeId))]
    [JsonSerializable(typeof(ModeConfiguration))]
    [JsonSerializable(typeof(ModeConfigurationResult))]
    [JsonSerializable(typeof(AISGData))]
    [JsonSerializable(typeof(AISGModemPowerChannel))]
    [JsonSerializable(typeof(CalStepId))]

    // PimPal serialisable classes
    [JsonSerializable(typeof(Sweep))]
    [JsonSerializable(typeof(Dictionary<FrontPort, List<Sweep>>))]
    [JsonSerializable(typeof(Dictionary<FrontPort, Dictionary<CalStepId, PimPalStep>>))]
    [JsonSerializable(typeof(CalibrationState))]
    [JsonSerializable(typeof(SweepType))]
    [JsonSerializable(typeof(Verification))]
    [JsonSerializable(typeof(StepEvent))]
    [JsonSerializable(typeof(Dictionary<ModeId, MeasurementData>))]
    [JsonSerializable(typeof(Notification))]
    [JsonSerializable(typeof(List<Notification>))]
    [JsonSerializable(typeof(StepProgressEventArgs))]
    [JsonSerializable(typeof(StepsUpdatedEventArgs))]
    [JsonSerializable(typeof(SweepProgressEventArgs))]
    [JsonSerializable(typeof(SweepResultEventArgs))]
    [JsonSerializable(typeof(ProductionState))]
    [JsonSerializable(typeof(Use))]
    [JsonSerializable(typeof(StepConfiguration))]
    [JsonSerializable(typeof(TestResult))]
    [JsonSerializable(typeof(TestStepEvent))]
    [JsonSerializable(typeof(ResultEventArgs))]
    [JsonSerializable(typeof(CharacterisationConfiguration), TypeInfoPropertyName = "PimPalCharacterisationConfiguration" )]
    [JsonSerializable(typeof(NoiseFloorResult), TypeInfoPropertyName = "PimPalNoiseFloorResult" )]
    [JsonSerializable(typeof(StandardPimResult), TypeInfoPropertyName = "PimPalStandardPimResult" )]
    [JsonSerializable(typeof(StandardRlResult), TypeInfoPropertyName = "PimPalStandardRlResult" )]
    [JsonSerializable(typeof(DtfResult), TypeInfoPropertyName = "PimPalDtfResult" )]
    [JsonSerializable(typeof(DtpResult), TypeInfoPropertyName = "PimPalDtpResult" )]
    [JsonSerializable(typeof(ResidualPimResult), TypeInfoPropertyName = "PimPalResidualPimResult" )]
    [JsonSerializable(typeof(RtfPimBandpassResult), TypeInfoPropertyName = "PimPalRtfPimBandpassResult" )]
    [JsonSerializable(typeof(RtfRlBandpassResult), TypeInfoPropertyName = "PimPalRtfRlBandpassResult" )]
    [JsonSerializable(typeof(AnalyserBandpassResult), TypeInfoPropertyName = "PimPalAnalyserBandpassResult" )]

    [JsonSerializable(typeof(CharacterisationConfiguration.Band), TypeInfoPropertyName = "PimPalCharacterisationConfigurationBand" )]
    [JsonSerializable(typeof(CharacterisationConfiguration.Point), TypeInfoPropertyName = "PimPalCharacterisationConfigurationPoint" )]
    [JsonSerializable(typeof(List<CharacterisationConfiguration.Point>), TypeInfoPropertyName = "PimPalCharacterisationConfigurationPointList" )]
    [JsonSerializable(typeof(NoiseFloorResult.Point), TypeInfoPropertyName = "PimPalNoiseFloorResultPoint" )]
    [JsonSerializable(typeof(List<NoiseFloorResult.Point>), TypeInfoPropertyName = "PimPalNoiseFloorResultPointList" )]
    [JsonSerializable(typeof(StandardPimResult.Point), TypeInfoPropertyName = "PimPalStandardPimResultPoint" )]
    [JsonSerializable(typeof(List<StandardPimResult.Point>), TypeInfoPropertyName = "PimPalStandardPimResultPointList" )]
    [JsonSerializable(typeof(StandardRlResult.Point), TypeInfoPropertyName = "PimPalStandardRlResultPoint" )]
    [JsonSerializable(typeof(List<StandardRlResult.Point>), TypeInfoPropertyName = "PimPalStandardRlResultPointList" )]
    [JsonSerializable(typeof(DtfResult.Point), TypeInfoPropertyName = "PimPalDtfResultPoint" )]
    [JsonSerializable(typeof(List<DtfResult.Point>), TypeInfoPropertyName = "PimPalDtfResultPointList" )]
    [JsonSerializable(typeof(DtpResult.Point), TypeInfoPropertyName = "PimPalDtpResultPoint" )]
    [JsonSerializable(typeof(List<DtpResult.Point>), TypeInfoPropertyName = "PimPalDtpResultPointList" )]
    [JsonSerializable(typeof(ResidualPimResult.Point), TypeInfoPropertyName = "PimPalResidualPimResultPoint" )]
    [JsonSerializable(typeof(List<ResidualPimResult.Point>), TypeInfoPropertyName = "PimPalResidualPimResultPointList" )]
    [JsonSerializable(typeof(AnalyserBandpassResult.Point), TypeInfoPropertyName = "PimPalAnalyserBandpassResultPoint" )]
    [JsonSerializable(typeof(List<AnalyserBandpassResult.Point>), TypeInfoPropertyName = "PimPalAnalyserBandpassResultPointList" )]
    [JsonSerializable(typeof(RtfPimBandpassResult.Point), TypeInfoPropertyName = "PimPalRtfPimBandpassResultPoint" )]
    [JsonSerializable(typeof(List<RtfPimBandpassResult.Point>), TypeInfoPropertyName = "PimPalRtfPimBandpassResultPointList" )]
    [JsonSerializable(typeof(RtfRlBandpassResult.Point), TypeInfoPropertyName = "PimPalRtfRlBandpassResultPoint" )]
    [JsonSerializable(typeof(List<RtfRlBandpassResult.Point>), TypeInfoPropertyName = "PimPalRtfRlBandpassResultPointList" )]
    internal partial class WellebexBpimSourceGenerationContext : JsonSerializerContext
    {
    }
}
#nullable enable
