using System.Text.Json.Serialization;

namespace Wellebex.Bpim;

using Gardezo.BpimCommon;
using Gardezo.BpimCommon.Production;
using Gardezo.Platform;
using Gardezo.Platform.Pim;
using Gardezo.PimPalClient;
using Range = Gardezo.Platform.Range;

#pragma warning disable CA1707
#pragma warning disable CA1034
#pragma warning disable CS1591

//
// For json serialiasation / deserialiasation
//

[JsonSourceGenerationOptions(
    WriteIndented = true,
    PropertyNameCaseInsensitive = true,
    NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals)]

[JsonSerializable(typeof(System.Collections.Generic.Dictionary<Gardezo.Platform.Pim.FrontPort, System.Collections.Generic.Dictionary<Gardezo.BpimCommon.PimPal.CalStepId, Gardezo.BpimCommon.PimPal.PimPalStep>>))]

[JsonSerializable(typeof(System.Collections.Generic.Dictionary<Gardezo.Platform.Pim.FrontPort, System.Collections.Generic.List<Gardezo.PimPalClient.Sweep>>))]

[JsonSerializable(typeof(System.Collections.Generic.Dictionary<Gardezo.BpimCommon.ModeId, Gardezo.BpimCommon.MeasurementData>))]

[JsonSerializable(typeof(System.Collections.Generic.Dictionary<System.Int32, System.Int32>))]

[JsonSerializable(typeof(Gardezo.Platform.Pim.FrontPort))]

[JsonSerializable(typeof(Gardezo.BpimCommon.Production.Metadata))]

[JsonSerializable(typeof(Gardezo.BpimCommon.Production.ProductionState))]
[JsonSerializable(typeof(Gardezo.BpimCommon.ModeConfiguration))]

[JsonSerializable(typeof(Gardezo.BpimCommon.AISGData))]
[JsonSerializable(typeof(Gardezo.BpimCommon.GroupPollData))]

[JsonSerializable(typeof(Gardezo.BpimCommon.AISGModemPowerChannel))]

[JsonSerializable(typeof(Gardezo.BpimCommon.InstrumentConfiguration))]

[JsonSerializable(typeof(Gardezo.BpimCommon.InstrumentGroupConfiguration))]
[JsonSerializable(typeof(Gardezo.BpimCommon.InstrumentGroupMode))]

[JsonSerializable(typeof(Gardezo.BpimCommon.ModeConfigurationResult))]
[JsonSerializable(typeof(Gardezo.BpimCommon.ModeId))]

[JsonSerializable(typeof(Gardezo.BpimCommon.Notification))]

[JsonSerializable(typeof(Gardezo.BpimCommon.PimPal.CalStepId))]
[JsonSerializable(typeof(Gardezo.BpimCommon.PimPal.CalibrationState))]
[JsonSerializable(typeof(Gardezo.BpimCommon.PimPal.StepProgressEventArgs))]
[JsonSerializable(typeof(Gardezo.BpimCommon.PimPal.StepsUpdatedEventArgs))]

[JsonSerializable(typeof(Gardezo.BpimCommon.Production.ResultEventArgs))]
[JsonSerializable(typeof(Gardezo.BpimCommon.Production.StepConfiguration))]
[JsonSerializable(typeof(Gardezo.BpimCommon.Production.StepEvent))]

[JsonSerializable(typeof(DateTime))]
[JsonSerializable(typeof(List<object>))]

[JsonSerializable(typeof(PollData))]
[JsonSerializable(typeof(ProductionState))]

[JsonSerializable(typeof(SystemConfiguration))]
[JsonSerializable(typeof(SystemConfiguration.Instrument))]
[JsonSerializable(typeof(SystemConfiguration.InstrumentGroup))]

[JsonSerializable(typeof(Gardezo.BpimCommon.Production.TestResult))]
[JsonSerializable(typeof(Gardezo.BpimCommon.Production.TestStepEvent))]

[JsonSerializable(typeof(List<Gardezo.BpimCommon.Notification>))]

[JsonSerializable(typeof(List<Gardezo.Platform.Pim.Product>))]
[JsonSerializable(typeof(Gardezo.Platform.Pim.TransmitterID))]

[JsonSerializable(typeof(List<int>))]
[JsonSerializable(typeof(List<string>))]

[JsonSerializable(typeof(Gardezo.BpimCommon.Use))]

// PIM PAL Start

[JsonSerializable(typeof(Gardezo.PimPalClient.AnalyserBandpassResult), TypeInfoPropertyName = "PimPalAnalyserBandpassResult")]
[JsonSerializable(typeof(Gardezo.PimPalClient.AnalyserBandpassResult.Point), TypeInfoPropertyName = "PimPalAnalyserBandpassResultPoint")]
[JsonSerializable(typeof(List<Gardezo.PimPalClient.AnalyserBandpassResult.Point>), TypeInfoPropertyName = "PimPalAnalyserBandpassResultPointList")]

[JsonSerializable(typeof(Gardezo.PimPalClient.CharacterisationConfiguration), TypeInfoPropertyName = "PimPalCharacterisationConfiguration")]
[JsonSerializable(typeof(Gardezo.PimPalClient.CharacterisationConfiguration.Band), TypeInfoPropertyName = "PimPalCharacterisationConfigurationBand")]
[JsonSerializable(typeof(Gardezo.PimPalClient.CharacterisationConfiguration.Point), TypeInfoPropertyName = "PimPalCharacterisationConfigurationPoint")]
[JsonSerializable(typeof(List<Gardezo.PimPalClient.CharacterisationConfiguration.Point>), TypeInfoPropertyName = "PimPalCharacterisationConfigurationPointList")]

[JsonSerializable(typeof(Gardezo.PimPalClient.DtfResult), TypeInfoPropertyName = "PimPalDtfResult")]
[JsonSerializable(typeof(Gardezo.PimPalClient.DtfResult.Point), TypeInfoPropertyName = "PimPalDtfResultPoint")]
[JsonSerializable(typeof(List<Gardezo.PimPalClient.DtfResult.Point>), TypeInfoPropertyName = "PimPalDtfResultPointList")]

[JsonSerializable(typeof(Gardezo.PimPalClient.DtpResult), TypeInfoPropertyName = "PimPalDtpResult")]
[JsonSerializable(typeof(Gardezo.PimPalClient.DtpResult.Point), TypeInfoPropertyName = "PimPalDtpResultPoint")]
[JsonSerializable(typeof(List<Gardezo.PimPalClient.DtpResult.Point>), TypeInfoPropertyName = "PimPalDtpResultPointList")]

[JsonSerializable(typeof(Gardezo.PimPalClient.NoiseFloorResult), TypeInfoPropertyName = "PimPalNoiseFloorResult")]
[JsonSerializable(typeof(Gardezo.PimPalClient.NoiseFloorResult.Point), TypeInfoPropertyName = "PimPalNoiseFloorResultPoint")]
[JsonSerializable(typeof(List<Gardezo.PimPalClient.NoiseFloorResult.Point>), TypeInfoPropertyName = "PimPalNoiseFloorResultPointList")]

[JsonSerializable(typeof(Gardezo.PimPalClient.ResidualPimResult), TypeInfoPropertyName = "PimPalResidualPimResult")]
[JsonSerializable(typeof(Gardezo.PimPalClient.ResidualPimResult.Point), TypeInfoPropertyName = "PimPalResidualPimResultPoint")]
[JsonSerializable(typeof(List<Gardezo.PimPalClient.ResidualPimResult.Point>), TypeInfoPropertyName = "PimPalResidualPimResultPointList")]

[JsonSerializable(typeof(Gardezo.PimPalClient.RtfPimBandpassResult), TypeInfoPropertyName = "PimPalRtfPimBandpassResult")]
[JsonSerializable(typeof(Gardezo.PimPalClient.RtfPimBandpassResult.Point), TypeInfoPropertyName = "PimPalRtfPimBandpassResultPoint")]
[JsonSerializable(typeof(List<Gardezo.PimPalClient.RtfPimBandpassResult.Point>), TypeInfoPropertyName = "PimPalRtfPimBandpassResultPointList")]

[JsonSerializable(typeof(Gardezo.PimPalClient.RtfRlBandpassResult), TypeInfoPropertyName = "PimPalRtfRlBandpassResult")]
[JsonSerializable(typeof(Gardezo.PimPalClient.RtfRlBandpassResult.Point), TypeInfoPropertyName = "PimPalRtfRlBandpassResultPoint")]
[JsonSerializable(typeof(List<Gardezo.PimPalClient.RtfRlBandpassResult.Point>), TypeInfoPropertyName = "PimPalRtfRlBandpassResultPointList")]

[JsonSerializable(typeof(Gardezo.PimPalClient.StandardPimResult), TypeInfoPropertyName = "PimPalStandardPimResult")]
[JsonSerializable(typeof(Gardezo.PimPalClient.StandardPimResult.Point), TypeInfoPropertyName = "PimPalStandardPimResultPoint")]
[JsonSerializable(typeof(List<Gardezo.PimPalClient.StandardPimResult.Point>), TypeInfoPropertyName = "PimPalStandardPimResultPointList")]

[JsonSerializable(typeof(Gardezo.PimPalClient.StandardRlResult), TypeInfoPropertyName = "PimPalStandardRlResult")]
[JsonSerializable(typeof(Gardezo.PimPalClient.StandardRlResult.Point), TypeInfoPropertyName = "PimPalStandardRlResultPoint")]
[JsonSerializable(typeof(List<Gardezo.PimPalClient.StandardRlResult.Point>), TypeInfoPropertyName = "PimPalStandardRlResultPointList")]

[JsonSerializable(typeof(Gardezo.PimPalClient.Sweep))]
[JsonSerializable(typeof(Gardezo.PimPalClient.SweepProgressEventArgs))]
[JsonSerializable(typeof(Gardezo.PimPalClient.SweepResultEventArgs))]
[JsonSerializable(typeof(Gardezo.PimPalClient.SweepType))]
[JsonSerializable(typeof(Gardezo.PimPalClient.Verification))]

// PIM PAL End

[JsonSerializable(typeof(Range))]

[JsonSerializable(typeof(bool))]
[JsonSerializable(typeof(byte))]
[JsonSerializable(typeof(double))]
[JsonSerializable(typeof(int))]
[JsonSerializable(typeof(string))]
[JsonSerializable(typeof(uint))]

internal partial class WellebexBpimSourceGenerationContext : JsonSerializerContext;
