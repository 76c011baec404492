#pragma warning disable
#nullable disable annotations // Disable the nullable directive in the generated code, to support compiling by older language versions
#nullable disable warnings // Suppress warnings about nullability mismatch
#pragma warning restore warnings
namespace Wellebex.Bpim
{
    using global::System;
    using global::System.Buffers;
    using global::System.Collections.Generic;
    using global::System.Diagnostics.CodeAnalysis;
    using global::System.Reflection;
    using global::System.Text.Encodings.Web;
    using global::System.Text.Json;
    using global::System.Text.Json.Nodes;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Converters;
    using global::System.Text.Json.Serialization.Metadata;

    internal partial class WellebexBpimSourceGenerationContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        private static JsonPropertyInfo[] RtfSweepPointPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[8];
            var info0 = new JsonPropertyInfoValues<double>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Gardezo.Platform.Pim.RtfSweepPoint),
                Converter = null,
                Getter = static obj => ((global::Gardezo.Platform.Pim.RtfSweepPoint)obj).Frequency_kHz,
                Setter = static (obj, value) => ((global::Gardezo.Platform.Pim.RtfSweepPoint)obj).Frequency_kHz = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Frequency_kHz",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Gardezo.Platform.Pim.RtfSweepPoint).GetProperty("Frequency_kHz", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(double), Array.Empty<global::System.Type>(), null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            var info1 = new JsonPropertyInfoValues<global::Gardezo.Platform.Pim.RtfMode>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Gardezo.Platform.Pim.RtfSweepPoint),
                Converter = null,
                Getter = static obj => ((global::Gardezo.Platform.Pim.RtfSweepPoint)obj).Mode,
                Setter = static (obj, value) => ((global::Gardezo.Platform.Pim.RtfSweepPoint)obj).Mode = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Mode",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Gardezo.Platform.Pim.RtfSweepPoint).GetProperty("Mode", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(global::Gardezo.Platform.Pim.RtfMode), Array.Empty<global::System.Type>(), null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
            var info2 = new JsonPropertyInfoValues<double>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Gardezo.Platform.Pim.RtfSweepPoint),
                Converter = null,
                Getter = static obj => ((global::Gardezo.Platform.Pim.RtfSweepPoint)obj).PrimaryPower_dBm,
                Setter = static (obj, value) => ((global::Gardezo.Platform.Pim.RtfSweepPoint)obj).PrimaryPower_dBm = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "PrimaryPower_dBm",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Gardezo.Platform.Pim.RtfSweepPoint).GetProperty("PrimaryPower_dBm", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(double), Array.Empty<global::System.Type>(), null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);
            var info3 = new JsonPropertyInfoValues<double>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Gardezo.Platform.Pim.RtfSweepPoint),
                Converter = null,
                Getter = static obj => ((global::Gardezo.Platform.Pim.RtfSweepPoint)obj).ReferencePower_dBm,
                Setter = static (obj, value) => ((global::Gardezo.Platform.Pim.RtfSweepPoint)obj).ReferencePower_dBm = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ReferencePower_dBm",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Gardezo.Platform.Pim.RtfSweepPoint).GetProperty("ReferencePower_dBm", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(double), Array.Empty<global::System.Type>(), null),
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);
            var info4 = new JsonPropertyInfoValues<double>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Gardezo.Platform.Pim.RtfSweepPoint),
                Converter = null,
                Getter = static obj => ((global::Gardezo.Platform.Pim.RtfSweepPoint)obj).AnalyserPower_dBm,
                Setter = static (obj, value) => ((global::Gardezo.Platform.Pim.RtfSweepPoint)obj).AnalyserPower_dBm = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "AnalyserPower_dBm",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Gardezo.Platform.Pim.RtfSweepPoint).GetProperty("AnalyserPower_dBm", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(double), Array.Empty<global::System.Type>(), null),
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info4);
            var info5 = new JsonPropertyInfoValues<double>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Gardezo.Platform.Pim.RtfSweepPoint),
                Converter = null,
                Getter = static obj => ((global::Gardezo.Platform.Pim.RtfSweepPoint)obj).Phase_deg,
                Setter = static (obj, value) => ((global::Gardezo.Platform.Pim.RtfSweepPoint)obj).Phase_deg = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Phase_deg",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Gardezo.Platform.Pim.RtfSweepPoint).GetProperty("Phase_deg", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(double), Array.Empty<global::System.Type>(), null),
            };
            properties[5] = JsonMetadataServices.CreatePropertyInfo(options, info5);
            var info6 = new JsonPropertyInfoValues<double>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Gardezo.Platform.Pim.RtfSweepPoint),
                Converter = null,
                Getter = static obj => ((global::Gardezo.Platform.Pim.RtfSweepPoint)obj).RefCoMagnitude_dB,
                Setter = static (obj, value) => ((global::Gardezo.Platform.Pim.RtfSweepPoint)obj).RefCoMagnitude_dB = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "RefCoMagnitude_dB",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Gardezo.Platform.Pim.RtfSweepPoint).GetProperty("RefCoMagnitude_dB", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(double), Array.Empty<global::System.Type>(), null),
            };
            properties[6] = JsonMetadataServices.CreatePropertyInfo(options, info6);
            var info7 = new JsonPropertyInfoValues<double>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Gardezo.Platform.Pim.RtfSweepPoint),
                Converter = null,
                Getter = static obj => ((global::Gardezo.Platform.Pim.RtfSweepPoint)obj).RefCoPhase_deg,
                Setter = static (obj, value) => ((global::Gardezo.Platform.Pim.RtfSweepPoint)obj).RefCoPhase_deg = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "RefCoPhase_deg",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Gardezo.Platform.Pim.RtfSweepPoint).GetProperty("RefCoPhase_deg", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(double), Array.Empty<global::System.Type>(), null),
            };
            properties[7] = JsonMetadataServices.CreatePropertyInfo(options, info7);
            return properties;
        }

        private void RtfSweepPointSerializeHandler(Utf8JsonWriter writer, global::Gardezo.Platform.Pim.RtfSweepPoint value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            writer.WriteNumber(PropName_Frequency_kHz, value.Frequency_kHz);
            writer.WritePropertyName(PropName_Mode);
            JsonSerializer.Serialize(writer, value.Mode, RtfMode);
            writer.WriteNumber(PropName_PrimaryPower_dBm, value.PrimaryPower_dBm);
            writer.WriteNumber(PropName_ReferencePower_dBm, value.ReferencePower_dBm);
            writer.WriteNumber(PropName_AnalyserPower_dBm, value.AnalyserPower_dBm);
            writer.WriteNumber(PropName_Phase_deg, value.Phase_deg);
            writer.WriteNumber(PropName_RefCoMagnitude_dB, value.RefCoMagnitude_dB);
            writer.WriteNumber(PropName_RefCoPhase_deg, value.RefCoPhase_deg);
            writer.WriteEndObject();
        }
        public JsonTypeInfo<global::Gardezo.Platform.Pim.TransmitterID> TransmitterID
        {
            get => _TransmitterID ??= (JsonTypeInfo<global::Gardezo.Platform.Pim.TransmitterID>)Options.GetTypeInfo(typeof(global::Gardezo.Platform.Pim.TransmitterID));
        }

        private JsonTypeInfo<global::Gardezo.Platform.Pim.TransmitterID> Create_TransmitterID(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Gardezo.Platform.Pim.TransmitterID>(options, out JsonTypeInfo<global::Gardezo.Platform.Pim.TransmitterID> jsonTypeInfo))
            {
                JsonConverter converter = ExpandConverter(typeof(global::Gardezo.Platform.Pim.TransmitterID), new JsonStringEnumConverter<global::Gardezo.Platform.Pim.TransmitterID>(), options, true);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::Gardezo.Platform.Pim.TransmitterID>(options, converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        public JsonTypeInfo<global::System.Nullable<global::Gardezo.Platform.Pim.TransmitterID>> NullableTransmitterID
        {
            get => _NullableTransmitterID ??= (JsonTypeInfo<global::System.Nullable<global::Gardezo.Platform.Pim.TransmitterID>>)Options.GetTypeInfo(typeof(global::System.Nullable<global::Gardezo.Platform.Pim.TransmitterID>));
        }

        private JsonTypeInfo<global::System.Nullable<global::Gardezo.Platform.Pim.TransmitterID>> Create_NullableTransmitterID(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Nullable<global::Gardezo.Platform.Pim.TransmitterID>>(options, out JsonTypeInfo<global::System.Nullable<global::Gardezo.Platform.Pim.TransmitterID>> jsonTypeInfo))
            {
                JsonConverter converter = JsonMetadataServices.GetNullableConverter<global::Gardezo.Platform.Pim.TransmitterID>(options);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::System.Nullable<global::Gardezo.Platform.Pim.TransmitterID>>(options, converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore
