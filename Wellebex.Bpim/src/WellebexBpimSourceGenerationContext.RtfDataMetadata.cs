/*
 * Supplies System.Text.Json source-generated metadata for two configuration types: a property
 * table and a direct writer for ResponseData, and the cached, lazily built type info for RtfData.
 * ResponseDataPropInit describes each ResponseData property with a typed getter and setter for the
 * metadata-driven path. ResponseDataSerializeHandler writes the same four properties in the same
 * order straight to the writer and hands nested values to other handlers. Create_RtfData uses a
 * runtime custom converter when one is registered and otherwise builds object metadata whose
 * property list is produced on demand by RtfDataPropInit.
 */
using System;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Gardezo.BpimCommon;
using Gardezo.Platform.Pim;
using Range = Gardezo.Platform.Range;

namespace Wellebex.Bpim;

internal partial class WellebexBpimSourceGenerationContext : JsonSerializerContext
{
    /// <summary>
    /// Builds one descriptor per ResponseData property in declaration order: Ports,
    /// FrequencyRange_kHz, SweepSteps_kHz, Rx. The array index fixes each property's position, so
    /// reordering entries changes the order of properties in metadata-driven output and makes it
    /// disagree with ResponseDataSerializeHandler.
    /// </summary>
    static JsonPropertyInfo[] ResponseDataPropInit(JsonSerializerOptions options)
    {
        // The size must equal the number of descriptors stored below; adding a property without
        // growing it throws IndexOutOfRangeException.
        JsonPropertyInfo[] properties = new JsonPropertyInfo[4];
        // Converter is null, so the converter for FrontPort[] comes from options.
        // AttributeProviderFactory runs reflection only when attributes are requested, and it
        // looks the property up by name and exact type.
        var info0 = new JsonPropertyInfoValues<FrontPort[]>()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(InstrumentConfiguration.ResponseData),
            Converter = null,
            Getter = static obj => ((InstrumentConfiguration.ResponseData)obj).Ports,
            Setter = static (obj, value) => ((InstrumentConfiguration.ResponseData)obj).Ports = value!,
            IgnoreCondition = default(JsonIgnoreCondition?),
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(JsonNumberHandling?),
            PropertyName = "Ports",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(InstrumentConfiguration.ResponseData).GetProperty("Ports", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(FrontPort[]), Type.EmptyTypes, null)
        };
        // CreatePropertyInfo binds the descriptor to these options, so the result is only valid
        // for this options instance.
        properties[0] = JsonMetadataServices.CreatePropertyInfo<FrontPort[]>(options, info0);
        var info1 = new JsonPropertyInfoValues<Range>()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(InstrumentConfiguration.ResponseData),
            Converter = null,
            Getter = static obj => ((InstrumentConfiguration.ResponseData)obj).FrequencyRange_kHz,
            Setter = static (obj, value) => ((InstrumentConfiguration.ResponseData)obj).FrequencyRange_kHz = value!,
            IgnoreCondition = default(JsonIgnoreCondition?),
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(JsonNumberHandling?),
            PropertyName = "FrequencyRange_kHz",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(InstrumentConfiguration.ResponseData).GetProperty("FrequencyRange_kHz", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(Range), Type.EmptyTypes, null)
        };
        // The setter uses the null-forgiving operator, which only silences the compiler; a JSON
        // null is still stored as-is.
        properties[1] = JsonMetadataServices.CreatePropertyInfo<Range>(options, info1);
        var info2 = new JsonPropertyInfoValues<double[]>()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(InstrumentConfiguration.ResponseData),
            Converter = null,
            Getter = static obj => ((InstrumentConfiguration.ResponseData)obj).SweepSteps_kHz,
            Setter = static (obj, value) => ((InstrumentConfiguration.ResponseData)obj).SweepSteps_kHz = value!,
            IgnoreCondition = default(JsonIgnoreCondition?),
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(JsonNumberHandling?),
            PropertyName = "SweepSteps_kHz",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(InstrumentConfiguration.ResponseData).GetProperty("SweepSteps_kHz", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(double[]), Type.EmptyTypes, null)
        };
        properties[2] = JsonMetadataServices.CreatePropertyInfo<double[]>(options, info2);
        var info3 = new JsonPropertyInfoValues<InstrumentConfiguration.RxData>()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(InstrumentConfiguration.ResponseData),
            Converter = null,
            Getter = static obj => ((InstrumentConfiguration.ResponseData)obj).Rx,
            Setter = static (obj, value) => ((InstrumentConfiguration.ResponseData)obj).Rx = value!,
            IgnoreCondition = default(JsonIgnoreCondition?),
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(JsonNumberHandling?),
            PropertyName = "Rx",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(InstrumentConfiguration.ResponseData).GetProperty("Rx", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(InstrumentConfiguration.RxData), Type.EmptyTypes, null)
        };
        // Rx is a nested object, so its own metadata resolves its inner properties separately.
        properties[3] = JsonMetadataServices.CreatePropertyInfo<InstrumentConfiguration.RxData>(options, info3);
        
        return properties;
    }

    /// <summary>
    /// Fast-path writer that skips the metadata lookups. Property names come from precomputed name
    /// fields instead of being encoded on every call.
    /// </summary>
    void ResponseDataSerializeHandler(Utf8JsonWriter writer, InstrumentConfiguration.ResponseData value)
    {
        // The cast to object forces a reference check, so any == operator defined on the type is
        // not invoked.
        if ((object)value == null)
        {
            writer.WriteNullValue();
            return;
        }

        // Every property is written unconditionally, including null arrays, because no ignore
        // conditions are checked here.
        writer.WriteStartObject();
        writer.WritePropertyName(PropName_Ports);
        FrontPortArraySerializeHandler(writer, value.Ports);
        writer.WritePropertyName(PropName_FrequencyRange_kHz);
        // Unlike its neighbours, this value goes through the general serializer with the supplied
        // Range metadata instead of a dedicated handler.
        JsonSerializer.Serialize(writer, value.FrequencyRange_kHz, Range);
        writer.WritePropertyName(PropName_SweepSteps_kHz);
        DoubleArraySerializeHandler(writer, value.SweepSteps_kHz);
        writer.WritePropertyName(PropName_Rx);
        RxDataSerializeHandler(writer, value.Rx);
        writer.WriteEndObject();
    }


    /// <summary>
    /// The public entry point that callers pass to JsonSerializer for RtfData.
    /// </summary>
    public JsonTypeInfo<InstrumentConfiguration.RtfData> RtfData
    {
        get
        {
            // The ??= stores the first lookup, so later reads skip the options resolution; the
            // cast assumes the resolver returns info of the exact generic type.
            return _RtfData ??= (JsonTypeInfo<InstrumentConfiguration.RtfData>)Options.GetTypeInfo(typeof(InstrumentConfiguration.RtfData));
        }
    }

    /// <summary>
    /// Both branches end by stamping this context as the originating resolver, so the info is
    /// attributed to this context whether or not a custom converter supplied it.
    /// </summary>
    JsonTypeInfo<InstrumentConfiguration.RtfData> Create_RtfData(JsonSerializerOptions options)
    {
        // When the options hold a custom converter for RtfData, that helper returns type info
        // built from it and none of the object metadata below is created.
        if (!TryGetTypeInfoForRuntimeCustomConverter<InstrumentConfiguration.RtfData>(options, out JsonTypeInfo<InstrumentConfiguration.RtfData> jsonTypeInfo))
        {
            JsonObjectInfoValues<InstrumentConfiguration.RtfData> objectInfo = new JsonObjectInfoValues<InstrumentConfiguration.RtfData>()
            {
                ObjectCreator = static () => new InstrumentConfiguration.RtfData(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => RtfDataPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = static () => typeof(InstrumentConfiguration.RtfData).GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null),
                SerializeHandler = RtfDataSerializeHandler
            };

            // The property initializer captures options and runs RtfDataPropInit only when the
            // property list is first needed, not at this point.
            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<InstrumentConfiguration.RtfData>(options, objectInfo);
            // Null means no type-level number handling, so the options' NumberHandling setting
            // applies to RtfData's numeric members.
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
}
