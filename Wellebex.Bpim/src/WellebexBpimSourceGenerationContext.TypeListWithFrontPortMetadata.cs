/*
 * Supplies System.Text.Json contracts through a JsonSerializerContext, so that the types named in
 * its attributes can be read and written from metadata the context itself provides. Each public
 * property returns a cached JsonTypeInfo. On first use it fills its backing field by calling
 * Options.GetTypeInfo, which resolves the contract through the options. The matching Create_
 * method first lets a converter supplied on the options at run time take over. Otherwise it builds
 * the contract itself: a converter-backed value contract for the enums, nullable enums and
 * Product, a collection contract for FrontPort arrays, and an object contract for RtfSweepPoint.
 * Each Create_ method then records this context as the contract's originating resolver before
 * returning it.
 */
#nullable disable
#pragma warning disable CS8669 // The annotation for nullable reference types should only be used in code within a '#nullable' annotations context
#pragma warning disable CS0618 // Suppress warnings about [Obsolete] member usage in generated code.
#pragma warning disable IL2026 // RequiresUnreferenceableCodeAttribute can break functionality when trimming application code
#pragma warning disable IL2046 // 'RequiresUnreferencedCodeAttribute', 'RequiresDynamicCodeAttribute' and 'RequiresAssemblyFilesAttribute' annotations must match across all interface implementations or overrides.
#pragma warning disable IL2111 // Method with parameters or return value with `DynamicallyAccessedMembersAttribute` is accessed via reflection. Trimmer can't guarantee availability of the requirements of the method.
#pragma warning disable IL3050 // Calling members annotated with 'RequiresDynamicCodeAttribute' may break functionality when AOT compiling.

namespace Wellebex.Bpim;

using global::System;
using global::System.Text.Json;
using global::System.Text.Json.Serialization;
using global::System.Text.Json.Serialization.Converters;
using global::System.Text.Json.Serialization.Metadata;

// The options attribute sets the serializer settings for the whole context.
// AllowNamedFloatingPointLiterals lets double values be read and written as the JSON strings
// "NaN", "Infinity" and "-Infinity" instead of failing. PropertyNameCaseInsensitive lets a JSON
// property "frontport" match a member named FrontPort on read. WriteIndented produces multi-line
// output. The Converters list is empty, so enum naming comes from the per-type choices below.
// TypeInfoPropertyName gives distinct property names to nested types that share a short name, such
// as the many Point types.
[global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "9.0.14.36724")]
[global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(
    NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
    PropertyNameCaseInsensitive = true,
    WriteIndented = true,
    Converters = [])]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Gardezo.BpimCommon.AISGData))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Gardezo.BpimCommon.AISGModemPowerChannel))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.Dictionary<global::Gardezo.BpimCommon.ModeId, global::Gardezo.BpimCommon.MeasurementData>))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.Dictionary<global::Gardezo.Platform.Pim.FrontPort, global::System.Collections.Generic.Dictionary<global::Gardezo.BpimCommon.PimPal.CalStepId, global::Gardezo.BpimCommon.PimPal.PimPalStep>>))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.Dictionary<global::Gardezo.Platform.Pim.FrontPort, global::System.Collections.Generic.List<global::Gardezo.PimPalClient.Sweep>>))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.Dictionary<int, int>))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Gardezo.BpimCommon.GroupPollData))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Gardezo.BpimCommon.InstrumentConfiguration))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Gardezo.BpimCommon.InstrumentGroupConfiguration))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Gardezo.BpimCommon.InstrumentGroupMode))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Gardezo.BpimCommon.PimPal.CalStepId))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Gardezo.BpimCommon.PimPal.CalibrationState))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Gardezo.BpimCommon.PimPal.StepProgressEventArgs))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Gardezo.BpimCommon.PimPal.StepsUpdatedEventArgs))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Gardezo.BpimCommon.SystemConfiguration))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Gardezo.PimPalClient.AnalyserBandpassResult), TypeInfoPropertyName = "PimPalAnalyserBandpassResult")]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Gardezo.PimPalClient.AnalyserBandpassResult.Point), TypeInfoPropertyName = "PimPalAnalyserBandpassResultPoint")]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Gardezo.PimPalClient.CharacterisationConfiguration), TypeInfoPropertyName = "PimPalCharacterisationConfiguration")]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Gardezo.PimPalClient.CharacterisationConfiguration.Band), TypeInfoPropertyName = "PimPalCharacterisationConfigurationBand")]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Gardezo.PimPalClient.CharacterisationConfiguration.Point), TypeInfoPropertyName = "PimPalCharacterisationConfigurationPoint")]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Gardezo.PimPalClient.DtfResult), TypeInfoPropertyName = "PimPalDtfResult")]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Gardezo.PimPalClient.DtfResult.Point), TypeInfoPropertyName = "PimPalDtfResultPoint")]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Gardezo.PimPalClient.DtpResult), TypeInfoPropertyName = "PimPalDtpResult")]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Gardezo.PimPalClient.DtpResult.Point), TypeInfoPropertyName = "PimPalDtpResultPoint")]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Gardezo.PimPalClient.NoiseFloorResult), TypeInfoPropertyName = "PimPalNoiseFloorResult")]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Gardezo.PimPalClient.NoiseFloorResult.Point), TypeInfoPropertyName = "PimPalNoiseFloorResultPoint")]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Gardezo.PimPalClient.ResidualPimResult), TypeInfoPropertyName = "PimPalResidualPimResult")]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Gardezo.PimPalClient.ResidualPimResult.Point), TypeInfoPropertyName = "PimPalResidualPimResultPoint")]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Gardezo.PimPalClient.RtfPimBandpassResult), TypeInfoPropertyName = "PimPalRtfPimBandpassResult")]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Gardezo.PimPalClient.RtfPimBandpassResult.Point), TypeInfoPropertyName = "PimPalRtfPimBandpassResultPoint")]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Gardezo.PimPalClient.RtfRlBandpassResult), TypeInfoPropertyName = "PimPalRtfRlBandpassResult")]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Gardezo.PimPalClient.RtfRlBandpassResult.Point), TypeInfoPropertyName = "PimPalRtfRlBandpassResultPoint")]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Gardezo.PimPalClient.StandardPimResult), TypeInfoPropertyName = "PimPalStandardPimResult")]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Gardezo.PimPalClient.StandardPimResult.Point), TypeInfoPropertyName = "PimPalStandardPimResultPoint")]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Gardezo.PimPalClient.StandardRlResult), TypeInfoPropertyName = "PimPalStandardRlResult")]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Gardezo.PimPalClient.StandardRlResult.Point), TypeInfoPropertyName = "PimPalStandardRlResultPoint")]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Gardezo.PimPalClient.Sweep))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Gardezo.PimPalClient.SweepProgressEventArgs))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Gardezo.PimPalClient.SweepResultEventArgs))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Gardezo.PimPalClient.SweepType))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Gardezo.PimPalClient.Verification))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.List<global::Gardezo.PimPalClient.AnalyserBandpassResult.Point>), TypeInfoPropertyName = "PimPalAnalyserBandpassResultPointList")]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.List<global::Gardezo.PimPalClient.CharacterisationConfiguration.Point>), TypeInfoPropertyName = "PimPalCharacterisationConfigurationPointList")]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.List<global::Gardezo.PimPalClient.DtfResult.Point>), TypeInfoPropertyName = "PimPalDtfResultPointList")]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.List<global::Gardezo.PimPalClient.DtpResult.Point>), TypeInfoPropertyName = "PimPalDtpResultPointList")]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.List<global::Gardezo.PimPalClient.NoiseFloorResult.Point>), TypeInfoPropertyName = "PimPalNoiseFloorResultPointList")]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.List<global::Gardezo.PimPalClient.ResidualPimResult.Point>), TypeInfoPropertyName = "PimPalResidualPimResultPointList")]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.List<global::Gardezo.PimPalClient.RtfPimBandpassResult.Point>), TypeInfoPropertyName = "PimPalRtfPimBandpassResultPointList")]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.List<global::Gardezo.PimPalClient.RtfRlBandpassResult.Point>), TypeInfoPropertyName = "PimPalRtfRlBandpassResultPointList")]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.List<global::Gardezo.PimPalClient.StandardPimResult.Point>), TypeInfoPropertyName = "PimPalStandardPimResultPointList")]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.List<global::Gardezo.PimPalClient.StandardRlResult.Point>), TypeInfoPropertyName = "PimPalStandardRlResultPointList")]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Gardezo.Platform.Pim.FrontPort))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.List<global::Gardezo.Platform.Pim.Product>))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Gardezo.Platform.Range))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.List<global::Gardezo.BpimCommon.Notification>))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.List<int>))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.List<object>))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.List<string>))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Gardezo.BpimCommon.Production.Metadata))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Gardezo.BpimCommon.ModeConfiguration))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Gardezo.BpimCommon.ModeConfigurationResult))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Gardezo.BpimCommon.ModeId))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Gardezo.BpimCommon.Notification))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Gardezo.BpimCommon.PollData))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Gardezo.BpimCommon.Production.ProductionState))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Gardezo.BpimCommon.Production.ResultEventArgs))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Gardezo.BpimCommon.Production.StepConfiguration))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Gardezo.BpimCommon.Production.StepEvent))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Gardezo.BpimCommon.SystemConfiguration))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Gardezo.BpimCommon.SystemConfiguration.Instrument))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Gardezo.BpimCommon.SystemConfiguration.InstrumentGroup))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Gardezo.BpimCommon.Production.TestResult))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Gardezo.BpimCommon.Production.TestStepEvent))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Gardezo.Platform.Pim.TransmitterID))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Gardezo.BpimCommon.Use))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Boolean))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Byte))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.DateTime))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Double))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Int32))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.String))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.UInt32))]
internal partial class WellebexBpimSourceGenerationContext : JsonSerializerContext
{
    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for the associated type.
    /// </summary>
    public JsonTypeInfo<global::Gardezo.PimPalClient.VerificationResultCode> VerificationResultCode
        => _VerificationResultCode ?? (_VerificationResultCode = (JsonTypeInfo<global::Gardezo.PimPalClient.VerificationResultCode>)Options.GetTypeInfo(typeof(global::Gardezo.PimPalClient.VerificationResultCode)));

    // Builds the contract for the VerificationResultCode enum. Unlike FrontPort and RtfMode, no
    // string converter is attached here. The built-in enum converter therefore writes the
    // underlying integer, for example 2, rather than a member name, unless the options carry a
    // converter for this type.
    private JsonTypeInfo<global::Gardezo.PimPalClient.VerificationResultCode> Create_VerificationResultCode(JsonSerializerOptions options)
    {
        // When this returns true, the contract it produced is used as is, and the built-in enum
        // handling inside the braces is skipped entirely.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Gardezo.PimPalClient.VerificationResultCode>(options, out JsonTypeInfo<global::Gardezo.PimPalClient.VerificationResultCode> jsonTypeInfo))
        {
            // CreateValueInfo wraps a single converter, so the enum is read and written as one
            // JSON token with no property metadata.
            jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::Gardezo.PimPalClient.VerificationResultCode>(options, JsonMetadataServices.GetEnumConverter<global::Gardezo.PimPalClient.VerificationResultCode>(options));
        }

        // This runs after both branches, so a contract that came from a runtime converter is also
        // tied to this context as its originating resolver.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public JsonTypeInfo<global::Gardezo.PimPalClient.VerificationResultCode?> NullableVerificationResultCode
        => _NullableVerificationResultCode ?? (_NullableVerificationResultCode = (JsonTypeInfo<global::Gardezo.PimPalClient.VerificationResultCode?>)Options.GetTypeInfo(typeof(global::Gardezo.PimPalClient.VerificationResultCode?)));

    // Contract for VerificationResultCode?, used where a member is declared nullable. JSON null
    // maps to a null value, and any other token goes through the enum's own handling.
    private JsonTypeInfo<global::Gardezo.PimPalClient.VerificationResultCode?> Create_NullableVerificationResultCode(JsonSerializerOptions options)
    {
        // A converter on the options for the nullable type itself wins over the wrapper built
        // inside the braces.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Gardezo.PimPalClient.VerificationResultCode?>(options, out JsonTypeInfo<global::Gardezo.PimPalClient.VerificationResultCode?> jsonTypeInfo))
        {
            // GetNullableConverter obtains the converter for the underlying enum from the same
            // options. A null is written as JSON null, and a value such as 2 is written just as
            // the non-nullable contract would write it.
            JsonConverter converter = JsonMetadataServices.GetNullableConverter<global::Gardezo.PimPalClient.VerificationResultCode>(options);
            jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::Gardezo.PimPalClient.VerificationResultCode?>(options, converter);
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for the associated type.
    /// </summary>
    public JsonTypeInfo<global::Gardezo.Platform.Pim.FrontPort> FrontPort
        => _FrontPort ?? (_FrontPort = (JsonTypeInfo<global::Gardezo.Platform.Pim.FrontPort>)Options.GetTypeInfo(typeof(global::Gardezo.Platform.Pim.FrontPort)));

    // Contract for FrontPort. A string enum converter is attached, so each port is written as its
    // member name in quotes rather than as a number. FrontPortArraySerializeHandler writes every
    // array element through this contract.
    private JsonTypeInfo<global::Gardezo.Platform.Pim.FrontPort> Create_FrontPort(JsonSerializerOptions options)
    {
        // A FrontPort converter placed on the options replaces the string naming, which would
        // change the JSON written for every port value.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Gardezo.Platform.Pim.FrontPort>(options, out JsonTypeInfo<global::Gardezo.Platform.Pim.FrontPort> jsonTypeInfo))
        {
            // JsonStringEnumConverter<T> is a converter factory, not a converter for FrontPort
            // itself. Its result is first passed through ExpandConverter before it reaches
            // CreateValueInfo.
            JsonConverter converter = new global::System.Text.Json.Serialization.JsonStringEnumConverter<global::Gardezo.Platform.Pim.FrontPort>();
            converter = ExpandConverter(typeof(global::Gardezo.Platform.Pim.FrontPort), converter, options, isElementNullable: true);
            // The value contract takes whatever converter ExpandConverter returned. With
            // JsonStringEnumConverter's default settings, reading accepts integer values as well
            // as names.
            jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::Gardezo.Platform.Pim.FrontPort>(options, converter);
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public JsonTypeInfo<global::Gardezo.Platform.Pim.FrontPort?> NullableFrontPort
        => _NullableFrontPort ?? (_NullableFrontPort = (JsonTypeInfo<global::Gardezo.Platform.Pim.FrontPort?>)Options.GetTypeInfo(typeof(global::Gardezo.Platform.Pim.FrontPort?)));

    // Nullable FrontPort contract. JSON null yields a null value, and a non-null token is handled
    // by the FrontPort converter obtained just below.
    private JsonTypeInfo<global::Gardezo.Platform.Pim.FrontPort?> Create_NullableFrontPort(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Gardezo.Platform.Pim.FrontPort?>(options, out JsonTypeInfo<global::Gardezo.Platform.Pim.FrontPort?> jsonTypeInfo))
        {
            // The wrapper gets FrontPort's converter from the options. Nullable FrontPort members
            // are therefore written with the same naming as plain FrontPort values, not with a
            // separate enum converter.
            JsonConverter converter = JsonMetadataServices.GetNullableConverter<global::Gardezo.Platform.Pim.FrontPort>(options);
            jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::Gardezo.Platform.Pim.FrontPort?>(options, converter);
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public JsonTypeInfo<global::Gardezo.Platform.Pim.FrontPort[]> FrontPortArray
        => _FrontPortArray ?? (_FrontPortArray = (JsonTypeInfo<global::Gardezo.Platform.Pim.FrontPort[]>)Options.GetTypeInfo(typeof(global::Gardezo.Platform.Pim.FrontPort[])));

    // Contract for FrontPort[], read element by element through the FrontPort contract. It can be
    // written directly by the handler attached below.
    private JsonTypeInfo<global::Gardezo.Platform.Pim.FrontPort[]> Create_FrontPortArray(JsonSerializerOptions options)
    {
        // A runtime converter for FrontPort[] takes over the whole array. The collection metadata
        // and the direct writer are then never set up.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Gardezo.Platform.Pim.FrontPort[]>(options, out JsonTypeInfo<global::Gardezo.Platform.Pim.FrontPort[]> jsonTypeInfo))
        {
            var collectionInfo = new JsonCollectionInfoValues<global::Gardezo.Platform.Pim.FrontPort[]>
            {
                // The creator is left null for an array, because CreateArrayInfo handles building
                // the array while reading rather than calling a parameterless constructor.
                ObjectCreator = null,
                SerializeHandler = FrontPortArraySerializeHandler,
            };

            // CreateArrayInfo takes the element type as its type argument, not the array type.
            // This is what ties each element to the FrontPort contract.
            jsonTypeInfo = JsonMetadataServices.CreateArrayInfo<global::Gardezo.Platform.Pim.FrontPort>(options, collectionInfo);
            // Setting NumberHandling to default gives this collection no number-handling override
            // of its own, so the options' setting applies. Named floating-point literals do not
            // affect FrontPort names either way.
            jsonTypeInfo.NumberHandling = default;
        }
        
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    // Direct writer for FrontPort[], which the serializer can call instead of the array converter
    // when its options allow. For an array of length 2, it makes one WriteStartArray call, two
    // element writes for indexes 0 and 1, then one WriteEndArray call.
    private void FrontPortArraySerializeHandler(Utf8JsonWriter writer, global::Gardezo.Platform.Pim.FrontPort[] value)
    {
        // A null array is written as the JSON literal null, not as an empty array. Null and empty
        // arrays therefore produce different JSON.
        if (value == null)
        {
            writer.WriteNullValue();
        }
        else
        {
            writer.WriteStartArray();
            // Elements are written in index order, so the JSON order matches the array. A
            // zero-length array skips the loop and produces [].
            for (int i = 0; i < value.Length; i++)
            {
                // Each element goes through the FrontPort property. The first call may therefore
                // fill that property's cached contract, and ports come out as quoted names unless
                // the options give FrontPort another converter.
                JsonSerializer.Serialize(writer, value[i], FrontPort);
            }

            writer.WriteEndArray();
        }
    }

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for the associated type.
    /// </summary>
    public JsonTypeInfo<global::Gardezo.Platform.Pim.Product> Product
        => _Product ?? (_Product = (JsonTypeInfo<global::Gardezo.Platform.Pim.Product>)Options.GetTypeInfo(typeof(global::Gardezo.Platform.Pim.Product)));

    // Contract for Product, read and written entirely by ProductJsonConverter. No property
    // metadata is built, so that converter alone decides Product's JSON shape in this context.
    private JsonTypeInfo<global::Gardezo.Platform.Pim.Product> Create_Product(JsonSerializerOptions options)
    {
        // Checked first, so a Product converter on the options overrides ProductJsonConverter in
        // this context.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Gardezo.Platform.Pim.Product>(options, out JsonTypeInfo<global::Gardezo.Platform.Pim.Product> jsonTypeInfo))
        {
            // A new ProductJsonConverter instance is created each time this contract is built. Any
            // state it held would not be shared with converters built for other contracts.
            JsonConverter converter = new global::Gardezo.Platform.Pim.ProductJsonConverter();
            // The converter handed to CreateValueInfo is whatever ExpandConverter returns for
            // Product, following the same call pattern as the enum factories.
            converter = ExpandConverter(typeof(global::Gardezo.Platform.Pim.Product), converter, options, isElementNullable: true);
            jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::Gardezo.Platform.Pim.Product>(options, converter);
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for the associated type.
    /// </summary>
    public JsonTypeInfo<global::Gardezo.Platform.Pim.RtfMode> RtfMode
        => _RtfMode ?? (_RtfMode = (JsonTypeInfo<global::Gardezo.Platform.Pim.RtfMode>)Options.GetTypeInfo(typeof(global::Gardezo.Platform.Pim.RtfMode)));

    // Contract for RtfMode, built the same way as FrontPort. A string enum converter factory goes
    // through ExpandConverter and into a value contract, so RtfMode is written as a quoted member
    // name rather than its number.
    private JsonTypeInfo<global::Gardezo.Platform.Pim.RtfMode> Create_RtfMode(JsonSerializerOptions options)
    {
        // A converter on the options for RtfMode would replace the string naming, changing the
        // JSON written for RtfMode values.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Gardezo.Platform.Pim.RtfMode>(options, out JsonTypeInfo<global::Gardezo.Platform.Pim.RtfMode> jsonTypeInfo))
        {
            JsonConverter converter = new global::System.Text.Json.Serialization.JsonStringEnumConverter<global::Gardezo.Platform.Pim.RtfMode>();
            converter = ExpandConverter(typeof(global::Gardezo.Platform.Pim.RtfMode), converter, options, isElementNullable: true);
            jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::Gardezo.Platform.Pim.RtfMode>(options, converter);
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for the associated type.
    /// </summary>
    public JsonTypeInfo<global::Gardezo.Platform.Pim.RtfSweepPoint> RtfSweepPoint
        => _RtfSweepPoint ?? (_RtfSweepPoint = (JsonTypeInfo<global::Gardezo.Platform.Pim.RtfSweepPoint>)Options.GetTypeInfo(typeof(global::Gardezo.Platform.Pim.RtfSweepPoint)));

    // Contract for RtfSweepPoint as a JSON object with named properties. It is built from a
    // creator, a lazily supplied property list and a direct writer.
    private JsonTypeInfo<global::Gardezo.Platform.Pim.RtfSweepPoint> Create_RtfSweepPoint(JsonSerializerOptions options)
    {
        // When the options carry a converter for RtfSweepPoint, the creator, property list and
        // direct writer inside the braces are never set up.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Gardezo.Platform.Pim.RtfSweepPoint>(options, out JsonTypeInfo<global::Gardezo.Platform.Pim.RtfSweepPoint> jsonTypeInfo))
        {
            // PropertyMetadataInitializer is a delegate, so RtfSweepPointPropInit runs only when
            // the serializer first needs the property list. The lambda ignores its argument and
            // uses the options captured from this method.
            var objectInfo = new JsonObjectInfoValues<global::Gardezo.Platform.Pim.RtfSweepPoint>
            {
                // Reading starts from a fresh RtfSweepPoint made by the parameterless constructor,
                // then assigns the properties found in the JSON. Members absent from the JSON keep
                // the values the constructor gave them. ConstructorAttributeProviderFactory looks
                // up that same parameterless constructor by reflection, public or not, and is
                // called only when its attributes are requested.
                ObjectCreator = () => new global::Gardezo.Platform.Pim.RtfSweepPoint(),
                PropertyMetadataInitializer = _ => RtfSweepPointPropInit(options),
                ConstructorAttributeProviderFactory = static () => typeof(global::Gardezo.Platform.Pim.RtfSweepPoint).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                SerializeHandler = RtfSweepPointSerializeHandler,
            };

            // CreateObjectInfo combines the creator, the property initializer and the direct
            // writer into one object contract.
            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Gardezo.Platform.Pim.RtfSweepPoint>(options, objectInfo);
            // As with FrontPortArray, clearing NumberHandling leaves any numeric members on the
            // options' setting. Doubles among them accept "NaN" and "Infinity" strings, unless a
            // property sets its own handling.
            jsonTypeInfo.NumberHandling = default;
        }
        
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
}
