/*
 * Describes how Gardezo.PimPalClient.SweepResultEventArgs is read from and written to JSON with
 * System.Text.Json. SweepResultEventArgsPropInit builds eight property descriptors, each with
 * typed get and set delegates, so the serializer can access members without reflecting over them.
 * SweepResultEventArgsSerializeHandler is the direct write path: it emits the same eight
 * properties in the same order straight to a Utf8JsonWriter. It hands SweepType to the general
 * serializer and each nested result object to its own per-type handler. The SweepType property
 * caches the metadata that the handler uses for that one member.
 */
#nullable enable

namespace Wellebex.Bpim
{
    internal partial class WellebexBpimSourceGenerationContext : System.Text.Json.Serialization.JsonSerializerContext, System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Returns the per-property metadata for SweepResultEventArgs, with each slot filled from a
        /// JsonPropertyInfoValues block bound to the given options. Index order is SweepType,
        /// NoiseFloorResult, ResidualPimResult, StandardPimResult, AnalyserBandpassResult,
        /// RtfPimBandpassResult, RtfRlBandpassResult, Error. This matches the order
        /// SweepResultEventArgsSerializeHandler writes, so both paths produce the same layout.
        /// </summary>
        private static System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] SweepResultEventArgsPropInit(System.Text.Json.JsonSerializerOptions options)
        {
            // The length must equal the number of descriptors filled below. Adding a property
            // without growing the array throws IndexOutOfRangeException, and a lower count leaves
            // null slots.
            var properties = new System.Text.Json.Serialization.Metadata.JsonPropertyInfo[8];

            // The getter and setter cast the untyped object to SweepResultEventArgs, so they work
            // only on instances of that type; any other object makes the cast throw
            // InvalidCastException.
            var info0 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Gardezo.PimPalClient.SweepType>
            {
                // These flags mark the member as a public, non-virtual property. With Converter,
                // IgnoreCondition and NumberHandling all null, the converter, ignore rules and
                // number handling come from the options. With JsonPropertyName null, the JSON name
                // is taken from PropertyName, passed through any naming policy in the options.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Gardezo.PimPalClient.SweepResultEventArgs),
                Converter = null,
                Getter = static obj => ((global::Gardezo.PimPalClient.SweepResultEventArgs)obj).SweepType,
                Setter = static (obj, value) => ((global::Gardezo.PimPalClient.SweepResultEventArgs)obj).SweepType = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SweepType",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Gardezo.PimPalClient.SweepResultEventArgs).GetProperty("SweepType", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(global::Gardezo.PimPalClient.SweepType), System.Array.Empty<System.Type>(), null)
            };
            // CreatePropertyInfo turns the plain values into a JsonPropertyInfo tied to these
            // options, so a descriptor built for one options instance is not meant to be reused
            // with another.
            properties[0] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            
            // NoiseFloorResult follows the same pattern, typed to NoiseFloorResult, and takes slot
            // 1.
            var info1 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Gardezo.PimPalClient.NoiseFloorResult>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Gardezo.PimPalClient.SweepResultEventArgs),
                Converter = null,
                Getter = static obj => ((global::Gardezo.PimPalClient.SweepResultEventArgs)obj).NoiseFloorResult,
                Setter = static (obj, value) => ((global::Gardezo.PimPalClient.SweepResultEventArgs)obj).NoiseFloorResult = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "NoiseFloorResult",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Gardezo.PimPalClient.SweepResultEventArgs).GetProperty("NoiseFloorResult", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(global::Gardezo.PimPalClient.NoiseFloorResult), System.Array.Empty<System.Type>(), null)
            };
            // Slot 1 must stay in step with the second property written by the handler.
            properties[1] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            
            // ResidualPimResult descriptor, slot 2, built exactly like the ones before it.
            var info2 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Gardezo.PimPalClient.ResidualPimResult>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Gardezo.PimPalClient.SweepResultEventArgs),
                Converter = null,
                Getter = static obj => ((global::Gardezo.PimPalClient.SweepResultEventArgs)obj).ResidualPimResult,
                Setter = static (obj, value) => ((global::Gardezo.PimPalClient.SweepResultEventArgs)obj).ResidualPimResult = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ResidualPimResult",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Gardezo.PimPalClient.SweepResultEventArgs).GetProperty("ResidualPimResult", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(global::Gardezo.PimPalClient.ResidualPimResult), System.Array.Empty<System.Type>(), null)
            };
            properties[2] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
            
            // StandardPimResult descriptor, slot 3.
            var info3 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Gardezo.PimPalClient.StandardPimResult>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Gardezo.PimPalClient.SweepResultEventArgs),
                Converter = null,
                Getter = static obj => ((global::Gardezo.PimPalClient.SweepResultEventArgs)obj).StandardPimResult,
                Setter = static (obj, value) => ((global::Gardezo.PimPalClient.SweepResultEventArgs)obj).StandardPimResult = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "StandardPimResult",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Gardezo.PimPalClient.SweepResultEventArgs).GetProperty("StandardPimResult", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(global::Gardezo.PimPalClient.StandardPimResult), System.Array.Empty<System.Type>(), null)
            };
            properties[3] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);
            
            // AnalyserBandpassResult descriptor, slot 4.
            var info4 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Gardezo.PimPalClient.AnalyserBandpassResult>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Gardezo.PimPalClient.SweepResultEventArgs),
                Converter = null,
                Getter = static obj => ((global::Gardezo.PimPalClient.SweepResultEventArgs)obj).AnalyserBandpassResult,
                Setter = static (obj, value) => ((global::Gardezo.PimPalClient.SweepResultEventArgs)obj).AnalyserBandpassResult = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "AnalyserBandpassResult",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Gardezo.PimPalClient.SweepResultEventArgs).GetProperty("AnalyserBandpassResult", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(global::Gardezo.PimPalClient.AnalyserBandpassResult), System.Array.Empty<System.Type>(), null)
            };
            properties[4] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);
            
            // RtfPimBandpassResult descriptor, slot 5.
            var info5 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Gardezo.PimPalClient.RtfPimBandpassResult>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Gardezo.PimPalClient.SweepResultEventArgs),
                Converter = null,
                Getter = static obj => ((global::Gardezo.PimPalClient.SweepResultEventArgs)obj).RtfPimBandpassResult,
                Setter = static (obj, value) => ((global::Gardezo.PimPalClient.SweepResultEventArgs)obj).RtfPimBandpassResult = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "RtfPimBandpassResult",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Gardezo.PimPalClient.SweepResultEventArgs).GetProperty("RtfPimBandpassResult", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(global::Gardezo.PimPalClient.RtfPimBandpassResult), System.Array.Empty<System.Type>(), null)
            };
            properties[5] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);
            
            // RtfRlBandpassResult descriptor, slot 6.
            var info6 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Gardezo.PimPalClient.RtfRlBandpassResult>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Gardezo.PimPalClient.SweepResultEventArgs),
                Converter = null,
                Getter = static obj => ((global::Gardezo.PimPalClient.SweepResultEventArgs)obj).RtfRlBandpassResult,
                Setter = static (obj, value) => ((global::Gardezo.PimPalClient.SweepResultEventArgs)obj).RtfRlBandpassResult = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "RtfRlBandpassResult",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Gardezo.PimPalClient.SweepResultEventArgs).GetProperty("RtfRlBandpassResult", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(global::Gardezo.PimPalClient.RtfRlBandpassResult), System.Array.Empty<System.Type>(), null)
            };
            properties[6] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info6);
            
            // Error is the only string member. The ! in its setter only silences the nullable
            // warning, so a JSON null for Error still assigns null to the property.
            var info7 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Gardezo.PimPalClient.SweepResultEventArgs),
                Converter = null,
                Getter = static obj => ((global::Gardezo.PimPalClient.SweepResultEventArgs)obj).Error,
                Setter = static (obj, value) => ((global::Gardezo.PimPalClient.SweepResultEventArgs)obj).Error = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Error",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Gardezo.PimPalClient.SweepResultEventArgs).GetProperty("Error", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(string), System.Array.Empty<System.Type>(), null)
            };
            // The last slot, index 7, fills the array completely.
            properties[7] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info7);

            // The caller receives all eight descriptors with no null slot left.
            return properties;
        }

        /// <summary>
        /// Writes one SweepResultEventArgs as a JSON object without going through the property
        /// metadata. A null instance becomes the literal null. Otherwise it writes an object whose
        /// properties appear in the same order as the metadata array, each name taken from this
        /// context's PropName_ members. Each value is written immediately after its name, so every
        /// delegated call must emit exactly one JSON value.
        /// </summary>
        private void SweepResultEventArgsSerializeHandler(System.Text.Json.Utf8JsonWriter writer, global::Gardezo.PimPalClient.SweepResultEventArgs? value)
        {
            // A null argument must be checked first because every later line dereferences value.
            if (value == null)
            {
                // For a null input the output is the literal null, not an empty object.
                writer.WriteNullValue();
                // Returning here keeps the writer balanced, since no object has been opened that
                // would need closing.
                return;
            }

            writer.WriteStartObject();

            // SweepType is written through JsonSerializer.Serialize with this context's SweepType
            // metadata, so whatever converter the options resolve for that type decides its JSON
            // form.
            writer.WritePropertyName(PropName_SweepType);
            System.Text.Json.JsonSerializer.Serialize(writer, value.SweepType, SweepType);
            writer.WritePropertyName(PropName_NoiseFloorResult);
            // The nested result objects are written by their own handlers on the same writer,
            // right after their names, so their output is embedded in this object rather than
            // produced as a separate document.
            PimPalNoiseFloorResultSerializeHandler(writer, value.NoiseFloorResult);
            writer.WritePropertyName(PropName_ResidualPimResult);
            // Residual PIM result, the third property, again delegated to its type's handler.
            PimPalResidualPimResultSerializeHandler(writer, value.ResidualPimResult);
            writer.WritePropertyName(PropName_StandardPimResult);
            // Standard PIM result, fourth property.
            PimPalStandardPimResultSerializeHandler(writer, value.StandardPimResult);
            writer.WritePropertyName(PropName_AnalyserBandpassResult);
            // Analyser bandpass result, fifth property.
            PimPalAnalyserBandpassResultSerializeHandler(writer, value.AnalyserBandpassResult);
            writer.WritePropertyName(PropName_RtfPimBandpassResult);
            // RtfPim bandpass result, sixth property.
            PimPalRtfPimBandpassResultSerializeHandler(writer, value.RtfPimBandpassResult);
            writer.WritePropertyName(PropName_RtfRlBandpassResult);
            // RtfRl bandpass result, the last nested object.
            PimPalRtfRlBandpassResultSerializeHandler(writer, value.RtfRlBandpassResult);
            // Error is written inline as a string. Utf8JsonWriter.WriteString writes the literal
            // null when value.Error is null, so the property is always present.
            writer.WriteString(PropName_Error, value.Error);

            writer.WriteEndObject();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Gardezo.PimPalClient.SweepType> SweepType
        {
            // On first access ??= asks Options for the SweepType type info, casts it to the
            // generic JsonTypeInfo and stores it in _SweepType; later reads return that stored
            // instance without asking Options again.
            get => _SweepType ??= (System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Gardezo.PimPalClient.SweepType>)Options.GetTypeInfo(typeof(global::Gardezo.PimPalClient.SweepType));
        }
    }
}
