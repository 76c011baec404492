/*
 * Supplies System.Text.Json metadata and a direct writer for TestStep, plus cached object metadata
 * for TestStepEvent, inside a JsonSerializerContext. TestStepPropInit describes TestStep's six
 * properties as accessor delegates that cast the boxed instance back to TestStep.
 * TestStepSerializeHandler writes those same six properties straight to a Utf8JsonWriter in the
 * same order and hands the Steps list to ListStepSerializeHandler. The TestStepEvent property
 * caches its JsonTypeInfo after the first lookup through Options. Create_TestStepEvent builds that
 * metadata unless a runtime custom converter applies, and both paths mark this context as the
 * originating resolver.
 */
#pragma warning disable CS0108, CS0114, CS1591, CS8019, CS1573, CS0105, CA1018, CA1470, CA2252
namespace Wellebex.Bpim
{
    internal partial class WellebexBpimSourceGenerationContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
        /// <summary>
        /// Builds one property descriptor per TestStep member against the given options and returns
        /// them in a fixed slot order: Id, IsValid, Steps, ManualMode, ShowPrompt, PromptMessage.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] TestStepPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The length of 6 must equal the number of descriptors filled below; adding a property
            // without growing the array would throw IndexOutOfRangeException, and an unfilled slot
            // would stay null.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[6];
            // Id is a read-write int. A null Converter means the serializer takes the default int
            // converter from the options, and a null JsonPropertyName means no attribute override,
            // so the CLR name "Id" is used.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int> info0 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Gardezo.BpimCommon.Production.TestStep),
                Converter = null,
                Getter = static obj => ((global::Gardezo.BpimCommon.Production.TestStep)obj).Id,
                Setter = static (obj, value) => ((global::Gardezo.BpimCommon.Production.TestStep)obj).Id = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Gardezo.BpimCommon.Production.TestStep).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(int), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            // CreatePropertyInfo binds the descriptor values to these options, so the result is
            // only valid for the options instance passed in.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info0);

            // IsValid has a null Setter, so it is emitted when serializing but cannot be assigned
            // from JSON; an incoming "IsValid" value is not applied to the object.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool> info1 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Gardezo.BpimCommon.Production.TestStep),
                Converter = null,
                Getter = static obj => ((global::Gardezo.BpimCommon.Production.TestStep)obj).IsValid,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IsValid",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Gardezo.BpimCommon.Production.TestStep).GetProperty("IsValid", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(bool), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            // Slot 1 keeps IsValid second, matching the write order in TestStepSerializeHandler.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info1);

            // Steps is typed as List<Step>, and its setter assigns a whole list. Deserializing
            // therefore replaces the reference rather than adding to an existing list.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::Gardezo.BpimCommon.Production.Step>> info2 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Gardezo.BpimCommon.Production.TestStep),
                Converter = null,
                Getter = static obj => ((global::Gardezo.BpimCommon.Production.TestStep)obj).Steps,
                Setter = static (obj, value) => ((global::Gardezo.BpimCommon.Production.TestStep)obj).Steps = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Steps",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Gardezo.BpimCommon.Production.TestStep).GetProperty("Steps", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.Collections.Generic.List<global::Gardezo.BpimCommon.Production.Step>), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            // The element type Step must also be known to the options for this list descriptor to
            // resolve its own converter.
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<global::Gardezo.BpimCommon.Production.Step>>(options, info2);

            // ManualMode and ShowPrompt below follow the same read-write bool pattern as each
            // other; only the accessor target and the name differ.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool> info3 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Gardezo.BpimCommon.Production.TestStep),
                Converter = null,
                Getter = static obj => ((global::Gardezo.BpimCommon.Production.TestStep)obj).ManualMode,
                Setter = static (obj, value) => ((global::Gardezo.BpimCommon.Production.TestStep)obj).ManualMode = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ManualMode",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Gardezo.BpimCommon.Production.TestStep).GetProperty("ManualMode", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(bool), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info3);

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool> info4 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Gardezo.BpimCommon.Production.TestStep),
                Converter = null,
                Getter = static obj => ((global::Gardezo.BpimCommon.Production.TestStep)obj).ShowPrompt,
                Setter = static (obj, value) => ((global::Gardezo.BpimCommon.Production.TestStep)obj).ShowPrompt = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ShowPrompt",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Gardezo.BpimCommon.Production.TestStep).GetProperty("ShowPrompt", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(bool), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info4);

            // PromptMessage is a string and may be null. The AttributeProviderFactory lambdas
            // defer the reflection lookup, which includes non-public members, until attributes are
            // actually requested.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info5 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Gardezo.BpimCommon.Production.TestStep),
                Converter = null,
                Getter = static obj => ((global::Gardezo.BpimCommon.Production.TestStep)obj).PromptMessage,
                Setter = static (obj, value) => ((global::Gardezo.BpimCommon.Production.TestStep)obj).PromptMessage = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "PromptMessage",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Gardezo.BpimCommon.Production.TestStep).GetProperty("PromptMessage", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            // Slot 5 completes the array; every index from 0 to 5 is now assigned.
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info5);
            // The caller owns the returned array, and a fresh array is built on each call.
            return properties;
        }

        /// <summary>
        /// Writes TestStep without consulting the property descriptors, so every property is
        /// emitted every time, in declaration order, with no per-property ignore checks.
        /// </summary>
        private void TestStepSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Gardezo.BpimCommon.Production.TestStep value)
        {
            // A null instance becomes the JSON literal null instead of an empty object.
            if (value == null)
            {
                // Returning right after the null write keeps the writer from opening an object for
                // a missing value.
                writer.WriteNullValue();
                return;
            }

            // Every start written here must be matched by the WriteEndObject at the end, or the
            // writer is left inside an unclosed object.
            writer.WriteStartObject();

            writer.WriteNumber(PropName_Id, value.Id);
            writer.WriteBoolean(PropName_IsValid, value.IsValid);
            // The name is written alone so that ListStepSerializeHandler can supply the value.
            // These two calls must stay adjacent, because a property name followed by anything
            // other than a value leaves the writer in an invalid state.
            writer.WritePropertyName(PropName_Steps);
            ListStepSerializeHandler(writer, value.Steps);
            writer.WriteBoolean(PropName_ManualMode, value.ManualMode);
            writer.WriteBoolean(PropName_ShowPrompt, value.ShowPrompt);
            // When PromptMessage is null, Utf8JsonWriter.WriteString emits "PromptMessage": null
            // rather than an empty string.
            writer.WriteString(PropName_PromptMessage, value.PromptMessage);

            // Closes the object opened above, so the whole TestStep becomes one balanced JSON
            // object.
            writer.WriteEndObject();
        }

        /// <summary>
        /// The null-coalescing assignment resolves the type info through Options only while the
        /// backing field is null, and later reads return the cached instance.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Gardezo.BpimCommon.Production.TestStepEvent> TestStepEvent
            => _TestStepEvent ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Gardezo.BpimCommon.Production.TestStepEvent>)Options.GetTypeInfo(typeof(global::Gardezo.BpimCommon.Production.TestStepEvent));

        /// <summary>
        /// Produces TestStepEvent metadata for the given options. A registered runtime converter
        /// wins; otherwise object metadata is assembled from lazy property initialisation and a
        /// direct serialize handler.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Gardezo.BpimCommon.Production.TestStepEvent> Create_TestStepEvent(global::System.Text.Json.JsonSerializerOptions options)
        {
            // If the options already hold a custom converter for TestStepEvent, the type info
            // built from it is returned and the object metadata below is skipped entirely.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Gardezo.BpimCommon.Production.TestStepEvent>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Gardezo.BpimCommon.Production.TestStepEvent> jsonTypeInfo))
            {
                // PropertyMetadataInitializer is a lambda, so TestStepEventPropInit runs only when
                // the property list is first needed, not when the type info is created.
                // SerializeHandler points to the direct writer for the fast path.
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Gardezo.BpimCommon.Production.TestStepEvent> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => TestStepEventPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = null,
                    SerializeHandler = TestStepEventSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Gardezo.BpimCommon.Production.TestStepEvent>(options, objectInfo);
                // A null NumberHandling leaves the type without its own number handling, so number
                // handling set on the options applies instead.
                jsonTypeInfo.NumberHandling = null;
            }

            // Both the converter path and the object path reach this line, so the returned type
            // info always records this context as its resolver.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
