using System;
using System.Dynamic;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
namespace Wellebex.Bpim
{
    internal partial class WellebexBpimSourceGenerationContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Gardezo.PimPalClient.RtfPimBandpassResult.Point> _PimPalRtfPimBandpassResultPoint;
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Gardezo.PimPalClient.RtfPimBandpassResult.Point> PimPalRtfPimBandpassResultPoint
        {
            get => _PimPalRtfPimBandpassResultPoint ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Gardezo.PimPalClient.RtfPimBandpassResult.Point>)Options.GetTypeInfo(typeof(global::Gardezo.PimPalClient.RtfPimBandpassResult.Point));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Gardezo.PimPalClient.RtfPimBandpassResult.Point> Create_PimPalRtfPimBandpassResultPoint(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Gardezo.PimPalClient.RtfPimBandpassResult.Point>(options, out JsonTypeInfo<global::Gardezo.PimPalClient.RtfPimBandpassResult.Point> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::Gardezo.PimPalClient.RtfPimBandpassResult.Point> objectInfo = new()
                {
                    ObjectCreator = static () => new global::Gardezo.PimPalClient.RtfPimBandpassResult.Point(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => PimPalRtfPimBandpassResultPointPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Gardezo.PimPalClient.RtfPimBandpassResult.Point).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = PimPalRtfPimBandpassResultPointSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Gardezo.PimPalClient.RtfPimBandpassResult.Point>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] PimPalRtfPimBandpassResultPointPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[3];

            var info0 = new JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Gardezo.PimPalClient.RtfPimBandpassResult.Point),
                Converter = null,
                Getter = static obj => ((global::Gardezo.PimPalClient.RtfPimBandpassResult.Point)obj).LoFrequency_kHz,
                Setter = static (obj, value) => ((global::Gardezo.PimPalClient.RtfPimBandpassResult.Point)obj).LoFrequency_kHz = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "LoFrequency_kHz",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Gardezo.PimPalClient.RtfPimBandpassResult.Point).GetProperty("LoFrequency_kHz", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(double), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<double>(options, info0);

            var info1 = new JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Gardezo.PimPalClient.RtfPimBandpassResult.Point),
                Converter = null,
                Getter = static obj => ((global::Gardezo.PimPalClient.RtfPimBandpassResult.Point)obj).PrimaryPower_dBm,
                Setter = static (obj, value) => ((global::Gardezo.PimPalClient.RtfPimBandpassResult.Point)obj).PrimaryPower_dBm = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "PrimaryPower_dBm",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Gardezo.PimPalClient.RtfPimBandpassResult.Point).GetProperty("PrimaryPower_dBm", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(double), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<double>(options, info1);

            var info2 = new JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Gardezo.PimPalClient.RtfPimBandpassResult.Point),
                Converter = null,
                Getter = static obj => ((global::Gardezo.PimPalClient.RtfPimBandpassResult.Point)obj).ReferencePower_dBm,
                Setter = static (obj, value) => ((global::Gardezo.PimPalClient.RtfPimBandpassResult.Point)obj).ReferencePower_dBm = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ReferencePower_dBm",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Gardezo.PimPalClient.RtfPimBandpassResult.Point).GetProperty("ReferencePower_dBm", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(double), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo<double>(options, info2);

            return properties;
        }

        private void PimPalRtfPimBandpassResultPointSerializeHandler(Utf8JsonWriter writer, global::Gardezo.PimPalClient.RtfPimBandpassResult.Point value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            writer.WriteNumber(PropName_LoFrequency_kHz, value.LoFrequency_kHz);
            writer.WriteNumber(PropName_PrimaryPower_dBm, value.PrimaryPower_dBm);
            writer.WriteNumber(PropName_ReferencePower_dBm, value.ReferencePower_dBm);
            writer.WriteEndObject();
        }

        private void PimPalRtfPimBandpassResultSerializeHandler(Utf8JsonWriter writer, global::Gardezo.PimPalClient.RtfPimBandpassResult value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            writer.WritePropertyName(PropName_SweepType);
            JsonSerializer.Serialize(writer, ((global::Gardezo.PimPalClient.Result)value).SweepType, SweepType);
            writer.WriteNumber(PropName_TxPowerSetpoint_dBm, value.TxPowerSetpoint_dBm);
            writer.WriteNumber(PropName_Tx1Frequency_kHz, value.Tx1Frequency_kHz);
            writer.WriteNumber(PropName_Tx2Frequency_kHz, value.Tx2Frequency_kHz);
            writer.WriteString(PropName_Product, value.Product);
            writer.WriteNumber(PropName_RxFrequency_kHz, value.RxFrequency_kHz);
            writer.WritePropertyName(PropName_Points);
            PimPalRtfPimBandpassResultPointListSerializeHandler(writer, value.Points);
            writer.WriteString(PropName_Created, ((global::Gardezo.PimPalClient.Result)value).Created);
            writer.WriteString(PropName_ClientSoftwareName, ((global::Gardezo.PimPalClient.Result)value).ClientSoftwareName);
            writer.WriteString(PropName_ClientSoftwareVersion, ((global::Gardezo.PimPalClient.Result)value).ClientSoftwareVersion);
            writer.WriteString(PropName_ServerSoftwareVersion, ((global::Gardezo.PimPalClient.Result)value).ServerSoftwareVersion);
            writer.WriteString(PropName_Model, ((global::Gardezo.PimPalClient.Result)value).Model);
            writer.WriteString(PropName_SerialNumber, ((global::Gardezo.PimPalClient.Result)value).SerialNumber);
            writer.WriteString(PropName_Band, ((global::Gardezo.PimPalClient.Result)value).Band);
            writer.WritePropertyName(PropName_Analyser);
            AnalyserSerializeHandler(writer, ((global::Gardezo.PimPalClient.Result)value).Analyser);
            writer.WritePropertyName(PropName_Dut);
            DutSerializeHandler(writer, ((global::Gardezo.PimPalClient.Result)value).Dut);

            writer.WriteEndObject();
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Gardezo.PimPalClient.RtfRlBandpassResult> _PimPalRtfRlBandpassResult;
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Gardezo.PimPalClient.RtfRlBandpassResult> PimPalRtfRlBandpassResult
        {
            get => _PimPalRtfRlBandpassResult ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Gardezo.PimPalClient.RtfRlBandpassResult>)Options.GetTypeInfo(typeof(global::Gardezo.PimPalClient.RtfRlBandpassResult));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Gardezo.PimPalClient.RtfRlBandpassResult> Create_PimPalRtfRlBandpassResult(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Gardezo.PimPalClient.RtfRlBandpassResult>(options, out JsonTypeInfo<global::Gardezo.PimPalClient.RtfRlBandpassResult> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::Gardezo.PimPalClient.RtfRlBandpassResult> objectInfo = new()
                {
                    ObjectCreator = static () => new global::Gardezo.PimPalClient.RtfRlBandpassResult(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => PimPalRtfRlBandpassResultPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Gardezo.PimPalClient.RtfRlBandpassResult).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = PimPalRtfRlBandpassResultSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Gardezo.PimPalClient.RtfRlBandpassResult>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
