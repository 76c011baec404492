/*
 * Declares a System.Text.Json source-generation context: at build time the generator emits
 * serialization metadata for every type listed in the JsonSerializable attributes. Code can then
 * serialize and deserialize these types through the context's generated type-info properties
 * instead of runtime reflection. The list covers primitives, collections, configuration,
 * production, notification and calibration types, plus the sweep result types and their point
 * lists. The generator also follows the public properties of each listed type and includes the
 * types it finds there. A type that is neither listed nor reachable this way has no metadata in
 * this context, so new payload types must be registered here before they are passed through it.
 */
using Gardezo.BpimCommon;
using Gardezo.BpimCommon.PimPal;
using Gardezo.Platform;
using Gardezo.Platform.Pim;
using Gardezo.PimPalClient;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Wellebex.Bpim
{
    // WriteIndented makes the output multi-line. PropertyNameCaseInsensitive lets reads match JSON
    // keys such as "name" or "NAME" to a property called Name. AllowNamedFloatingPointLiterals
    // writes double NaN and infinities as the strings "NaN", "Infinity" and "-Infinity" and
    // accepts them on read, where plain numbers would fail. TypeInfoPropertyName is needed below
    // because each generated property is named after the type's simple name. Every result class
    // has a nested type called Point, so two of them would both yield properties named Point and
    // PointList, which the generator cannot emit. The "PimPal" prefixes give each one its own
    // name, for example PimPalDtfResultPoint.
    [JsonSourceGenerationOptions(WriteIndented = true, PropertyNameCaseInsensitive = true, NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals)]
    [JsonSerializable(typeof(int))]
    [JsonSerializable(typeof(uint))]
    [JsonSerializable(typeof(bool))]
    [JsonSerializable(typeof(double))]
    [JsonSerializable(typeof(byte))]
    [JsonSerializable(typeof(string))]
    [JsonSerializable(typeof(System.DateTime))]
    [JsonSerializable(typeof(List<int>))]
    [JsonSerializable(typeof(List<object>))]
    [JsonSerializable(typeof(List<string>))]
    [JsonSerializable(typeof(Dictionary<int, int>))]

    [JsonSerializable(typeof(AISGData))]
    [JsonSerializable(typeof(AISGModemPowerChannel))]
    [JsonSerializable(typeof(GroupPollData))]
    [JsonSerializable(typeof(ModeId))]
    [JsonSerializable(typeof(Dictionary<ModeId, MeasurementData>))]
    [JsonSerializable(typeof(InstrumentConfiguration))]
    [JsonSerializable(typeof(InstrumentGroupConfiguration))]
    [JsonSerializable(typeof(InstrumentGroupMode))]
    [JsonSerializable(typeof(SystemConfiguration))]
    [JsonSerializable(typeof(SystemConfiguration.Instrument))]
    [JsonSerializable(typeof(SystemConfiguration.InstrumentGroup))]

    [JsonSerializable(typeof(List<Notification>))]
    [JsonSerializable(typeof(ModeConfiguration))]
    [JsonSerializable(typeof(ModeConfigurationResult))]
    [JsonSerializable(typeof(Production.Metadata))]
    [JsonSerializable(typeof(PollData))]
    [JsonSerializable(typeof(Notification))]
    [JsonSerializable(typeof(Production.TestResult))]
    [JsonSerializable(typeof(Production.TestStepEvent))]
    [JsonSerializable(typeof(Production.StepConfiguration))]
    [JsonSerializable(typeof(Production.ProductionState))]
    [JsonSerializable(typeof(Production.StepEvent))]
    [JsonSerializable(typeof(Production.ResultEventArgs))]

    [JsonSerializable(typeof(TransmitterID))]
    [JsonSerializable(typeof(FrontPort))]
    [JsonSerializable(typeof(List<Product>))]

    // PimPal   
    [JsonSerializable(typeof(CalibrationState))]
    [JsonSerializable(typeof(Use))]
    [JsonSerializable(typeof(CalStepId))]
    [JsonSerializable(typeof(Dictionary<FrontPort, Dictionary<CalStepId, PimPalStep>>))]
    [JsonSerializable(typeof(StepsUpdatedEventArgs))]
    [JsonSerializable(typeof(StepProgressEventArgs))]        
    [JsonSerializable(typeof(Dictionary<FrontPort, List<Sweep>>))]
    [JsonSerializable(typeof(Sweep))]
    [JsonSerializable(typeof(SweepResultEventArgs))]
    [JsonSerializable(typeof(SweepProgressEventArgs))]
    
    [JsonSerializable(typeof(DtpResult), TypeInfoPropertyName = "PimPalDtpResult")]
    [JsonSerializable(typeof(SweepType))]
    [JsonSerializable(typeof(Gardezo.Platform.Range))]
    [JsonSerializable(typeof(List<DtpResult.Point>), TypeInfoPropertyName = "PimPalDtpResultPointList")]
    [JsonSerializable(typeof(DtpResult.Point), TypeInfoPropertyName = "PimPalDtpResultPoint")]
    
    [JsonSerializable(typeof(DtfResult), TypeInfoPropertyName = "PimPalDtfResult")]
    [JsonSerializable(typeof(List<DtfResult.Point>), TypeInfoPropertyName = "PimPalDtfResultPointList")]
    [JsonSerializable(typeof(DtfResult.Point), TypeInfoPropertyName = "PimPalDtfResultPoint")]
    
    [JsonSerializable(typeof(ResidualPimResult), TypeInfoPropertyName = "PimPalResidualPimResult")]
    [JsonSerializable(typeof(List<ResidualPimResult.Point>), TypeInfoPropertyName = "PimPalResidualPimResultPointList")]
    [JsonSerializable(typeof(ResidualPimResult.Point), TypeInfoPropertyName = "PimPalResidualPimResultPoint")]

    [JsonSerializable(typeof(NoiseFloorResult), TypeInfoPropertyName = "PimPalNoiseFloorResult")]
    [JsonSerializable(typeof(List<NoiseFloorResult.Point>), TypeInfoPropertyName = "PimPalNoiseFloorResultPointList")]
    [JsonSerializable(typeof(NoiseFloorResult.Point), TypeInfoPropertyName = "PimPalNoiseFloorResultPoint")]

    [JsonSerializable(typeof(StandardPimResult), TypeInfoPropertyName = "PimPalStandardPimResult")]
    [JsonSerializable(typeof(List<StandardPimResult.Point>), TypeInfoPropertyName = "PimPalStandardPimResultPointList")]
    [JsonSerializable(typeof(StandardPimResult.Point), TypeInfoPropertyName = "PimPalStandardPimResultPoint")]

    [JsonSerializable(typeof(AnalyserBandpassResult), TypeInfoPropertyName = "PimPalAnalyserBandpassResult")]
    [JsonSerializable(typeof(List<AnalyserBandpassResult.Point>), TypeInfoPropertyName = "PimPalAnalyserBandpassResultPointList")]
    [JsonSerializable(typeof(AnalyserBandpassResult.Point), TypeInfoPropertyName = "PimPalAnalyserBandpassResultPoint")]

    [JsonSerializable(typeof(RtfPimBandpassResult), TypeInfoPropertyName = "PimPalRtfPimBandpassResult")]
    [JsonSerializable(typeof(List<RtfPimBandpassResult.Point>), TypeInfoPropertyName = "PimPalRtfPimBandpassResultPointList")]
    [JsonSerializable(typeof(RtfPimBandpassResult.Point), TypeInfoPropertyName = "PimPalRtfPimBandpassResultPoint")]

    [JsonSerializable(typeof(RtfRlBandpassResult), TypeInfoPropertyName = "PimPalRtfRlBandpassResult")]
    [JsonSerializable(typeof(List<RtfRlBandpassResult.Point>), TypeInfoPropertyName = "PimPalRtfRlBandpassResultPointList")]
    [JsonSerializable(typeof(RtfRlBandpassResult.Point), TypeInfoPropertyName = "PimPalRtfRlBandpassResultPoint")]

    [JsonSerializable(typeof(StandardRlResult), TypeInfoPropertyName = "PimPalStandardRlResult")]
    [JsonSerializable(typeof(List<StandardRlResult.Point>), TypeInfoPropertyName = "PimPalStandardRlResultPointList")]
    [JsonSerializable(typeof(StandardRlResult.Point), TypeInfoPropertyName = "PimPalStandardRlResultPoint")]
            
    [JsonSerializable(typeof(Verification))]
    
    [JsonSerializable(typeof(CharacterisationConfiguration), TypeInfoPropertyName = "PimPalCharacterisationConfiguration")]
    [JsonSerializable(typeof(List<CharacterisationConfiguration.Point>), TypeInfoPropertyName = "PimPalCharacterisationConfigurationPointList")]
    [JsonSerializable(typeof(CharacterisationConfiguration.Point), TypeInfoPropertyName = "PimPalCharacterisationConfigurationPoint")]
    [JsonSerializable(typeof(CharacterisationConfiguration.Band), TypeInfoPropertyName = "PimPalCharacterisationConfigurationBand")] 
    
    
    partial class WellebexBpimSourceGenerationContext : JsonSerializerContext
    {
    }
}
