#nullable enable annotations

namespace Wellebex.Bpim
{
    using global::Gardezo.BpimCommon;
    using global::Gardezo.BpimCommon.Production;
    using global::Gardezo.Platform;
    using global::Gardezo.Platform.Pim;
    using global::Gardezo.PimPalClient;
    using global::System;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;

    internal partial class WellebexBpimSourceGenerationContext : global::System.Text.Json.Serialization.JsonSerializerContext, IJsonTypeInfoResolver
    {
        private void MeasurementDataSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Gardezo.BpimCommon.MeasurementData value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

    writer.WriteBoolean(PropName_Reset, value.Reset);
    writer.WriteBoolean(PropName_Finished, value.Finished);
    writer.WritePropertyName(PropName_Metadata);
    global::System.Text.Json.JsonSerializer.Serialize(writer, value.Metadata, DictionaryInt32MeasurementMetadata);
    writer.WritePropertyName(PropName_Points);
    global::System.Text.Json.JsonSerializer.Serialize(writer, value.Points, DictionaryInt32SegmentMeasurementPoint);
    writer.WritePropertyName(PropName_PeakPoints);
    global::System.Text.Json.JsonSerializer.Serialize(writer, value.PeakPoints, DictionaryInt32SegmentMeasurementPoint);
    writer.WritePropertyName(PropName_EnhancedPoints);
    global::System.Text.Json.JsonSerializer.Serialize(writer, value.EnhancedPoints, DictionaryInt32SegmentMeasurementPoint);
    writer.WritePropertyName(PropName_PronyPoints);
    global::System.Text.Json.JsonSerializer.Serialize(writer, value.PronyPoints, DictionaryInt32SegmentMeasurementPoint);
    writer.WritePropertyName(PropName_RtfSweepPoints);
    global::System.Text.Json.JsonSerializer.Serialize(writer, value.RtfSweepPoints, DictionaryInt32SegmentRtfSweepPoint);
    writer.WritePropertyName(PropName_PeakRL);
    this.MeasurementPointSerializeHandler(writer, value.PeakRL);
    writer.WritePropertyName(PropName_Peak);
    global::System.Text.Json.JsonSerializer.Serialize(writer, value.Peak, DictionaryProductMeasurementPoint);
    writer.WritePropertyName(PropName_Lead);
    global::System.Text.Json.JsonSerializer.Serialize(writer, value.Lead, DictionaryProductMeasurementPoint);
    writer.WritePropertyName(PropName_SpectrumPeak);
    this.MeasurementPointSerializeHandler(writer, value.SpectrumPeak);
    writer.WritePropertyName(PropName_SpectrumLead);
    this.MeasurementPointSerializeHandler(writer, value.SpectrumLead);

            writer.WriteEndObject();
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Gardezo.BpimCommon.MeasurementMetadata> MeasurementMetadata => _MeasurementMetadata ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Gardezo.BpimCommon.MeasurementMetadata>)Options.GetTypeInfo(typeof(global::Gardezo.BpimCommon.MeasurementMetadata));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Gardezo.BpimCommon.MeasurementMetadata> Create_MeasurementMetadata(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Gardezo.BpimCommon.MeasurementMetadata>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Gardezo.BpimCommon.MeasurementMetadata> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Gardezo.BpimCommon.MeasurementMetadata> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => MeasurementMetadataPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = null,
                    SerializeHandler = MeasurementMetadataSerializeHandler,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Gardezo.BpimCommon.MeasurementMetadata>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
