/*
 * Builds System.Text.Json source-generated metadata for the Transceiver object and for the
 * TriggerMode and Use enums and their nullable forms, inside a partial JsonSerializerContext. Each
 * Create_ method first asks TryGetTypeInfoForRuntimeCustomConverter whether the options carry a
 * converter for the type. It builds its own metadata only when they do not, and on both paths it
 * marks this context as the originating resolver. The public properties fetch type info through
 * Options.GetTypeInfo on first use and cache it in backing fields. Transceiver's fast-path writer
 * emits four properties in a fixed order and hands its enum properties to the InstrumentType and
 * ModuleStatus type info members of this context.
 */
using Gardezo.BpimCommon;
using Gardezo.PimPalClient;
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Wellebex.Bpim;

partial class WellebexBpimSourceGenerationContext : JsonSerializerContext
{
    /// <summary>
    /// Returns the metadata that lets the serializer create, read and write a Transceiver without
    /// runtime reflection over its members.
    /// </summary>
    private JsonTypeInfo<Gardezo.BpimCommon.SystemConfiguration.Transceiver> Create_Transceiver(JsonSerializerOptions options)
    {
        // When the options supply a custom converter for Transceiver, that type info is returned
        // and none of the object metadata below is built.
        if (!TryGetTypeInfoForRuntimeCustomConverter<Gardezo.BpimCommon.SystemConfiguration.Transceiver>(options, out JsonTypeInfo<Gardezo.BpimCommon.SystemConfiguration.Transceiver> jsonTypeInfo))
        {
            // Deserialization creates the object through its parameterless constructor and then
            // calls the property setters. That is why both constructor-parameter entries are null.
            // The property list is built lazily by TransceiverPropInit.
            var objectInfo = new JsonObjectInfoValues<Gardezo.BpimCommon.SystemConfiguration.Transceiver>
            {
                ObjectCreator = static () => new Gardezo.BpimCommon.SystemConfiguration.Transceiver(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => TransceiverPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = static () => typeof(Gardezo.BpimCommon.SystemConfiguration.Transceiver).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, global::System.Array.Empty<global::System.Type>(), null),
                SerializeHandler = TransceiverSerializeHandler
            };

            // Combines the creator, the lazy property initializer and the fast-path
            // SerializeHandler into one object type info bound to these options.
            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<Gardezo.BpimCommon.SystemConfiguration.Transceiver>(options, objectInfo);
            // Null means this type sets no number handling of its own.
            jsonTypeInfo.NumberHandling = null;
        }

        // Set on both branches, so even a custom-converter result is recorded as coming from this
        // context.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    /// <summary>
    /// Fills one JsonPropertyInfo per serialized property in the order Model, BuildStandard,
    /// InstrumentType, Status. The array length of 4 must match the number of slots filled, or a
    /// null entry would be left behind.
    /// </summary>
    private static JsonPropertyInfo[] TransceiverPropInit(JsonSerializerOptions options)
    {
        var properties = new JsonPropertyInfo[4];
        // Model is a string property with no converter of its own, so one is taken from the
        // options. JsonPropertyName is null, so the CLR name "Model" is used. The
        // AttributeProviderFactory finds the property by reflection only when its attributes are
        // asked for.
        var info0 = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(Gardezo.BpimCommon.SystemConfiguration.Transceiver),
            Converter = null,
            Getter = static obj => ((Gardezo.BpimCommon.SystemConfiguration.Transceiver)obj).Model,
            Setter = static (obj, value) => ((Gardezo.BpimCommon.SystemConfiguration.Transceiver)obj).Model = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Model",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(Gardezo.BpimCommon.SystemConfiguration.Transceiver).GetProperty("Model", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
        };
        // Each CreatePropertyInfo call binds its values to the same options used for the declaring
        // type.
        properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
        // BuildStandard is an unsigned 32-bit number. Number handling is left null, so no
        // per-property override applies.
        var info1 = new JsonPropertyInfoValues<uint>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(Gardezo.BpimCommon.SystemConfiguration.Transceiver),
            Converter = null,
            Getter = static obj => ((Gardezo.BpimCommon.SystemConfiguration.Transceiver)obj).BuildStandard,
            Setter = static (obj, value) => ((Gardezo.BpimCommon.SystemConfiguration.Transceiver)obj).BuildStandard = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "BuildStandard",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(Gardezo.BpimCommon.SystemConfiguration.Transceiver).GetProperty("BuildStandard", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(uint), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
        };
        properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
        // InstrumentType carries no converter here, so it is read and written through whatever
        // converter the options resolve for that type.
        var info2 = new JsonPropertyInfoValues<InstrumentType>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(Gardezo.BpimCommon.SystemConfiguration.Transceiver),
            Converter = null,
            Getter = static obj => ((Gardezo.BpimCommon.SystemConfiguration.Transceiver)obj).InstrumentType,
            Setter = static (obj, value) => ((Gardezo.BpimCommon.SystemConfiguration.Transceiver)obj).InstrumentType = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "InstrumentType",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(Gardezo.BpimCommon.SystemConfiguration.Transceiver).GetProperty("InstrumentType", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(InstrumentType), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
        };
        properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);
        // Status follows the same pattern as the other properties, typed as ModuleStatus.
        var info3 = new JsonPropertyInfoValues<ModuleStatus>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(Gardezo.BpimCommon.SystemConfiguration.Transceiver),
            Converter = null,
            Getter = static obj => ((Gardezo.BpimCommon.SystemConfiguration.Transceiver)obj).Status,
            Setter = static (obj, value) => ((Gardezo.BpimCommon.SystemConfiguration.Transceiver)obj).Status = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Status",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(Gardezo.BpimCommon.SystemConfiguration.Transceiver).GetProperty("Status", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(ModuleStatus), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
        };
        properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);
        return properties;
    }
    /// <summary>
    /// A null Transceiver is written as a JSON null. Otherwise a single object is written with the
    /// four properties, using name constants held elsewhere in the context.
    /// </summary>
    private void TransceiverSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Gardezo.BpimCommon.SystemConfiguration.Transceiver? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        writer.WriteString(PropName_Model, value.Model);
        // Written directly as a JSON number. For example, BuildStandard 3 produces the number 3,
        // not a string.
        writer.WriteNumber(PropName_BuildStandard, value.BuildStandard);
        writer.WritePropertyName(PropName_InstrumentType);
        // The enum values go through the context's own type info for their types, so the
        // converters configured there set their JSON form.
        JsonSerializer.Serialize(writer, value.InstrumentType, InstrumentType);
        writer.WritePropertyName(PropName_Status);
        JsonSerializer.Serialize(writer, value.Status, ModuleStatus);
        writer.WriteEndObject();
    }

    /// <summary>
    /// With ??=, only the first read goes through Options.GetTypeInfo. Later reads return the
    /// cached field.
    /// </summary>
    public JsonTypeInfo<Gardezo.BpimCommon.TriggerMode> TriggerMode
    {
        get => _TriggerMode ??= (JsonTypeInfo<Gardezo.BpimCommon.TriggerMode>)Options.GetTypeInfo(typeof(Gardezo.BpimCommon.TriggerMode));
    }

    /// <summary>
    /// TriggerMode is handled as a value type with a single converter, not as an object with
    /// properties.
    /// </summary>
    private JsonTypeInfo<Gardezo.BpimCommon.TriggerMode> Create_TriggerMode(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<Gardezo.BpimCommon.TriggerMode>(options, out JsonTypeInfo<Gardezo.BpimCommon.TriggerMode> jsonTypeInfo))
        {
            // A JsonStringEnumConverter writes and reads TriggerMode by member name instead of its
            // underlying number. ExpandConverter adapts that factory-style converter to the
            // concrete type.
            JsonConverter converter = ExpandConverter(typeof(Gardezo.BpimCommon.TriggerMode), new JsonStringEnumConverter<Gardezo.BpimCommon.TriggerMode>(), options, isNonNullableValueTypeOrNullableByRefType: true);
            jsonTypeInfo = JsonMetadataServices.CreateValueInfo<Gardezo.BpimCommon.TriggerMode>(options, converter);
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Cached type info for TriggerMode?, resolved through the options the same way as the
    /// non-nullable form.
    /// </summary>
    public JsonTypeInfo<Gardezo.BpimCommon.TriggerMode?> NullableTriggerMode
    {
        get => _NullableTriggerMode ??= (JsonTypeInfo<Gardezo.BpimCommon.TriggerMode?>)Options.GetTypeInfo(typeof(Gardezo.BpimCommon.TriggerMode?));
    }

    private JsonTypeInfo<Gardezo.BpimCommon.TriggerMode?> Create_NullableTriggerMode(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<Gardezo.BpimCommon.TriggerMode?>(options, out JsonTypeInfo<Gardezo.BpimCommon.TriggerMode?> jsonTypeInfo))
        {
            // The nullable converter wraps the converter the options give for TriggerMode. Null
            // maps to JSON null, and present values use the same form as plain TriggerMode.
            JsonConverter converter = JsonMetadataServices.GetNullableConverter<Gardezo.BpimCommon.TriggerMode>(options);
            jsonTypeInfo = JsonMetadataServices.CreateValueInfo<Gardezo.BpimCommon.TriggerMode?>(options, converter);
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Cached type info for Use, fetched once through the options.
    /// </summary>
    public JsonTypeInfo<Gardezo.BpimCommon.Use> Use
    {
        get => _Use ??= (JsonTypeInfo<Gardezo.BpimCommon.Use>)Options.GetTypeInfo(typeof(Gardezo.BpimCommon.Use));
    }

    private JsonTypeInfo<Gardezo.BpimCommon.Use> Create_Use(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<Gardezo.BpimCommon.Use>(options, out JsonTypeInfo<Gardezo.BpimCommon.Use> jsonTypeInfo))
        {
            // Use, like TriggerMode, is read and written as enum member names rather than numbers.
            JsonConverter converter = ExpandConverter(typeof(Gardezo.BpimCommon.Use), new JsonStringEnumConverter<Gardezo.BpimCommon.Use>(), options, isNonNullableValueTypeOrNullableByRefType: true);
            jsonTypeInfo = JsonMetadataServices.CreateValueInfo<Gardezo.BpimCommon.Use>(options, converter);
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Cached type info for Use?, built on top of the Use converter.
    /// </summary>
    public JsonTypeInfo<Gardezo.BpimCommon.Use?> NullableUse
    {
        get => _NullableUse ??= (JsonTypeInfo<Gardezo.BpimCommon.Use?>)Options.GetTypeInfo(typeof(Gardezo.BpimCommon.Use?));
    }

    private JsonTypeInfo<Gardezo.BpimCommon.Use?> Create_NullableUse(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<Gardezo.BpimCommon.Use?>(options, out JsonTypeInfo<Gardezo.BpimCommon.Use?> jsonTypeInfo))
        {
            // Null becomes JSON null, and other values reuse the converter the options resolve for
            // Use.
            JsonConverter converter = JsonMetadataServices.GetNullableConverter<Gardezo.BpimCommon.Use>(options);
            jsonTypeInfo = JsonMetadataServices.CreateValueInfo<Gardezo.BpimCommon.Use?>(options, converter);
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Cached type info for Analyser, resolved through the options on first read.
    /// </summary>
    public JsonTypeInfo<Analyser> Analyser
    {
        get => _Analyser ??= (JsonTypeInfo<Analyser>)Options.GetTypeInfo(typeof(Analyser));
    }
}
