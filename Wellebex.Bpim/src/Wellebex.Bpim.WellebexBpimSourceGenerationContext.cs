/*
 * Provides System.Text.Json metadata and direct write routines for the DtpResult, DtpResult.Point,
 * Dut and NoiseFloorResult types, as one part of a partial JsonSerializerContext. Each public
 * JsonTypeInfo property resolves its type once through Options.GetTypeInfo and caches the result
 * in a backing field. Each Create_ method builds that metadata: it uses a converter registered in
 * the options when one exists, and otherwise wires up a parameterless constructor, a lazily run
 * property list and a serialize handler. The DtpResult handler writes nested objects by calling
 * the list, Analyser and Dut handlers in turn, so a whole result is written in one pass.
 */
namespace Wellebex.Bpim;

using global::System;
using global::System.Collections;
using global::System.Collections.Generic;
using global::System.Data;
using global::System.Diagnostics;
using global::System.Diagnostics.CodeAnalysis;
using global::System.Globalization;
using global::System.IO;
using global::System.Net;
using global::System.Text.Encodings.Web;
using global::System.Text.Json;
using global::System.Text.Json.Serialization;
using global::System.Text.Json.Serialization.Metadata;
using global::Gardezo.BpimCommon;
using global::Gardezo.BpimCommon.PimPal;
using global::Gardezo.BpimCommon.Production;
using global::Gardezo.Platform;
using global::Gardezo.Platform.Pim;
using global::Gardezo.PimPalClient;

internal partial class WellebexBpimSourceGenerationContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
    /// <summary>
    /// Writes a DtpResult straight to the writer as one JSON object. Properties come out in exactly
    /// the order of the calls below, so reordering these lines changes the JSON text that is
    /// produced.
    /// </summary>
    private void PimPalDtpResultSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Gardezo.PimPalClient.DtpResult value)
    {
        // A null result becomes a JSON null, not an empty object. The nested handlers follow the
        // same rule, so a missing Dut or Analyser is written as "null" in its slot.
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        writer.WritePropertyName(PropName_SweepType);
        // SweepType goes through JsonSerializer with its own type info rather than a Write call,
        // so any converter configured for that type decides how it is written.
        global::System.Text.Json.JsonSerializer.Serialize(writer, value.SweepType, SweepType);
        writer.WriteString(PropName_Product, value.Product);
        writer.WriteNumber(PropName_Range_m, value.Range_m);
        writer.WriteNumber(PropName_VelocityFactor, value.VelocityFactor);
        writer.WritePropertyName(PropName_RtfSweepPoints);
        // Each list handler writes the whole array value, including a null when the list is
        // absent.
        ListRtfSweepPointSerializeHandler(writer, value.RtfSweepPoints);
        writer.WritePropertyName(PropName_StandardPoints);
        // Standard and enhanced points share one list handler, so both arrays always have the same
        // element shape.
        PimPalDtpResultPointListSerializeHandler(writer, value.StandardPoints);
        writer.WritePropertyName(PropName_EnhancedPoints);
        PimPalDtpResultPointListSerializeHandler(writer, value.EnhancedPoints);
        // WriteString with a null string writes JSON null, and the same holds for the text
        // properties below, so an unset field stays present in the output.
        writer.WriteString(PropName_Created, value.Created);
        writer.WriteString(PropName_ClientSoftwareName, value.ClientSoftwareName);
        writer.WriteString(PropName_ClientSoftwareVersion, value.ClientSoftwareVersion);
        writer.WriteString(PropName_ServerSoftwareVersion, value.ServerSoftwareVersion);
        writer.WriteString(PropName_Model, value.Model);
        writer.WriteString(PropName_SerialNumber, value.SerialNumber);
        writer.WriteString(PropName_Band, value.Band);
        writer.WritePropertyName(PropName_Analyser);
        AnalyserSerializeHandler(writer, value.Analyser);
        writer.WritePropertyName(PropName_Dut);
        DutSerializeHandler(writer, value.Dut);
        writer.WriteEndObject();
    }

    /// <summary>
    /// The first access asks Options for the type info and stores it in the backing field. Later
    /// accesses return the stored instance without going back to Options.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Gardezo.PimPalClient.DtpResult.Point> PimPalDtpResultPoint
        => _PimPalDtpResultPoint ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Gardezo.PimPalClient.DtpResult.Point>)Options.GetTypeInfo(typeof(global::Gardezo.PimPalClient.DtpResult.Point));

    /// <summary>
    /// A converter registered for Point at runtime takes precedence, and none of the object
    /// metadata below is built in that case.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Gardezo.PimPalClient.DtpResult.Point> Create_PimPalDtpResultPoint(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Gardezo.PimPalClient.DtpResult.Point>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Gardezo.PimPalClient.DtpResult.Point> jsonTypeInfo))
        {
            // The parameterless constructor lets the library create a Point before it assigns
            // properties through the setters. The property list is built only when the library
            // first needs it, not at this point.
            global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Gardezo.PimPalClient.DtpResult.Point> objectInfo = new()
            {
                ObjectCreator = static () => new global::Gardezo.PimPalClient.DtpResult.Point(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => PimPalDtpResultPointPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = static () => typeof(global::Gardezo.PimPalClient.DtpResult.Point).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Type.EmptyTypes, modifiers: null),
                SerializeHandler = PimPalDtpResultPointSerializeHandler,
            };

            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Gardezo.PimPalClient.DtpResult.Point>(options, objectInfo);
            // A null here means the type sets no number-handling rule of its own, so the rule in
            // the options applies.
            jsonTypeInfo.NumberHandling = null;
        }

        // Runs in both branches, so even a type info that came from a runtime converter is
        // recorded as coming from this context.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// The array length must equal the number of infos stored below. Adding a property to Point
    /// means resizing the array and adding an index here.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] PimPalDtpResultPointPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];

        var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Gardezo.PimPalClient.DtpResult.Point),
            Converter = null,
            Getter = static obj => ((global::Gardezo.PimPalClient.DtpResult.Point)obj).Distance_m,
            Setter = static (obj, value) => ((global::Gardezo.PimPalClient.DtpResult.Point)obj).Distance_m = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Distance_m",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Gardezo.PimPalClient.DtpResult.Point).GetProperty("Distance_m", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(double), types: global::System.Type.EmptyTypes, modifiers: null),
        };

        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double>(options, info0);

        var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Gardezo.PimPalClient.DtpResult.Point),
            Converter = null,
            Getter = static obj => ((global::Gardezo.PimPalClient.DtpResult.Point)obj).RxPower_dBm,
            Setter = static (obj, value) => ((global::Gardezo.PimPalClient.DtpResult.Point)obj).RxPower_dBm = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "RxPower_dBm",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Gardezo.PimPalClient.DtpResult.Point).GetProperty("RxPower_dBm", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(double), types: global::System.Type.EmptyTypes, modifiers: null),
        };

        properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double>(options, info1);
        return properties;
    }

    /// <summary>
    /// Used as the SerializeHandler for Point, so each element written by the list handler ends up
    /// here.
    /// </summary>
    private void PimPalDtpResultPointSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Gardezo.PimPalClient.DtpResult.Point value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        // A NaN or infinite double is written as a named literal when the options allow it.
        writer.WritePropertyName(PropName_Distance_m);
        WriteDtpPointNumber(writer, value.Distance_m);
        writer.WritePropertyName(PropName_RxPower_dBm);
        WriteDtpPointNumber(writer, value.RxPower_dBm);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Checks the context's Options rather than options passed in at the call. For example, with
    /// AllowNamedFloatingPointLiterals set, double.PositiveInfinity is written as the string
    /// "Infinity" and NaN as "NaN". A finite value such as 12.5 always goes to WriteNumberValue.
    /// </summary>
    private void WriteDtpPointNumber(global::System.Text.Json.Utf8JsonWriter writer, double number)
    {
        // If the value is non-finite and the flag is not set, it reaches WriteNumberValue, and
        // Utf8JsonWriter rejects it with an ArgumentException.
        if (!double.IsFinite(number) && (Options.NumberHandling & global::System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals) != 0)
            writer.WriteStringValue(number.ToString(global::System.Globalization.CultureInfo.InvariantCulture));
        else
            writer.WriteNumberValue(number);
    }

    /// <summary>
    /// Cached in the same way as the Point accessor: resolved through Options on first use, then
    /// reused from the backing field.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Gardezo.PimPalClient.Dut> Dut
        => _Dut ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Gardezo.PimPalClient.Dut>)Options.GetTypeInfo(typeof(global::Gardezo.PimPalClient.Dut));

    /// <summary>
    /// Follows the same steps as Create_PimPalDtpResultPoint. A runtime converter registered for
    /// Dut wins, and otherwise object metadata is built around the parameterless constructor.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Gardezo.PimPalClient.Dut> Create_Dut(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Gardezo.PimPalClient.Dut>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Gardezo.PimPalClient.Dut> jsonTypeInfo))
        {
            global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Gardezo.PimPalClient.Dut> objectInfo = new()
            {
                ObjectCreator = static () => new global::Gardezo.PimPalClient.Dut(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => DutPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = static () => typeof(global::Gardezo.PimPalClient.Dut).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Type.EmptyTypes, modifiers: null),
                SerializeHandler = DutSerializeHandler,
            };

            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Gardezo.PimPalClient.Dut>(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Two string properties, so the array has two slots. The index order here matches the order in
    /// which DutSerializeHandler writes them.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] DutPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];

        var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Gardezo.PimPalClient.Dut),
            Converter = null,
            Getter = static obj => ((global::Gardezo.PimPalClient.Dut)obj).Model,
            Setter = static (obj, value) => ((global::Gardezo.PimPalClient.Dut)obj).Model = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Model",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Gardezo.PimPalClient.Dut).GetProperty("Model", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Type.EmptyTypes, modifiers: null),
        };

        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);

        var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Gardezo.PimPalClient.Dut),
            Converter = null,
            Getter = static obj => ((global::Gardezo.PimPalClient.Dut)obj).SerialNumber,
            Setter = static (obj, value) => ((global::Gardezo.PimPalClient.Dut)obj).SerialNumber = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "SerialNumber",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Gardezo.PimPalClient.Dut).GetProperty("SerialNumber", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Type.EmptyTypes, modifiers: null),
        };

        properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
        return properties;
    }

    /// <summary>
    /// Also called directly from the DtpResult handler for its Dut property, so any change here
    /// alters both standalone and nested Dut output.
    /// </summary>
    private void DutSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Gardezo.PimPalClient.Dut value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        // Model is written before SerialNumber, and either one becomes JSON null when its string
        // is null.
        writer.WriteString(PropName_Model, value.Model);
        writer.WriteString(PropName_SerialNumber, value.SerialNumber);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Resolved lazily through Options on first access and then reused from the backing field, like
    /// the other accessors.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Gardezo.PimPalClient.NoiseFloorResult> PimPalNoiseFloorResult
        => _PimPalNoiseFloorResult ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Gardezo.PimPalClient.NoiseFloorResult>)Options.GetTypeInfo(typeof(global::Gardezo.PimPalClient.NoiseFloorResult));
}
