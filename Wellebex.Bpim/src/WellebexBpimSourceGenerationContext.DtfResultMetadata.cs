/*
 * Supplies System.Text.Json source-generation metadata and hand-written serialize handlers for the
 * distance-to-fault result, its points and the calibration result. PimPalDtfResultSerializeHandler
 * writes a whole result object, handing nested members and point lists to their own handlers. The
 * lazy type-info properties resolve metadata through Options and cache it. The Create_ methods
 * build that metadata, attaching the hand-written handlers and property initializers and marking
 * this context as the originating resolver. WritePointNumber reads the context's own Options, so
 * whether named floating-point literals are written depends on how this context was configured.
 */
using System;
using System.Text.Json.Serialization;
using Gardezo.BpimCommon;
using Gardezo.Platform;
using Gardezo.Platform.Pim;
using Gardezo.PimPalClient;


namespace Wellebex.Bpim;

/// <remarks>See https://learn.microsoft.com/en-us/dotnet/api/general/json-serialization-syntax for reference documentation.</remarks>
internal partial class WellebexBpimSourceGenerationContext: JsonSerializerContext
{

    #region ---- This partial declaration is required to resolve serialization conflicts for pimpalclient library result and configuration derived types, specifically but not limited to the members "Points":
    // The DtfResult and its Point collections are written by the handlers below instead of the generated ones.

    private void PimPalDtfResultSerializeHandler(System.Text.Json.Utf8JsonWriter writer, Gardezo.PimPalClient.DtfResult value)
    {
        // A null result becomes a JSON null literal instead of an object, and the early return
        // keeps the steps below from dereferencing value.
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }
        writer.WriteStartObject();

        // The property order written here is fixed and is the order readers see. SweepType goes
        // through its own type info, so that metadata decides how the value is represented.
        writer.WritePropertyName(PropName_SweepType);

        System.Text.Json.JsonSerializer.Serialize(writer, value.SweepType, SweepType);

        writer.WriteNumber(PropName_Range_m, value.Range_m);
        writer.WriteNumber(PropName_VelocityFactor, value.VelocityFactor);
        // Each nested member is written as a property name followed by the output of its own
        // handler, so each handler must write exactly one JSON value, which may be null.
        writer.WritePropertyName(PropName_RtfSweepPoints);
        ListRtfSweepPointSerializeHandler(writer, value.RtfSweepPoints);

        // Both point collections go through the same list handler, so they come out in the same
        // shape.
        writer.WritePropertyName(PropName_StandardPoints);
        PimPalDtfResultPointListSerializeHandler(writer, value.StandardPoints);

        writer.WritePropertyName(PropName_EnhancedPoints);
        PimPalDtfResultPointListSerializeHandler(writer, value.EnhancedPoints);

        // For string values, WriteString writes a JSON null when the value is null instead of
        // throwing.
        writer.WriteString(PropName_Created, value.Created);
        writer.WriteString(PropName_ClientSoftwareName, value.ClientSoftwareName);
        writer.WriteString(PropName_ClientSoftwareVersion, value.ClientSoftwareVersion);
        writer.WriteString(PropName_ServerSoftwareVersion, value.ServerSoftwareVersion);
        writer.WriteString(PropName_Model, value.Model);
        writer.WriteString(PropName_SerialNumber, value.SerialNumber);
        writer.WriteString(PropName_Band, value.Band);
        // Analyser and Dut are written by their own handlers after all scalar properties.
        // WriteEndObject then closes the object opened above; leaving it out would leave the
        // writer's nesting unbalanced.
        writer.WritePropertyName(PropName_Analyser);
        AnalyserSerializeHandler(writer, value.Analyser);
        writer.WritePropertyName(PropName_Dut);
        DutSerializeHandler(writer, value.Dut);
        writer.WriteEndObject();
    }

    /// <summary>
    /// On first read, resolves the Point metadata through Options and caches it in
    /// _PimPalDtfResultPoint, so later reads return the cached instance without another lookup.
    /// </summary>
    public System.Text.Json.Serialization.Metadata.JsonTypeInfo<PimPalClient.DtfResult.Point> PimPalDtfResultPoint
    {
        get => _PimPalDtfResultPoint ?? (_PimPalDtfResultPoint = (System.Text.Json.Serialization.Metadata.JsonTypeInfo<PimPalClient.DtfResult.Point>)Options.GetTypeInfo(typeof(PimPalClient.DtfResult.Point)));
    }

    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<PimPalClient.DtfResult.Point> Create_PimPalDtfResultPoint(System.Text.Json.JsonSerializerOptions options)
    {
        // When TryGetTypeInfoForRuntimeCustomConverter yields metadata, it is used as is.
        // Otherwise, object metadata is built with a parameterless creator, lazily initialized
        // properties and the hand-written serialize handler.
        if (!TryGetTypeInfoForRuntimeCustomConverter<PimPalClient.DtfResult.Point>(options, out System.Text.Json.Serialization.Metadata.JsonTypeInfo<PimPalClient.DtfResult.Point> jsonTypeInfo))
        {
            System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<PimPalClient.DtfResult.Point> objectInfo = new System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<PimPalClient.DtfResult.Point>
            {
                ObjectCreator = () => new PimPalClient.DtfResult.Point(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => PimPalDtfResultPointPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = () => typeof(PimPalClient.DtfResult.Point).GetConstructor(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, System.Type.EmptyTypes, null),
                SerializeHandler = PimPalDtfResultPointSerializeHandler
            };

            jsonTypeInfo = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
            // A null NumberHandling leaves the type without a setting of its own, so number
            // handling falls back to the options.
            jsonTypeInfo.NumberHandling = null;
        }

        // This is set on both branches, so even converter-supplied metadata records this context
        // as its source.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Builds the two property descriptors used when Point metadata is read or populated. The array
    /// length must match the number of descriptors assigned below. Each descriptor keeps its CLR
    /// name as PropertyName because JsonPropertyName is null.
    /// </summary>
    private static System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] PimPalDtfResultPointPropInit(System.Text.Json.JsonSerializerOptions options)
    {
        var properties = new System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];

        // Getter and Setter cast the untyped object to Point. The attribute lookup matches only a
        // property of type double that takes no index parameters.
        System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double> info1 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(PimPalClient.DtfResult.Point),
            Converter = null,
            Getter = static obj => ((PimPalClient.DtfResult.Point)obj).Distance_m,
            Setter = static (obj, value) => ((PimPalClient.DtfResult.Point)obj).Distance_m = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Distance_m",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(PimPalClient.DtfResult.Point).GetProperty("Distance_m", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(double), System.Type.EmptyTypes, null),
        };

        properties[0] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

        // Has the same shape as Distance_m, for ReturnLoss_dB, and is stored at index 1.
        System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double> info2 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(PimPalClient.DtfResult.Point),
            Converter = null,
            Getter = static obj => ((PimPalClient.DtfResult.Point)obj).ReturnLoss_dB,
            Setter = static (obj, value) => ((PimPalClient.DtfResult.Point)obj).ReturnLoss_dB = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "ReturnLoss_dB",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(PimPalClient.DtfResult.Point).GetProperty("ReturnLoss_dB", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(double), System.Type.EmptyTypes, null),
        };

        properties[1] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

        return properties;
    }

    /// <summary>
    /// As in the result handler, a null point becomes a JSON null. Distance_m is always written
    /// before ReturnLoss_dB, each through WritePointNumber.
    /// </summary>
    private void PimPalDtfResultPointSerializeHandler(System.Text.Json.Utf8JsonWriter writer, Gardezo.PimPalClient.DtfResult.Point value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }
        writer.WriteStartObject();
        // Doubles are written as JSON numbers; a NaN or infinite value is written as a named
        // literal when the options allow it.
        writer.WritePropertyName(PropName_Distance_m);
        WritePointNumber(writer, value.Distance_m);
        writer.WritePropertyName(PropName_ReturnLoss_dB);
        WritePointNumber(writer, value.ReturnLoss_dB);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Writes one double as a JSON value. A string literal is chosen only when the input is
    /// non-finite and the context's Options allow named floating-point literals.
    /// </summary>
    private void WritePointNumber(System.Text.Json.Utf8JsonWriter writer, double number)
    {
        // Example: with the flag set, double.NaN gives the string "NaN" and
        // double.PositiveInfinity gives "Infinity", while 12.5 is written as the number 12.5
        // either way. Without the flag, a NaN reaches WriteNumberValue, which rejects it with an
        // ArgumentException.
        if (!double.IsFinite(number) && (Options.NumberHandling & JsonNumberHandling.AllowNamedFloatingPointLiterals) != 0)
            writer.WriteStringValue(number.ToString(System.Globalization.CultureInfo.InvariantCulture));
        else
            writer.WriteNumberValue(number);
    }

    /// <summary>
    /// Uses the same lazy caching as PimPalDtfResultPoint, for the calibration result metadata held
    /// in _DtpCalResult.
    /// </summary>
    public System.Text.Json.Serialization.Metadata.JsonTypeInfo<PimPalClient.DtpCalResult> DtpCalResult
    {
        get => _DtpCalResult ?? (_DtpCalResult = (System.Text.Json.Serialization.Metadata.JsonTypeInfo<PimPalClient.DtpCalResult>)Options.GetTypeInfo(typeof(PimPalClient.DtpCalResult)));
    }

    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<PimPalClient.DtpCalResult> Create_DtpCalResult(System.Text.Json.JsonSerializerOptions options)
    {
        // Follows the pattern of Create_PimPalDtfResultPoint, with DtpCalResultPropInit supplying
        // the properties and DtpCalResultSerializeHandler writing the object.
        if (!TryGetTypeInfoForRuntimeCustomConverter<PimPalClient.DtpCalResult>(options, out System.Text.Json.Serialization.Metadata.JsonTypeInfo<PimPalClient.DtpCalResult> jsonTypeInfo))
        {
            System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<PimPalClient.DtpCalResult> objectInfo = new System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<PimPalClient.DtpCalResult>
            {
                ObjectCreator = () => new PimPalClient.DtpCalResult(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => DtpCalResultPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = () => typeof(PimPalClient.DtpCalResult).GetConstructor(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, System.Type.EmptyTypes, null),
                SerializeHandler = DtpCalResultSerializeHandler
            };

            jsonTypeInfo = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    #endregion
}
