/*
 * Declares a System.Text.Json source-generated serializer context, with metadata built at compile
 * time for each type named in the JsonSerializable attributes below. These cover primitives,
 * collections, configuration, calibration, sweep, result, event-argument, notification, polling
 * and AISG types. The class body is empty because it is partial: the source generator supplies the
 * rest, including a Default instance and one JsonTypeInfo property per listed type. JsonSerializer
 * calls that take this context or one of those properties can then handle these types without
 * runtime reflection. Any type serialized directly as a root through this context needs its own
 * entry, including each closed collection shape such as a particular List or Dictionary.
 */
using Wellebex.Bpim;
using Gardezo.BpimCommon;
using Gardezo.BpimCommon.Production;
using Gardezo.Platform.Pim;
using kp = Gardezo.PimPalClient;
using System.Text.Json.Serialization;
using Gardezo.BpimCommon.PimPal;
using Gardezo.PimPalClient;
using Gardezo.Platform;
using System;
using System.Collections.Generic;

namespace Wellebex.Bpim
{
     // When reading, property-name matching ignores case, so "modeid" still fills a ModeId
     // property; output is indented, and double values NaN, Infinity and -Infinity are written and
     // read as the strings "NaN", "Infinity" and "-Infinity" rather than failing. No custom
     // converters are added. The generator names each property after the type's simple name, so
     // the many nested Point types, their lists and the like-named results would clash. The
     // PimPal-prefixed TypeInfoPropertyName values keep them apart, for example
     // StandardPimResult.Point becomes PimPalStandardPimResultPoint.
     [JsonSourceGenerationOptions(
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
        Converters = []
    )]
    [JsonSerializable(typeof(bool))]
    [JsonSerializable(typeof(byte))]
    [JsonSerializable(typeof(int))]
    [JsonSerializable(typeof(uint))]
    [JsonSerializable(typeof(double))]
    [JsonSerializable(typeof(string))]
    [JsonSerializable(typeof(List<string>))]
    [JsonSerializable(typeof(List<int>))]
    [JsonSerializable(typeof(List<object>))]
    [JsonSerializable(typeof(DateTime))]
    [JsonSerializable(typeof(TransmitterID))]
    [JsonSerializable(typeof(FrontPort))]
    [JsonSerializable(typeof(Use))]
    [JsonSerializable(typeof(SystemConfiguration))]
    [JsonSerializable(typeof(SystemConfiguration.Instrument))]
    [JsonSerializable(typeof(SystemConfiguration.InstrumentGroup))]
    [JsonSerializable(typeof(SystemConfiguration))]
    [JsonSerializable(typeof(Gardezo.BpimCommon.Production.Metadata))]
    [JsonSerializable(typeof(Dictionary<ModeId, MeasurementData>))]
    [JsonSerializable(typeof(ModeId))]
    [JsonSerializable(typeof(InstrumentConfiguration))]
    [JsonSerializable(typeof(List<Product>))]
    [JsonSerializable(typeof(Dictionary<int, int>))]
    [JsonSerializable(typeof(InstrumentGroupConfiguration))]
    [JsonSerializable(typeof(InstrumentGroupMode))]
    [JsonSerializable(typeof(CalibrationState))]
    [JsonSerializable(typeof(ModeConfiguration))]
    [JsonSerializable(typeof(ModeConfigurationResult))]
    [JsonSerializable(typeof(SweepType))]
    [JsonSerializable(typeof(StepEvent))]
    [JsonSerializable(typeof(StepProgressEventArgs))]
    [JsonSerializable(typeof(StepsUpdatedEventArgs))]
    [JsonSerializable(typeof(List<Gardezo.BpimCommon.Notification>))]
    [JsonSerializable(typeof(CalStepId))]
    [JsonSerializable(typeof(Dictionary<FrontPort, Dictionary<CalStepId, PimPalStep>>))]
    [JsonSerializable(typeof(Dictionary<FrontPort, List<Sweep>>))]
    [JsonSerializable(typeof(Sweep))]
    [JsonSerializable(typeof(StandardPimResult), TypeInfoPropertyName = "PimPalStandardPimResult")]
    [JsonSerializable(typeof(StandardPimResult.Point), TypeInfoPropertyName = "PimPalStandardPimResultPoint")]
    [JsonSerializable(typeof(List<StandardPimResult.Point>), TypeInfoPropertyName = "PimPalStandardPimResultPointList")]
    [JsonSerializable(typeof(StandardRlResult), TypeInfoPropertyName = "PimPalStandardRlResult")]
    [JsonSerializable(typeof(StandardRlResult.Point), TypeInfoPropertyName = "PimPalStandardRlResultPoint")]
    [JsonSerializable(typeof(List<StandardRlResult.Point>), TypeInfoPropertyName = "PimPalStandardRlResultPointList")]
    [JsonSerializable(typeof(AnalyserBandpassResult), TypeInfoPropertyName = "PimPalAnalyserBandpassResult")]
    [JsonSerializable(typeof(AnalyserBandpassResult.Point), TypeInfoPropertyName = "PimPalAnalyserBandpassResultPoint")]
    [JsonSerializable(typeof(List<AnalyserBandpassResult.Point>), TypeInfoPropertyName = "PimPalAnalyserBandpassResultPointList")]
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
    [JsonSerializable(typeof(DtfResult), TypeInfoPropertyName = "PimPalDtfResult")]
    [JsonSerializable(typeof(DtfResult.Point), TypeInfoPropertyName = "PimPalDtfResultPoint")]
    [JsonSerializable(typeof(List<DtfResult.Point>), TypeInfoPropertyName = "PimPalDtfResultPointList")]
    [JsonSerializable(typeof(DtpResult), TypeInfoPropertyName = "PimPalDtpResult")]
    [JsonSerializable(typeof(DtpResult.Point), TypeInfoPropertyName = "PimPalDtpResultPoint")]
    [JsonSerializable(typeof(List<DtpResult.Point>), TypeInfoPropertyName = "PimPalDtpResultPointList")]
    [JsonSerializable(typeof(Verification))]
    [JsonSerializable(typeof(CharacterisationConfiguration), TypeInfoPropertyName = "PimPalCharacterisationConfiguration")]
    [JsonSerializable(typeof(CharacterisationConfiguration.Point), TypeInfoPropertyName = "PimPalCharacterisationConfigurationPoint")]
    [JsonSerializable(typeof(List<CharacterisationConfiguration.Point>), TypeInfoPropertyName = "PimPalCharacterisationConfigurationPointList")]
    [JsonSerializable(typeof(CharacterisationConfiguration.Band), TypeInfoPropertyName = "PimPalCharacterisationConfigurationBand")]
    [JsonSerializable(typeof(SweepProgressEventArgs))]
    [JsonSerializable(typeof(SweepResultEventArgs))]
    [JsonSerializable(typeof(ProductionState))]
    [JsonSerializable(typeof(TestResult))]
    [JsonSerializable(typeof(StepConfiguration))]
    [JsonSerializable(typeof(ResultEventArgs))]
    [JsonSerializable(typeof(TestStepEvent))]
    [JsonSerializable(typeof(Notification))]
    [JsonSerializable(typeof(PollData))]
    [JsonSerializable(typeof(GroupPollData))]
    [JsonSerializable(typeof(AISGModemPowerChannel))]
    [JsonSerializable(typeof(AISGData))]
    [JsonSerializable(typeof(Gardezo.Platform.Range))]
    internal partial class WellebexBpimSourceGenerationContext : JsonSerializerContext
    {
    }
}
