/*
 * Gives compile-time System.Text.Json serialization metadata for the server payload types listed
 * below, so they can be read and written without runtime reflection. The class is partial and
 * empty because the source generator fills it in. It adds a static Default instance and one
 * JsonTypeInfo property per listed type, and callers hand these to JsonSerializer. Several result
 * types each have a nested type called Point. Their generated properties would collide under the
 * default type-based names, so each gets an explicit TypeInfoPropertyName with a PimPal prefix.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Gardezo.BpimCommon;
using Gardezo.Platform.Pim;
using Gardezo.PimPalClient;
using PimPal = Gardezo.BpimCommon.PimPal;
using Production = Gardezo.BpimCommon.Production;

namespace Wellebex.Bpim
{
    // These options configure the generated Default instance. Reading matches JSON property names
    // regardless of case, so "sweepType" and "SweepType" bind to the same member.
    // AllowNamedFloatingPointLiterals lets float and double values be written and read as the
    // strings "NaN", "Infinity" and "-Infinity". Without it, serializing a non-finite double
    // throws. WriteIndented makes the output multi-line rather than compact. The Converters array
    // is empty, so every listed type uses the generator's built-in handling. A context built with
    // its own JsonSerializerOptions uses those options instead of these.
    [JsonSourceGenerationOptions(
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
        WriteIndented = true,
        Converters = new Type[] {

        })]
    [JsonSerializable(typeof(AISGData))]
    [JsonSerializable(typeof(AISGModemPowerChannel))]
    [JsonSerializable(typeof(DateTime))]
    [JsonSerializable(typeof(Dictionary<FrontPort, Dictionary<PimPal.CalStepId, PimPal.PimPalStep>>))]
    [JsonSerializable(typeof(Dictionary<FrontPort, List<Sweep>>))]
    [JsonSerializable(typeof(Dictionary<ModeId, MeasurementData>))]
    [JsonSerializable(typeof(Dictionary<int, int>))]
    [JsonSerializable(typeof(FrontPort))]
    [JsonSerializable(typeof(GroupPollData))]
    [JsonSerializable(typeof(InstrumentConfiguration))]
    [JsonSerializable(typeof(InstrumentGroupConfiguration))]
    [JsonSerializable(typeof(InstrumentGroupMode))]
    [JsonSerializable(typeof(List<Notification>))]
    [JsonSerializable(typeof(List<Product>))]
    [JsonSerializable(typeof(List<int>))]
    [JsonSerializable(typeof(List<object>))]
    [JsonSerializable(typeof(List<string>))]
    [JsonSerializable(typeof(Production.Metadata))]
    [JsonSerializable(typeof(ModeConfiguration))]
    [JsonSerializable(typeof(ModeConfigurationResult))]
    [JsonSerializable(typeof(ModeId))]
    [JsonSerializable(typeof(Notification))]
    [JsonSerializable(typeof(PollData))]
    [JsonSerializable(typeof(Production.ProductionState))]
    [JsonSerializable(typeof(Production.ResultEventArgs))]
    [JsonSerializable(typeof(Production.StepConfiguration))]
    [JsonSerializable(typeof(Production.StepEvent))]
    [JsonSerializable(typeof(PimPal.CalStepId))]
    [JsonSerializable(typeof(PimPal.CalibrationState))]
    [JsonSerializable(typeof(PimPal.StepProgressEventArgs))]
    [JsonSerializable(typeof(PimPal.StepsUpdatedEventArgs))]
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
    [JsonSerializable(typeof(Sweep))]
    [JsonSerializable(typeof(SweepProgressEventArgs))]
    [JsonSerializable(typeof(SweepResultEventArgs))]
    [JsonSerializable(typeof(SweepType))]
    [JsonSerializable(typeof(Verification))]
    [JsonSerializable(typeof(SystemConfiguration))]
    [JsonSerializable(typeof(Gardezo.Platform.Range))]
    [JsonSerializable(typeof(bool))]
    [JsonSerializable(typeof(byte))]
    [JsonSerializable(typeof(double))]
    [JsonSerializable(typeof(int))]
    [JsonSerializable(typeof(string))]
    [JsonSerializable(typeof(uint))]
    [JsonSerializable(typeof(SystemConfiguration))]
    [JsonSerializable(typeof(SystemConfiguration.Instrument))]
    [JsonSerializable(typeof(SystemConfiguration.InstrumentGroup))]
    [JsonSerializable(typeof(Production.TestResult))]
    [JsonSerializable(typeof(Production.TestStepEvent))]
    [JsonSerializable(typeof(TransmitterID))]
    [JsonSerializable(typeof(Use))]
    internal partial class WellebexBpimSourceGenerationContext : JsonSerializerContext
    {
    }
}
