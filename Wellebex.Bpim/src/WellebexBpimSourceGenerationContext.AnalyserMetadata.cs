#pragma warning disable CS0162 // Unreachable code detected
#pragma warning disable CS0219 // Variable is assigned but its value is never used
#pragma warning disable CS8601 // Possible null reference assignment.
#pragma warning disable CS8602 // Dereference of a possibly null reference.
#pragma warning disable CS8604 // Possible null reference argument.
#pragma warning disable CS8620 // Argument cannot be used for parameter due to differences in the nullability of reference types.
#pragma warning disable CS8714 // The type cannot be used as type parameter in the generic type or method. Nullability of type argument doesn't match 'notnull' constraint.

namespace Wellebex.Bpim
{
    using global::System;
    using global::System.Buffers;
    using global::System.Buffers.Text;
    using global::System.Collections.Generic;
    using global::System.Diagnostics;
    using global::System.Reflection;
    using global::System.Runtime;
    using global::System.Runtime.CompilerServices;
    using global::System.Text.Encodings.Web;
    using global::System.Text.Json;
    using global::System.Text.Json.Nodes;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Converters;
    using global::System.Text.Json.Serialization.Metadata;
    using global::System.Threading;
    using global::Gardezo.BpimCommon;
    using global::Gardezo.BpimCommon.PimPal;
    using global::Gardezo.BpimCommon.Production;
    using global::Gardezo.Platform;
    using global::Gardezo.Platform.Pim;
    using global::Gardezo.PimPalClient;

    internal partial class WellebexBpimSourceGenerationContext : JsonSerializerContext
    {
        /// <summary>
        /// Resolves the Analyser contract for the given options. A converter registered in the
        /// options takes precedence, and in that case none of the property metadata below is built.
        /// Otherwise the object metadata is assembled here.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Gardezo.PimPalClient.Analyser> Create_Analyser(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Gardezo.PimPalClient.Analyser>(options, out JsonTypeInfo<global::Gardezo.PimPalClient.Analyser> jsonTypeInfo))
            {
                // Reading goes through ObjectCreator: an empty Analyser is made with its
                // parameterless constructor and then filled property by property, which is why no
                // parameterized creator or constructor parameter metadata is given. The property
                // initializer runs only when the serializer first asks for the properties, and it
                // uses the options captured here, ignoring its own argument. The constructor
                // lookup by reflection likewise runs only when attributes on the constructor are
                // requested.
                JsonObjectInfoValues<global::Gardezo.PimPalClient.Analyser> objectInfo = new()
                {
                    ObjectCreator = static () => new global::Gardezo.PimPalClient.Analyser(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => AnalyserPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Gardezo.PimPalClient.Analyser).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, new global::System.Type[] {}),
                    SerializeHandler = AnalyserSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Gardezo.PimPalClient.Analyser>(options, objectInfo);
                // Null means Analyser adds no number-handling override of its own, so the setting
                // in the options applies.
                jsonTypeInfo.NumberHandling = null;
            }

            // Whichever branch produced the contract, it is recorded as coming from this context
            // before it is handed back.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Describes the seven string properties of Analyser, in the order they take in the
        /// returned array; that order matches the order of writes in AnalyserSerializeHandler. Each
        /// static getter and setter casts the untyped instance to Analyser, so they must only ever
        /// receive an Analyser.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] AnalyserPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The array size must equal the number of descriptions stored at the end, so adding a
            // property means growing this array and filling a new slot.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[7];

            // With JsonPropertyName left null, the JSON name comes from PropertyName, still
            // subject to any naming policy in the options. The null-forgiving operator in the
            // setter only quiets the compiler and does not stop a null from being assigned.
            // AttributeProviderFactory finds the property by its name string, whether public or
            // not, typed String with no index parameters, so that string must follow any rename.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Gardezo.PimPalClient.Analyser),
                Converter = null,
                Getter = static obj => ((global::Gardezo.PimPalClient.Analyser)obj).Model,
                Setter = static (obj, value) => ((global::Gardezo.PimPalClient.Analyser)obj).Model = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Model",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Gardezo.PimPalClient.Analyser).GetProperty("Model", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.String), global::System.Type.EmptyTypes, null),
            };

            // SerialNumber is described the same way as Model; only the bound property, its names
            // and the reflection lookup differ.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Gardezo.PimPalClient.Analyser),
                Converter = null,
                Getter = static obj => ((global::Gardezo.PimPalClient.Analyser)obj).SerialNumber,
                Setter = static (obj, value) => ((global::Gardezo.PimPalClient.Analyser)obj).SerialNumber = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SerialNumber",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Gardezo.PimPalClient.Analyser).GetProperty("SerialNumber", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.String), global::System.Type.EmptyTypes, null),
            };

            // A null IgnoreCondition gives this property no condition of its own, so on the
            // metadata path the default ignore condition in the options decides whether a null
            // TransceiverConfiguration is skipped.
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Gardezo.PimPalClient.Analyser),
                Converter = null,
                Getter = static obj => ((global::Gardezo.PimPalClient.Analyser)obj).TransceiverConfiguration,
                Setter = static (obj, value) => ((global::Gardezo.PimPalClient.Analyser)obj).TransceiverConfiguration = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TransceiverConfiguration",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Gardezo.PimPalClient.Analyser).GetProperty("TransceiverConfiguration", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.String), global::System.Type.EmptyTypes, null),
            };

            // Port is typed String here, so its JSON value is a string and the null NumberHandling
            // has nothing to act on.
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Gardezo.PimPalClient.Analyser),
                Converter = null,
                Getter = static obj => ((global::Gardezo.PimPalClient.Analyser)obj).Port,
                Setter = static (obj, value) => ((global::Gardezo.PimPalClient.Analyser)obj).Port = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Port",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Gardezo.PimPalClient.Analyser).GetProperty("Port", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.String), global::System.Type.EmptyTypes, null),
            };

            // Tx1Band, Tx2Band and RxBand follow the same pattern as the entries above and differ
            // only in the property each one binds.
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Gardezo.PimPalClient.Analyser),
                Converter = null,
                Getter = static obj => ((global::Gardezo.PimPalClient.Analyser)obj).Tx1Band,
                Setter = static (obj, value) => ((global::Gardezo.PimPalClient.Analyser)obj).Tx1Band = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Tx1Band",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Gardezo.PimPalClient.Analyser).GetProperty("Tx1Band", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.String), global::System.Type.EmptyTypes, null),
            };

            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Gardezo.PimPalClient.Analyser),
                Converter = null,
                Getter = static obj => ((global::Gardezo.PimPalClient.Analyser)obj).Tx2Band,
                Setter = static (obj, value) => ((global::Gardezo.PimPalClient.Analyser)obj).Tx2Band = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Tx2Band",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Gardezo.PimPalClient.Analyser).GetProperty("Tx2Band", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.String), global::System.Type.EmptyTypes, null),
            };

            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Gardezo.PimPalClient.Analyser),
                Converter = null,
                Getter = static obj => ((global::Gardezo.PimPalClient.Analyser)obj).RxBand,
                Setter = static (obj, value) => ((global::Gardezo.PimPalClient.Analyser)obj).RxBand = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "RxBand",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Gardezo.PimPalClient.Analyser).GetProperty("RxBand", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.String), global::System.Type.EmptyTypes, null),
            };

            // CreatePropertyInfo turns each description into a property contract for the given
            // options. The slot index sets the position of each property in the contract, which is
            // the order the serializer walks them in.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info0);
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info1);
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info2);
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info3);
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info4);
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info5);
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info6);

            return properties;
        }

        /// <summary>
        /// Fast-path writer that emits an Analyser straight to the Utf8JsonWriter without going
        /// through the property contracts. It writes each member with a name that has already been
        /// encoded. There is no ignore check, so a null member is still written as a JSON null; for
        /// example, an Analyser with only Model set yields one string value followed by six nulls.
        /// </summary>
        private void AnalyserSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Gardezo.PimPalClient.Analyser? value)
        {
            // A null instance becomes a bare JSON null instead of an empty object.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            // The start and end calls must stay paired around the member writes, or the writer is
            // left inside an unclosed object.
            writer.WriteStartObject();

            // The seven writes follow the same order as the property array in AnalyserPropInit, so
            // a property added or removed there needs the matching change here.
            writer.WriteString(PropName_Model, value.Model);
            writer.WriteString(PropName_SerialNumber, value.SerialNumber);
            writer.WriteString(PropName_TransceiverConfiguration, value.TransceiverConfiguration);
            writer.WriteString(PropName_Port, value.Port);
            writer.WriteString(PropName_Tx1Band, value.Tx1Band);
            writer.WriteString(PropName_Tx2Band, value.Tx2Band);
            writer.WriteString(PropName_RxBand, value.RxBand);

            writer.WriteEndObject();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Gardezo.PimPalClient.AnalyserBandpassResult> PimPalAnalyserBandpassResult
        {
            // Resolves the contract once through Options and keeps it in the backing field, so
            // later reads skip the lookup. GetTypeInfo returns the untyped JsonTypeInfo, so the
            // result is cast to the typed form. If two threads read the property at once, both may
            // resolve it, and the later assignment is the one kept.
            get => _PimPalAnalyserBandpassResult ?? (_PimPalAnalyserBandpassResult = (JsonTypeInfo<global::Gardezo.PimPalClient.AnalyserBandpassResult>)Options.GetTypeInfo(typeof(global::Gardezo.PimPalClient.AnalyserBandpassResult)));
        }

        /// <summary>
        /// Follows the same pattern as Create_Analyser, for AnalyserBandpassResult. A converter in
        /// the options wins; otherwise an instance is made with the parameterless constructor, its
        /// property descriptions are built lazily from the captured options, and writing may take
        /// the dedicated handler.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Gardezo.PimPalClient.AnalyserBandpassResult> Create_PimPalAnalyserBandpassResult(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Gardezo.PimPalClient.AnalyserBandpassResult>(options, out JsonTypeInfo<global::Gardezo.PimPalClient.AnalyserBandpassResult> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::Gardezo.PimPalClient.AnalyserBandpassResult> objectInfo = new()
                {
                    ObjectCreator = static () => new global::Gardezo.PimPalClient.AnalyserBandpassResult(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => PimPalAnalyserBandpassResultPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Gardezo.PimPalClient.AnalyserBandpassResult).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, new global::System.Type[] {}),
                    SerializeHandler = PimPalAnalyserBandpassResultSerializeHandler
                };

                // NumberHandling is cleared on the new contract only, so a contract that came from
                // a converter in the options keeps whatever setting it already had.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Gardezo.PimPalClient.AnalyserBandpassResult>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            // As for Analyser, the contract from either branch is marked as coming from this
            // context before it is returned.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore CS8714
#pragma warning restore CS8620
#pragma warning restore CS8604
#pragma warning restore CS8602
#pragma warning restore CS8601
#pragma warning restore CS0219
#pragma warning restore CS0162
