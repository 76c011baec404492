/*
 * Supplies System.Text.Json metadata and direct writers for the poll data types PollRtfData,
 * PollRxData and PollTxData inside this serializer context. Each public JsonTypeInfo property
 * caches the metadata it gets from Options. Each Create_ method either adopts the metadata of a
 * custom converter registered in the options, or builds object metadata from a parameterless
 * constructor, a deferred property initializer and a serialize handler. The serialize handlers
 * write properties in a fixed order and hand nested values to their own type info or list handler.
 */
#nullable enable annotations

using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Wellebex.Bpim
{
    internal partial class WellebexBpimSourceGenerationContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Writes the whole object straight to the writer instead of walking property metadata, so
        /// the JSON property order is exactly the order of these calls.
        /// </summary>
        private void PollRtfDataSerializeHandler(Utf8JsonWriter writer, global::Gardezo.BpimCommon.PollData.PollRtfData? value)
        {
            // A null instance becomes a JSON null, and the early return keeps an object from being
            // opened with nothing to close it.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            // The name must be written first because JsonSerializer.Serialize writes only the
            // value; leaving the name out would put a bare value inside the object.
            writer.WritePropertyName(PropName_Status);
            JsonSerializer.Serialize(writer, value.Status, PollRangerState);
            writer.WritePropertyName(PropName_SweepState);
            JsonSerializer.Serialize(writer, value.SweepState, RtfSweepState);
            // WriteBoolean and WriteNumber write the name and the value in one call, so they need
            // no separate WritePropertyName.
            writer.WriteBoolean(PropName_Calibrated, value.Calibrated);
            writer.WriteNumber(PropName_VelocityFactor, value.VelocityFactor);
            writer.WriteNumber(PropName_MaxDistance_m, value.MaxDistance_m);
            writer.WriteNumber(PropName_Temperature_degC, value.Temperature_degC);
            writer.WriteNumber(PropName_SweepProgress, value.SweepProgress);
            // Products goes through ListProductSerializeHandler, which receives the writer already
            // positioned just after the property name.
            writer.WritePropertyName(PropName_Products);
            ListProductSerializeHandler(writer, value.Products);
            writer.WriteNumber(PropName_FixedToneFreq_kHz, value.FixedToneFreq_kHz);
            writer.WritePropertyName(PropName_SweptFreqRange_kHz);
            // The same Range type info serves all four range properties: swept, Tx1, Tx2 and
            // return-loss.
            JsonSerializer.Serialize(writer, value.SweptFreqRange_kHz, Range);
            writer.WritePropertyName(PropName_Tx1FrequencyRange_kHz);
            JsonSerializer.Serialize(writer, value.Tx1FrequencyRange_kHz, Range);
            writer.WritePropertyName(PropName_Tx2FrequencyRange_kHz);
            JsonSerializer.Serialize(writer, value.Tx2FrequencyRange_kHz, Range);
            writer.WriteBoolean(PropName_PerformReturnLossSweep, value.PerformReturnLossSweep);
            writer.WritePropertyName(PropName_RlSweepRange_kHz);
            JsonSerializer.Serialize(writer, value.RlSweepRange_kHz, Range);

            // Closes the object opened at the start, which every non-null path must reach for the
            // output to be balanced.
            writer.WriteEndObject();
        }

        /// <summary>
        /// The ??= caches the first result from Options.GetTypeInfo in _PollRxData; two threads
        /// racing on first access may each resolve it, and the later write is the one kept.
        /// </summary>
        public JsonTypeInfo<global::Gardezo.BpimCommon.PollData.PollRxData> PollRxData
        {
            get => _PollRxData ??= (JsonTypeInfo<global::Gardezo.BpimCommon.PollData.PollRxData>)Options.GetTypeInfo(typeof(global::Gardezo.BpimCommon.PollData.PollRxData));
        }

        /// <summary>
        /// If the options supply a custom converter for PollRxData,
        /// TryGetTypeInfoForRuntimeCustomConverter returns its metadata and the object description
        /// below is skipped.
        /// </summary>
        private JsonTypeInfo<global::Gardezo.BpimCommon.PollData.PollRxData> Create_PollRxData(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Gardezo.BpimCommon.PollData.PollRxData>(options, out JsonTypeInfo<global::Gardezo.BpimCommon.PollData.PollRxData> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::Gardezo.BpimCommon.PollData.PollRxData> objectInfo = new JsonObjectInfoValues<global::Gardezo.BpimCommon.PollData.PollRxData>
                {
                    // Deserialization creates an empty instance with the parameterless constructor
                    // and then fills it through the property setters, because no parameterized
                    // constructor is given.
                    ObjectCreator = static () => new global::Gardezo.BpimCommon.PollData.PollRxData(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => PollRxDataPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Gardezo.BpimCommon.PollData.PollRxData).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = PollRxDataSerializeHandler,
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // A null NumberHandling leaves number handling to the serializer options.
                jsonTypeInfo.NumberHandling = null;
            }

            // Both branches mark this context as the resolver that produced the metadata.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Builds one entry per PollRxData property, two in all, in the same order in which
        /// PollRxDataSerializeHandler writes them.
        /// </summary>
        private static JsonPropertyInfo[] PollRxDataPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[2];
            // With Converter and JsonPropertyName null, the double uses the default number
            // converter and the JSON name "SweepStep_kHz".
            properties[0] = JsonMetadataServices.CreatePropertyInfo<double>(options, new JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Gardezo.BpimCommon.PollData.PollRxData),
                Converter = null,
                Getter = static obj => ((global::Gardezo.BpimCommon.PollData.PollRxData)obj).SweepStep_kHz,
                Setter = static (obj, value) => ((global::Gardezo.BpimCommon.PollData.PollRxData)obj).SweepStep_kHz = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SweepStep_kHz",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Gardezo.BpimCommon.PollData.PollRxData).GetProperty("SweepStep_kHz", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(double), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            });
            // The Range property gets a null Converter here, so its converter is chosen from the
            // options when this metadata is used.
            properties[1] = JsonMetadataServices.CreatePropertyInfo<global::Gardezo.Platform.Range>(options, new JsonPropertyInfoValues<global::Gardezo.Platform.Range>
            {
                // The attribute provider factory finds the property by reflection, using its name
                // and declared type, and runs only when attributes are requested.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Gardezo.BpimCommon.PollData.PollRxData),
                Converter = null,
                Getter = static obj => ((global::Gardezo.BpimCommon.PollData.PollRxData)obj).SweepRange_kHz,
                Setter = static (obj, value) => ((global::Gardezo.BpimCommon.PollData.PollRxData)obj).SweepRange_kHz = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SweepRange_kHz",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Gardezo.BpimCommon.PollData.PollRxData).GetProperty("SweepRange_kHz", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::Gardezo.Platform.Range), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            });
            return properties;
        }

        /// <summary>
        /// For example, a SweepStep_kHz of 12.5 is written as the number 12.5, and then the
        /// SweepRange_kHz object is written through the Range type info.
        /// </summary>
        private void PollRxDataSerializeHandler(Utf8JsonWriter writer, global::Gardezo.BpimCommon.PollData.PollRxData? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            writer.WriteNumber(PropName_SweepStep_kHz, value.SweepStep_kHz);
            writer.WritePropertyName(PropName_SweepRange_kHz);
            JsonSerializer.Serialize(writer, value.SweepRange_kHz, Range);

            writer.WriteEndObject();
        }

        /// <summary>
        /// Caches PollTxData metadata in _PollTxData, the same way PollRxData caches its own.
        /// </summary>
        public JsonTypeInfo<global::Gardezo.BpimCommon.PollData.PollTxData> PollTxData
        {
            get => _PollTxData ??= (JsonTypeInfo<global::Gardezo.BpimCommon.PollData.PollTxData>)Options.GetTypeInfo(typeof(global::Gardezo.BpimCommon.PollData.PollTxData));
        }

        /// <summary>
        /// Follows the same steps as Create_PollRxData: use a runtime custom converter's metadata
        /// if one exists, otherwise build object metadata for PollTxData.
        /// </summary>
        private JsonTypeInfo<global::Gardezo.BpimCommon.PollData.PollTxData> Create_PollTxData(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Gardezo.BpimCommon.PollData.PollTxData>(options, out JsonTypeInfo<global::Gardezo.BpimCommon.PollData.PollTxData> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::Gardezo.BpimCommon.PollData.PollTxData> objectInfo = new JsonObjectInfoValues<global::Gardezo.BpimCommon.PollData.PollTxData>
                {
                    // Deserialization starts from a PollTxData made by its parameterless
                    // constructor.
                    ObjectCreator = static () => new global::Gardezo.BpimCommon.PollData.PollTxData(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => PollTxDataPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Gardezo.BpimCommon.PollData.PollTxData).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = PollTxDataSerializeHandler,
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            // The resolver is recorded whether the metadata came from a converter or was built
            // here.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
