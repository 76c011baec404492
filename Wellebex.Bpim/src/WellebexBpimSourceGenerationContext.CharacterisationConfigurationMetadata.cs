/*
 * This part of a source-generated System.Text.Json context writes a characterisation configuration
 * to JSON and builds the serialization metadata for its nested Band and Point types. Each Create_
 * method first asks the options for a runtime custom converter and only assembles generated object
 * metadata when none is found. The public properties cache the JsonTypeInfo that Options resolves
 * on first access. The serialize handlers nest: the configuration handler hands its lists to other
 * handlers of this context, and a Band's point list is handed on the same way.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Wellebex.Bpim;

#nullable disable annotations // Disable nullability for model classes

internal partial class WellebexBpimSourceGenerationContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
    /// <summary>
    /// Fast-path writer that emits every property directly, in the fixed order below, without
    /// reading property metadata, so renaming or reordering here changes the JSON the configuration
    /// produces.
    /// </summary>
    private void PimPalCharacterisationConfigurationSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Gardezo.PimPalClient.CharacterisationConfiguration? value)
    {
        // A null configuration is written as the JSON literal null, and the early return keeps the
        // writer from opening an object that would never be closed.
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        // Every step up to WriteEndObject writes exactly one name/value pair, so the writer's
        // depth is back where it started when the object closes.
        writer.WriteStartObject();
        writer.WriteString(PropName_Name, value.Name);
        // The name is written before the list handler runs because that handler writes only the
        // value at the writer's current position; Utf8JsonWriter's default validation rejects a
        // value inside an object that has no preceding name.
        writer.WritePropertyName(PropName_ProductOrders);
        ListInt32SerializeHandler(writer, value.ProductOrders);
        // Scalar settings go out as plain JSON numbers under the shared PropName_ names; nothing
        // on this path applies per-property number handling.
        writer.WriteNumber(PropName_OperatingTemperatureStart_degC, value.OperatingTemperatureStart_degC);
        writer.WriteNumber(PropName_OperatingTemperatureEnd_degC, value.OperatingTemperatureEnd_degC);
        writer.WriteNumber(PropName_TxPowerSetpointStart_dBm, value.TxPowerSetpointStart_dBm);
        writer.WriteNumber(PropName_TxPowerSetpointEnd_dBm, value.TxPowerSetpointEnd_dBm);
        writer.WriteNumber(PropName_TxPowerSetpointStep_dBm, value.TxPowerSetpointStep_dBm);
        writer.WriteNumber(PropName_SamplesPerPoint, value.SamplesPerPoint);
        writer.WriteNumber(PropName_PowerOkTimeout_ms, value.PowerOkTimeout_ms);
        writer.WriteNumber(PropName_PowerOnDelay_ms, value.PowerOnDelay_ms);
        writer.WriteNumber(PropName_PowerOffDelay_ms, value.PowerOffDelay_ms);
        writer.WriteNumber(PropName_SampleDelay_ms, value.SampleDelay_ms);
        writer.WriteNumber(PropName_ResidualPimTxPowerSetpoint_dBm, value.ResidualPimTxPowerSetpoint_dBm);
        writer.WriteNumber(PropName_ResidualPimRxStepSize_kHz, value.ResidualPimRxStepSize_kHz);
        writer.WriteNumber(PropName_ResidualPimLimit_dBm, value.ResidualPimLimit_dBm);
        writer.WriteNumber(PropName_VelocityFactor, value.VelocityFactor);
        writer.WriteNumber(PropName_RtfBandpassIm3TxPowerSetpoint_dBm, value.RtfBandpassIm3TxPowerSetpoint_dBm);
        writer.WriteNumber(PropName_RtfBandpassIm5TxPowerSetpoint_dBm, value.RtfBandpassIm5TxPowerSetpoint_dBm);
        writer.WriteNumber(PropName_RtfPimBandpassMinimumPrimaryPower_dBm, value.RtfPimBandpassMinimumPrimaryPower_dBm);
        writer.WriteNumber(PropName_RtfPimBandpassSpan_kHz, value.RtfPimBandpassSpan_kHz);
        writer.WriteNumber(PropName_RtfPimBandpassStep_kHz, value.RtfPimBandpassStep_kHz);
        writer.WriteNumber(PropName_RtfRlBandpassMinimumPrimaryPower_dBm, value.RtfRlBandpassMinimumPrimaryPower_dBm);
        writer.WriteNumber(PropName_RtfRlBandpassSpan_kHz, value.RtfRlBandpassSpan_kHz);
        writer.WriteNumber(PropName_RtfRlBandpassStep_kHz, value.RtfRlBandpassStep_kHz);
        // The one boolean setting in the object, written as a JSON true or false literal.
        writer.WriteBoolean(PropName_AnalyserBandpassSweepEnabled, value.AnalyserBandpassSweepEnabled);
        writer.WriteNumber(PropName_AnalyserBandpassIm3TxPowerSetpoint_dBm, value.AnalyserBandpassIm3TxPowerSetpoint_dBm);
        writer.WriteNumber(PropName_AnalyserBandpassSpan_kHz, value.AnalyserBandpassSpan_kHz);
        writer.WriteNumber(PropName_AnalyserBandpassStep_kHz, value.AnalyserBandpassStep_kHz);
        writer.WriteNumber(PropName_CharacterisationMaskSigma, value.CharacterisationMaskSigma);
        // Bands is written last, after all scalar settings, using the same name-then-handler
        // pattern as ProductOrders.
        writer.WritePropertyName(PropName_Bands);
        ListBandSerializeHandler(writer, value.Bands);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for <see cref="global::Gardezo.PimPalClient.CharacterisationConfiguration.Band"/>.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Gardezo.PimPalClient.CharacterisationConfiguration.Band> PimPalCharacterisationConfigurationBand => _PimPalCharacterisationConfigurationBand ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Gardezo.PimPalClient.CharacterisationConfiguration.Band>)Options.GetTypeInfo(typeof(global::Gardezo.PimPalClient.CharacterisationConfiguration.Band));

    /// <summary>
    /// Factory the context calls to build Band metadata for the given options, either from a user
    /// converter or from the generated description below.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Gardezo.PimPalClient.CharacterisationConfiguration.Band> Create_PimPalCharacterisationConfigurationBand(global::System.Text.Json.JsonSerializerOptions options)
    {
        // When the options carry a custom converter for Band, the converter-backed info is used
        // and none of the generated creator, property list or fast-path handler is attached.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Gardezo.PimPalClient.CharacterisationConfiguration.Band>(options, out JsonTypeInfo<global::Gardezo.PimPalClient.CharacterisationConfiguration.Band> jsonTypeInfo))
        {
            // Band is built through its public parameterless constructor and its properties are
            // set afterwards, which is why no constructor-parameter metadata is supplied.
            JsonObjectInfoValues<global::Gardezo.PimPalClient.CharacterisationConfiguration.Band> objectInfo = new()
            {
                ObjectCreator = static () => new global::Gardezo.PimPalClient.CharacterisationConfiguration.Band(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => PimPalCharacterisationConfigurationBandPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = static () => typeof(global::Gardezo.PimPalClient.CharacterisationConfiguration.Band).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                SerializeHandler = PimPalCharacterisationConfigurationBandSerializeHandler
            };

            // CreateObjectInfo combines the options with the description above; the property list
            // is produced only when the initializer is first invoked.
            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Gardezo.PimPalClient.CharacterisationConfiguration.Band>(options, objectInfo);
            // Null here means no type-level number handling, so the options' own setting applies
            // to Band's members.
            jsonTypeInfo.NumberHandling = null;
        }

        // Set on both branches so the returned info is tied to this context whether it came from a
        // converter or from generated metadata.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Returns Band's two serializable properties in a fixed order, Name first and Points second,
    /// each with direct getter and setter delegates so no reflection is needed to read or write
    /// values.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] PimPalCharacterisationConfigurationBandPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        // The array size must match the number of entries filled below; a larger size would leave
        // null slots in the property list.
        var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];

        // Name is a public, non-virtual property with no converter, ignore condition or JSON name
        // override, so its JSON name is the CLR name as given.
        var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Gardezo.PimPalClient.CharacterisationConfiguration.Band),
            Converter = null,
            Getter = static (obj) => ((global::Gardezo.PimPalClient.CharacterisationConfiguration.Band)obj).Name,
            Setter = static (obj, value) => ((global::Gardezo.PimPalClient.CharacterisationConfiguration.Band)obj).Name = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Name",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Gardezo.PimPalClient.CharacterisationConfiguration.Band).GetProperty("Name", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };

        // Each entry is finalised against the same options the type info uses, so converters for
        // string are resolved from those options.
        properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
        // Points has the same shape as Name, but its value type is the Point list, so element
        // handling comes from the list metadata.
        var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::Gardezo.PimPalClient.CharacterisationConfiguration.Point>>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Gardezo.PimPalClient.CharacterisationConfiguration.Band),
            Converter = null,
            Getter = static (obj) => ((global::Gardezo.PimPalClient.CharacterisationConfiguration.Band)obj).Points,
            Setter = static (obj, value) => ((global::Gardezo.PimPalClient.CharacterisationConfiguration.Band)obj).Points = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Points",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Gardezo.PimPalClient.CharacterisationConfiguration.Band).GetProperty("Points", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(global::System.Collections.Generic.List<global::Gardezo.PimPalClient.CharacterisationConfiguration.Point>), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };

        // The slot index matches the order Name then Points; keeping it in step with the handler
        // below keeps metadata-based and fast-path output consistent.
        properties[1] = JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<global::Gardezo.PimPalClient.CharacterisationConfiguration.Point>>(options, info1);

        // The array is created on each call, so callers receive their own copy.
        return properties;
    }

    /// <summary>
    /// Writes one Band as an object holding Name and Points, the same two members and order
    /// described by the property initializer above.
    /// </summary>
    private void PimPalCharacterisationConfigurationBandSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Gardezo.PimPalClient.CharacterisationConfiguration.Band? value)
    {
        // A null Band inside a list becomes a JSON null element rather than being skipped, so the
        // list keeps its length.
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        writer.WriteString(PropName_Name, value.Name);
        // As in the configuration handler, the name precedes the list handler, which writes only
        // the array value or a null.
        writer.WritePropertyName(PropName_Points);
        PimPalCharacterisationConfigurationPointListSerializeHandler(writer, value.Points);
        writer.WriteEndObject();
    }

    /// <summary>
    /// The first read resolves Point metadata through Options and stores it in the backing field;
    /// later reads return the cached instance without going back to Options.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Gardezo.PimPalClient.CharacterisationConfiguration.Point> PimPalCharacterisationConfigurationPoint => _PimPalCharacterisationConfigurationPoint ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Gardezo.PimPalClient.CharacterisationConfiguration.Point>)Options.GetTypeInfo(typeof(global::Gardezo.PimPalClient.CharacterisationConfiguration.Point));

    /// <summary>
    /// Builds Point metadata with the same converter-first pattern as Band: a parameterless
    /// creator, a lazily run property initializer and a fast-path serialize handler.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Gardezo.PimPalClient.CharacterisationConfiguration.Point> Create_PimPalCharacterisationConfigurationPoint(global::System.Text.Json.JsonSerializerOptions options)
    {
        // A converter registered in the options for Point takes precedence, and the generated
        // description is then skipped entirely.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Gardezo.PimPalClient.CharacterisationConfiguration.Point>(options, out JsonTypeInfo<global::Gardezo.PimPalClient.CharacterisationConfiguration.Point> jsonTypeInfo))
        {
            JsonObjectInfoValues<global::Gardezo.PimPalClient.CharacterisationConfiguration.Point> objectInfo = new()
            {
                ObjectCreator = static () => new global::Gardezo.PimPalClient.CharacterisationConfiguration.Point(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => PimPalCharacterisationConfigurationPointPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = static () => typeof(global::Gardezo.PimPalClient.CharacterisationConfiguration.Point).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                SerializeHandler = PimPalCharacterisationConfigurationPointSerializeHandler
            };

            // The property list is built from the initializer only when first needed, so creating
            // this info does not yet touch Point's members.
            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Gardezo.PimPalClient.CharacterisationConfiguration.Point>(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        // Marks the info as coming from this context on both branches, the same as for Band.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
}
