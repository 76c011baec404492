/*
 * Declares a compile-time System.Text.Json serializer context. The attributes below name each root
 * type, and the source generator fills in the empty partial class with metadata plus a typed
 * property for each type. Callers hand the context, or one of those properties, to JsonSerializer
 * instead of relying on runtime reflection. A type or collection shape that is neither listed here
 * nor reachable through the members of a listed type has no metadata in this context, so
 * serializing it through the context fails at runtime. Every listed type shares the single set of
 * options declared on the class.
 */
using Gardezo;
using Gardezo.BpimCommon;
using Gardezo.BpimCommon.PimPal;
using Gardezo.BpimCommon.Production;
using Gardezo.PimPalClient;
using Gardezo.Platform;
using Gardezo.Platform.Pim;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Wellebex.Bpim
{
    // The options apply to every type in the context. Reads match JSON property names to members
    // without regard to case, so a key "modeid" binds to a member named ModeId. Output is
    // indented, and no custom converters are added. Double values NaN and the infinities are
    // written as the JSON strings "NaN", "Infinity" and "-Infinity" and read back from them, where
    // default handling rejects them. The TypeInfoPropertyName values keep the generated property
    // names distinct, because the many nested Point types and their List forms would otherwise
    // produce clashing names.
    [JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true, WriteIndented = true, Converters = [], NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals)]
    // The DateTime type needs an explicit mapping for the serializer context
    // BPIM
    [JsonSerializable(typeof(BpimCommon.AISGData))]
    [JsonSerializable(typeof(BpimCommon.AISGModemPowerChannel))]
    [JsonSerializable(typeof(DateTime))]
    [JsonSerializable(typeof(Dictionary<Platform.Pim.FrontPort, Dictionary<BpimCommon.PimPal.CalStepId, BpimCommon.PimPal.PimPalStep>>))]
    [JsonSerializable(typeof(Dictionary<Platform.Pim.FrontPort, List<PimPalClient.Sweep>>))]
    [JsonSerializable(typeof(Dictionary<BpimCommon.ModeId, BpimCommon.MeasurementData>))]
    [JsonSerializable(typeof(Dictionary<int, int>))]
    [JsonSerializable(typeof(Platform.Pim.FrontPort))]
    [JsonSerializable(typeof(BpimCommon.GroupPollData))]
    [JsonSerializable(typeof(BpimCommon.InstrumentConfiguration))]
    [JsonSerializable(typeof(BpimCommon.InstrumentGroupConfiguration))]
    [JsonSerializable(typeof(BpimCommon.InstrumentGroupMode))]
    [JsonSerializable(typeof(BpimCommon.PimPal.CalStepId))]
    [JsonSerializable(typeof(BpimCommon.PimPal.CalibrationState))]
    [JsonSerializable(typeof(BpimCommon.PimPal.StepProgressEventArgs))]
    [JsonSerializable(typeof(BpimCommon.PimPal.StepsUpdatedEventArgs))]
    [JsonSerializable(typeof(BpimCommon.SystemConfiguration))]
    // PimPalClient
    [JsonSerializable(typeof(PimPalClient.AnalyserBandpassResult), TypeInfoPropertyName = "PimPalAnalyserBandpassResult")]
    [JsonSerializable(typeof(PimPalClient.AnalyserBandpassResult.Point), TypeInfoPropertyName = "PimPalAnalyserBandpassResultPoint")]
    [JsonSerializable(typeof(PimPalClient.CharacterisationConfiguration), TypeInfoPropertyName = "PimPalCharacterisationConfiguration")]
    [JsonSerializable(typeof(PimPalClient.CharacterisationConfiguration.Band), TypeInfoPropertyName = "PimPalCharacterisationConfigurationBand")]
    [JsonSerializable(typeof(PimPalClient.CharacterisationConfiguration.Point), TypeInfoPropertyName = "PimPalCharacterisationConfigurationPoint")]
    [JsonSerializable(typeof(PimPalClient.DtfResult), TypeInfoPropertyName = "PimPalDtfResult")]
    [JsonSerializable(typeof(PimPalClient.DtfResult.Point), TypeInfoPropertyName = "PimPalDtfResultPoint")]
    [JsonSerializable(typeof(PimPalClient.DtpResult), TypeInfoPropertyName = "PimPalDtpResult")]
    [JsonSerializable(typeof(PimPalClient.DtpResult.Point), TypeInfoPropertyName = "PimPalDtpResultPoint")]
    [JsonSerializable(typeof(PimPalClient.NoiseFloorResult), TypeInfoPropertyName = "PimPalNoiseFloorResult")]
    [JsonSerializable(typeof(PimPalClient.NoiseFloorResult.Point), TypeInfoPropertyName = "PimPalNoiseFloorResultPoint")]
    [JsonSerializable(typeof(PimPalClient.ResidualPimResult), TypeInfoPropertyName = "PimPalResidualPimResult")]
    [JsonSerializable(typeof(PimPalClient.ResidualPimResult.Point), TypeInfoPropertyName = "PimPalResidualPimResultPoint")]
    [JsonSerializable(typeof(PimPalClient.RtfPimBandpassResult), TypeInfoPropertyName = "PimPalRtfPimBandpassResult")]
    [JsonSerializable(typeof(PimPalClient.RtfPimBandpassResult.Point), TypeInfoPropertyName = "PimPalRtfPimBandpassResultPoint")]
    [JsonSerializable(typeof(PimPalClient.RtfRlBandpassResult), TypeInfoPropertyName = "PimPalRtfRlBandpassResult")]
    [JsonSerializable(typeof(PimPalClient.RtfRlBandpassResult.Point), TypeInfoPropertyName = "PimPalRtfRlBandpassResultPoint")]
    [JsonSerializable(typeof(PimPalClient.StandardPimResult), TypeInfoPropertyName = "PimPalStandardPimResult")]
    [JsonSerializable(typeof(PimPalClient.StandardPimResult.Point), TypeInfoPropertyName = "PimPalStandardPimResultPoint")]
    [JsonSerializable(typeof(PimPalClient.StandardRlResult), TypeInfoPropertyName = "PimPalStandardRlResult")]
    [JsonSerializable(typeof(PimPalClient.StandardRlResult.Point), TypeInfoPropertyName = "PimPalStandardRlResultPoint")]
    [JsonSerializable(typeof(PimPalClient.Sweep))]
    [JsonSerializable(typeof(PimPalClient.SweepProgressEventArgs))]
    [JsonSerializable(typeof(PimPalClient.SweepResultEventArgs))]
    [JsonSerializable(typeof(PimPalClient.SweepType))]
    [JsonSerializable(typeof(PimPalClient.Verification))]
    // Generic
    [JsonSerializable(typeof(Platform.Range))]
    [JsonSerializable(typeof(List<PimPalClient.AnalyserBandpassResult.Point>), TypeInfoPropertyName = "PimPalAnalyserBandpassResultPointList")]
    [JsonSerializable(typeof(List<PimPalClient.CharacterisationConfiguration.Point>), TypeInfoPropertyName = "PimPalCharacterisationConfigurationPointList")]
    [JsonSerializable(typeof(List<PimPalClient.DtfResult.Point>), TypeInfoPropertyName = "PimPalDtfResultPointList")]
    [JsonSerializable(typeof(List<PimPalClient.DtpResult.Point>), TypeInfoPropertyName = "PimPalDtpResultPointList")]
    [JsonSerializable(typeof(List<PimPalClient.NoiseFloorResult.Point>), TypeInfoPropertyName = "PimPalNoiseFloorResultPointList")]
    [JsonSerializable(typeof(List<PimPalClient.ResidualPimResult.Point>), TypeInfoPropertyName = "PimPalResidualPimResultPointList")]
    [JsonSerializable(typeof(List<PimPalClient.RtfPimBandpassResult.Point>), TypeInfoPropertyName = "PimPalRtfPimBandpassResultPointList")]
    [JsonSerializable(typeof(List<PimPalClient.RtfRlBandpassResult.Point>), TypeInfoPropertyName = "PimPalRtfRlBandpassResultPointList")]
    [JsonSerializable(typeof(List<PimPalClient.StandardPimResult.Point>), TypeInfoPropertyName = "PimPalStandardPimResultPointList")]
    [JsonSerializable(typeof(List<PimPalClient.StandardRlResult.Point>), TypeInfoPropertyName = "PimPalStandardRlResultPointList")]
    [JsonSerializable(typeof(List<BpimCommon.Notification>))]
    [JsonSerializable(typeof(List<Platform.Pim.Product>))]
    [JsonSerializable(typeof(List<int>))]
    [JsonSerializable(typeof(List<Object>))]
    [JsonSerializable(typeof(List<String>))]
    [JsonSerializable(typeof(BpimCommon.Production.Metadata))]
    [JsonSerializable(typeof(BpimCommon.ModeConfiguration))]
    [JsonSerializable(typeof(BpimCommon.ModeConfigurationResult))]
    [JsonSerializable(typeof(BpimCommon.ModeId))]
    [JsonSerializable(typeof(BpimCommon.Notification))]
    [JsonSerializable(typeof(BpimCommon.PollData))]
    [JsonSerializable(typeof(BpimCommon.Production.ProductionState))]
    [JsonSerializable(typeof(BpimCommon.Production.ResultEventArgs))]
    [JsonSerializable(typeof(BpimCommon.Production.StepConfiguration))]
    [JsonSerializable(typeof(BpimCommon.Production.StepEvent))]
    [JsonSerializable(typeof(BpimCommon.SystemConfiguration))]
    [JsonSerializable(typeof(BpimCommon.SystemConfiguration.Instrument))]
    [JsonSerializable(typeof(BpimCommon.SystemConfiguration.InstrumentGroup))]
    [JsonSerializable(typeof(BpimCommon.Production.TestResult))]
    [JsonSerializable(typeof(BpimCommon.Production.TestStepEvent))]
    [JsonSerializable(typeof(TransmitterID))]
    [JsonSerializable(typeof(BpimCommon.Use))]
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
