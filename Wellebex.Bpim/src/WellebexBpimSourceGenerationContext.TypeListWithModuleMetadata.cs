using System;
using System.Collections.Generic;
using Gardezo.BpimCommon;
using Gardezo.BpimCommon.PimPal;
using Gardezo.BpimCommon.Production;
using Gardezo.Platform.Pim;
using Gardezo.PimPalClient;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Wellebex.Bpim;

[JsonSourceGenerationOptions(
	Converters = new Type[] {},
	PropertyNameCaseInsensitive = true,
	NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
	WriteIndented = true)]

[JsonSerializable(typeof(AISGData))]
[JsonSerializable(typeof(AISGModemPowerChannel))]
[JsonSerializable(typeof(System.DateTime))]
[JsonSerializable(typeof(Dictionary<FrontPort,Dictionary<CalStepId,PimPalStep>>))]
[JsonSerializable(typeof(Dictionary<FrontPort,List<Sweep>>))]
[JsonSerializable(typeof(Dictionary<ModeId,MeasurementData>))]
[JsonSerializable(typeof(Dictionary<int,int>))]
[JsonSerializable(typeof(FrontPort))]
[JsonSerializable(typeof(GroupPollData))]
[JsonSerializable(typeof(InstrumentConfiguration))]
[JsonSerializable(typeof(InstrumentGroupConfiguration))]
[JsonSerializable(typeof(InstrumentGroupMode))]
[JsonSerializable(typeof(CalStepId))]
[JsonSerializable(typeof(CalibrationState))]
[JsonSerializable(typeof(StepProgressEventArgs))]
[JsonSerializable(typeof(StepsUpdatedEventArgs))]
[JsonSerializable(typeof(SystemConfiguration))]
[JsonSerializable(typeof(AnalyserBandpassResult),TypeInfoPropertyName = "PimPalAnalyserBandpassResult")]
[JsonSerializable(typeof(AnalyserBandpassResult.Point),TypeInfoPropertyName = "PimPalAnalyserBandpassResultPoint")]
[JsonSerializable(typeof(CharacterisationConfiguration),TypeInfoPropertyName = "PimPalCharacterisationConfiguration")]
[JsonSerializable(typeof(CharacterisationConfiguration.Band),TypeInfoPropertyName = "PimPalCharacterisationConfigurationBand")]
[JsonSerializable(typeof(CharacterisationConfiguration.Point),TypeInfoPropertyName = "PimPalCharacterisationConfigurationPoint")]
[JsonSerializable(typeof(DtfResult),TypeInfoPropertyName = "PimPalDtfResult")]
[JsonSerializable(typeof(DtfResult.Point),TypeInfoPropertyName = "PimPalDtfResultPoint")]
[JsonSerializable(typeof(DtpResult),TypeInfoPropertyName = "PimPalDtpResult")]
[JsonSerializable(typeof(DtpResult.Point),TypeInfoPropertyName = "PimPalDtpResultPoint")]
[JsonSerializable(typeof(NoiseFloorResult),TypeInfoPropertyName = "PimPalNoiseFloorResult")]
[JsonSerializable(typeof(NoiseFloorResult.Point),TypeInfoPropertyName = "PimPalNoiseFloorResultPoint")]
[JsonSerializable(typeof(ResidualPimResult),TypeInfoPropertyName = "PimPalResidualPimResult")]
[JsonSerializable(typeof(ResidualPimResult.Point),TypeInfoPropertyName = "PimPalResidualPimResultPoint")]
[JsonSerializable(typeof(RtfPimBandpassResult),TypeInfoPropertyName = "PimPalRtfPimBandpassResult")]
[JsonSerializable(typeof(RtfPimBandpassResult.Point),TypeInfoPropertyName = "PimPalRtfPimBandpassResultPoint")]
[JsonSerializable(typeof(RtfRlBandpassResult),TypeInfoPropertyName = "PimPalRtfRlBandpassResult")]
[JsonSerializable(typeof(RtfRlBandpassResult.Point),TypeInfoPropertyName = "PimPalRtfRlBandpassResultPoint")]
[JsonSerializable(typeof(StandardPimResult),TypeInfoPropertyName = "PimPalStandardPimResult")]
[JsonSerializable(typeof(StandardPimResult.Point),TypeInfoPropertyName = "PimPalStandardPimResultPoint")]
[JsonSerializable(typeof(StandardRlResult),TypeInfoPropertyName = "PimPalStandardRlResult")]
[JsonSerializable(typeof(StandardRlResult.Point),TypeInfoPropertyName = "PimPalStandardRlResultPoint")]
[JsonSerializable(typeof(Sweep))]
[JsonSerializable(typeof(SweepProgressEventArgs))]
[JsonSerializable(typeof(SweepResultEventArgs))]
[JsonSerializable(typeof(SweepType))]
[JsonSerializable(typeof(Verification))]
[JsonSerializable(typeof(Gardezo.Platform.Range))]
[JsonSerializable(typeof(List<AnalyserBandpassResult.Point>),TypeInfoPropertyName = "PimPalAnalyserBandpassResultPointList")]
[JsonSerializable(typeof(List<CharacterisationConfiguration.Point>),TypeInfoPropertyName = "PimPalCharacterisationConfigurationPointList")]
[JsonSerializable(typeof(List<DtfResult.Point>),TypeInfoPropertyName = "PimPalDtfResultPointList")]
[JsonSerializable(typeof(List<DtpResult.Point>),TypeInfoPropertyName = "PimPalDtpResultPointList")]
[JsonSerializable(typeof(List<NoiseFloorResult.Point>),TypeInfoPropertyName = "PimPalNoiseFloorResultPointList")]
[JsonSerializable(typeof(List<ResidualPimResult.Point>),TypeInfoPropertyName = "PimPalResidualPimResultPointList")]
[JsonSerializable(typeof(List<RtfPimBandpassResult.Point>),TypeInfoPropertyName = "PimPalRtfPimBandpassResultPointList")]
[JsonSerializable(typeof(List<RtfRlBandpassResult.Point>),TypeInfoPropertyName = "PimPalRtfRlBandpassResultPointList")]
[JsonSerializable(typeof(List<StandardPimResult.Point>),TypeInfoPropertyName = "PimPalStandardPimResultPointList")]
[JsonSerializable(typeof(List<StandardRlResult.Point>),TypeInfoPropertyName = "PimPalStandardRlResultPointList")]
[JsonSerializable(typeof(List<Notification>))]
[JsonSerializable(typeof(List<Gardezo.Platform.Pim.Product>))]
[JsonSerializable(typeof(List<int>))]
[JsonSerializable(typeof(List<object>))]
[JsonSerializable(typeof(List<string>))]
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

[JsonSerializable(typeof(Gardezo.BpimCommon.Use))]

[JsonSerializable(typeof(bool))]
[JsonSerializable(typeof(byte))]
[JsonSerializable(typeof(double))]
[JsonSerializable(typeof(int))]
[JsonSerializable(typeof(string))]
[JsonSerializable(typeof(uint))]

internal partial class WellebexBpimSourceGenerationContext : JsonSerializerContext, IJsonTypeInfoResolver
{
	private static JsonPropertyInfo[] ModulePropInit(JsonSerializerOptions options)
	{
		var info = new JsonPropertyInfo[]
		{
			JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
			{
				IsProperty = true,
				IsPublic = true,
				IsVirtual = false,
				DeclaringType = typeof(InstrumentConfiguration.Module),
				Converter = null,
				Getter = obj => ((InstrumentConfiguration.Module)obj).Model,
				Setter = (obj, value) => ((InstrumentConfiguration.Module)obj).Model = value,
				IgnoreCondition = null,
				HasJsonInclude = false,
				IsExtensionData = false,
				NumberHandling = null,
				PropertyName = "Model",
				JsonPropertyName = null,
#if NETCOREAPP3_0_OR_GREATER
				AttributeProviderFactory = () => typeof(InstrumentConfiguration.Module).GetProperty("Model", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
#endif
			}),
			JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<uint>
			{
				IsProperty = true,
				IsPublic = true,
				IsVirtual = false,
				DeclaringType = typeof(InstrumentConfiguration.Module),
				Converter = null,
				Getter = obj => ((InstrumentConfiguration.Module)obj).BuildStandard,
				Setter = (obj, value) => ((InstrumentConfiguration.Module)obj).BuildStandard = value,
				IgnoreCondition = null,
				HasJsonInclude = false,
				IsExtensionData = false,
				NumberHandling = null,
				PropertyName = "BuildStandard",
				JsonPropertyName = null,
#if NETCOREAPP3_0_OR_GREATER
				AttributeProviderFactory = () => typeof(InstrumentConfiguration.Module).GetProperty("BuildStandard", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(uint), global::System.Array.Empty<global::System.Type>(), null),
#endif
			}),
			JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
			{
				IsProperty = true,
				IsPublic = true,
				IsVirtual = false,
				DeclaringType = typeof(InstrumentConfiguration.Module),
				Converter = null,
				Getter = obj => ((InstrumentConfiguration.Module)obj).SerialNumber,
				Setter = (obj, value) => ((InstrumentConfiguration.Module)obj).SerialNumber = value,
				IgnoreCondition = null,
				HasJsonInclude = false,
				IsExtensionData = false,
				NumberHandling = null,
				PropertyName = "SerialNumber",
				JsonPropertyName = null,
#if NETCOREAPP3_0_OR_GREATER
				AttributeProviderFactory = () => typeof(InstrumentConfiguration.Module).GetProperty("SerialNumber", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
#endif
			}),
			JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<global::System.DateTime?>
			{
				IsProperty = true,
				IsPublic = true,
				IsVirtual = false,
				DeclaringType = typeof(InstrumentConfiguration.Module),
				Converter =  null,
				Getter = obj => ((InstrumentConfiguration.Module)obj).CalDate,
				Setter = (obj, value) => ((InstrumentConfiguration.Module)obj).CalDate = value,
				IgnoreCondition = null,
				HasJsonInclude = false,
				IsExtensionData = false,
				NumberHandling = null,
				PropertyName = "CalDate",
				JsonPropertyName = null,
#if NETCOREAPP3_0_OR_GREATER
				AttributeProviderFactory = () => typeof(InstrumentConfiguration.Module).GetProperty("CalDate", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.DateTime?), global::System.Array.Empty<global::System.Type>(), null),
#endif
			}),
			JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<global::System.DateTime>
			{
				IsProperty = true,
				IsPublic = true,
				IsVirtual = false,
				DeclaringType = typeof(InstrumentConfiguration.Module),
				Converter = null,
				Getter = obj => ((InstrumentConfiguration.Module)obj).CalDueDate,
				Setter = (obj, value) => ((InstrumentConfiguration.Module)obj).CalDueDate = value,
				IgnoreCondition = null,
				HasJsonInclude = false,
				IsExtensionData = false,
				NumberHandling = null,
				PropertyName = "CalDueDate",
				JsonPropertyName = null,
#if NETCOREAPP3_0_OR_GREATER
				AttributeProviderFactory = () => typeof(InstrumentConfiguration.Module).GetProperty("CalDueDate", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.DateTime), global::System.Array.Empty<global::System.Type>(), null),
#endif
			})
		};

		return info;
	}
	private void ModuleSerializeHandler(System.Text.Json.Utf8JsonWriter writer, InstrumentConfiguration.Module value)
	{
		if (value == null)
		{
			writer.WriteNullValue();
			return;
		}
		writer.WriteStartObject();
		writer.WriteString(PropName_Model, value.Model);
		writer.WriteNumber(PropName_BuildStandard, value.BuildStandard);
		writer.WriteString(PropName_SerialNumber, value.SerialNumber);
		writer.WritePropertyName(PropName_CalDate);
		JsonSerializer.Serialize(writer, value.CalDate, NullableDateTime);
		writer.WriteString(PropName_CalDueDate, value.CalDueDate);
		writer.WriteEndObject();
	}
	public JsonTypeInfo<InstrumentConfiguration.ResponseData> ResponseData => _ResponseData ?? (_ResponseData = (JsonTypeInfo<InstrumentConfiguration.ResponseData>)Options.GetTypeInfo(typeof(InstrumentConfiguration.ResponseData)));
	private JsonTypeInfo<InstrumentConfiguration.ResponseData> Create_ResponseData(JsonSerializerOptions options)
	{
		if (!TryGetTypeInfoForRuntimeCustomConverter<InstrumentConfiguration.ResponseData>(options, out JsonTypeInfo<InstrumentConfiguration.ResponseData> jsonTypeInfo))
		{
			jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, new JsonObjectInfoValues<InstrumentConfiguration.ResponseData>
			{
				SerializeHandler = ResponseDataSerializeHandler,
				ObjectCreator = static () => new InstrumentConfiguration.ResponseData(),
#if NETCOREAPP3_0_OR_GREATER
				ConstructorAttributeProviderFactory = static () => typeof(InstrumentConfiguration.ResponseData).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
#endif
				PropertyMetadataInitializer = _ => ResponseDataPropInit(options),
			});
			jsonTypeInfo.NumberHandling = null;
		}

		jsonTypeInfo.OriginatingResolver = this;
		return jsonTypeInfo;
	}
}
