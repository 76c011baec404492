/*
 * Supplies System.Text.Json contracts and direct writers for several step-related types.
 * PimPalStep gets a writer and a constructor-parameter list. PimPalStepStatus and StandardType get
 * enum contracts built on a string enum converter. StepProgressEventArgs gets a full object
 * contract plus its own writer. Each public property caches the JsonTypeInfo that
 * Options.GetTypeInfo returns in a backing field. The Create_ methods build those contracts,
 * yielding first to any runtime custom converter that the options carry. The writers emit
 * properties in a fixed order and hand nested values to other contracts of this context or to
 * sibling handlers for lists, tuples and result collections.
 */
#pragma warning disable CS0162 // Unreachable code
#pragma warning disable CS0219 // Variable assigned but never used
#pragma warning disable CS8600 // Converting null literal or possible null value to non-nullable type
#pragma warning disable CS8601 // Possible null reference assignment.
#pragma warning disable CS8604 // Possible null reference argument for parameter
#pragma warning disable CS8618 // Non-nullable field must contain a non-null value when exiting constructor. Consider declaring as nullable.
#pragma warning disable CS8620 // Argument cannot be used for parameter due to differences in the nullability of reference types.
#pragma warning disable CS8631 // The type cannot be used as type parameter in the generic type or method.
#pragma warning disable CS8765 // Nullability of type of parameter doesn't match overridden member (possibly because of nullability attributes).
#pragma warning disable CS9199 // The modifiers don't match those on the target of the using directive 'using static System.Text.Json.Serialization.Metadata.JsonMetadataServices;'.
#pragma warning disable SYSLIB1220
#pragma warning disable SYSLIB1221

namespace Wellebex.Bpim
{
    using global::System;
    using global::System.Buffers;
    using global::System.Buffers.Text;
    using global::System.Collections.Generic;
    using global::System.Collections.Immutable;
    using global::System.Diagnostics;
    using global::System.Diagnostics.CodeAnalysis;
    using global::System.Globalization;
    using global::System.Linq;
    using global::System.IO;
    using global::System.Runtime.InteropServices;
    using global::System.Text;
    using global::System.Text.Encodings.Web;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Converters;
    using global::System.Text.Json.Serialization.Metadata;
    using static global::System.Text.Json.JsonSerializer;
    using static global::System.Text.Json.Serialization.Metadata.JsonMetadataServices;

    internal partial class WellebexBpimSourceGenerationContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Writes a PimPalStep straight to the writer as one JSON object without consulting
        /// property metadata, so any added, removed or renamed property must be changed here by
        /// hand. Property names come from the pre-encoded PropName_ fields, which saves re-encoding
        /// each name on every call. It is an instance method because nested values need the
        /// context's FrontPort, StandardType and CalStepId contracts.
        /// </summary>
        private void PimPalStepSerializeHandler(Utf8JsonWriter writer, global::Gardezo.BpimCommon.PimPal.PimPalStep? value)
        {
            // A null step becomes a JSON null rather than an empty object, so the containing
            // document stays valid. A reader can then tell a missing step from one that has no
            // data.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            // The start and end object calls must stay paired. Every property write in between
            // assumes the writer is positioned inside this object.
            writer.WriteStartObject();
            writer.WritePropertyName(PropName_Port);
            // Passing the FrontPort contract makes the serializer use this context's metadata for
            // the port rather than resolving the type again. The property name has already been
            // written, so only the value goes out here.
            JsonSerializer.Serialize<global::Gardezo.Platform.Pim.FrontPort>(writer, value.Port, FrontPort);
            writer.WritePropertyName(PropName_Standard);
            // The StandardType contract is built in Create_StandardType with a string enum
            // converter, so the value normally appears as a name rather than a number. A runtime
            // custom converter registered on the options for that type would take over instead.
            JsonSerializer.Serialize<global::Gardezo.BpimCommon.PimPal.StandardType>(writer, value.Standard, StandardType);
            writer.WritePropertyName(PropName_CalStepId);
            JsonSerializer.Serialize<global::Gardezo.BpimCommon.PimPal.CalStepId>(writer, value.CalStepId, CalStepId);
            writer.WritePropertyName(PropName_Sweeps);
            // The sweep list is written by a sibling handler that takes the raw list. That
            // handler, not this method, decides what a null list or an empty list looks like in
            // the output.
            ListValueTupleSweepTypeSweepSerializeHandler(writer, value.Sweeps);
            // Numeric and boolean members go through the writer's typed overloads with no
            // converter lookup, so any NumberHandling option has no effect on them here.
            writer.WriteNumber(PropName_SweepIndex, value.SweepIndex);
            writer.WriteNumber(PropName_CurrentSweepProgress, value.CurrentSweepProgress);
            // Utf8JsonWriter.WriteString writes a JSON null when the string is null. A step with
            // no serial number or model still yields both keys.
            writer.WriteString(PropName_AceSerialNumber, value.AceSerialNumber);
            writer.WriteString(PropName_AceModel, value.AceModel);
            writer.WritePropertyName(PropName_Results);
            ResultCollectionSerializeHandler(writer, value.Results);
            // This shares PropName_Progress with the StepProgressEventArgs writer. Both types
            // therefore emit the same encoded key for progress.
            writer.WriteNumber(PropName_Progress, value.Progress);
            writer.WriteBoolean(PropName_Completed, value.Completed);
            writer.WritePropertyName(PropName_Current);
            // Current is written last, after Completed, through the handler for a single sweep
            // tuple. Readers that depend on key order see this sequence.
            ValueTupleSweepTypeSweepSerializeHandler(writer, value.Current);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Describes the three constructor parameters that the serializer fills from JSON when it
        /// builds a PimPalStep through its parameterized constructor. Each Position must equal the
        /// parameter's index in that constructor, and the array is kept in the same order: port 0,
        /// stepId 1, standard 2. None has a default value and none is nullable, so a read has to
        /// supply them as the constructor expects.
        /// </summary>
        private static JsonParameterInfoValues[] PimPalStepCtorParamInit() => new JsonParameterInfoValues[]
        {
            new()
            {
                Name = "port",
                ParameterType = typeof(global::Gardezo.Platform.Pim.FrontPort),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "stepId",
                ParameterType = typeof(global::Gardezo.BpimCommon.PimPal.CalStepId),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "standard",
                ParameterType = typeof(global::Gardezo.BpimCommon.PimPal.StandardType),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            }
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        /// <remarks>
        /// The type is not directly used by user code, and is meant to be instantiated using the <see cref="JsonSerializerContext(JsonSerializerOptions)" /> constructor.
        /// Any changes to this property should be considered breaking changes to user code.
        /// </remarks>
        public JsonTypeInfo<global::Gardezo.BpimCommon.PimPal.PimPalStepStatus> PimPalStepStatus
        {
            // The first read resolves the contract through Options, which may route through any
            // resolvers configured there. The cast result is then stored, so later reads return
            // the same instance without another lookup.
            get => _PimPalStepStatus ??= (JsonTypeInfo<global::Gardezo.BpimCommon.PimPal.PimPalStepStatus>)Options.GetTypeInfo(typeof(global::Gardezo.BpimCommon.PimPal.PimPalStepStatus));
        }

        /// <summary>
        /// Builds the contract for PimPalStepStatus as a plain value rather than an object with
        /// properties.
        /// </summary>
        private JsonTypeInfo<global::Gardezo.BpimCommon.PimPal.PimPalStepStatus> Create_PimPalStepStatus(JsonSerializerOptions options)
        {
            // A converter for this type registered on the options at run time wins. In that case
            // the returned info is used as is and the enum converter below is never created.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Gardezo.BpimCommon.PimPal.PimPalStepStatus>(options, out JsonTypeInfo<global::Gardezo.BpimCommon.PimPal.PimPalStepStatus> jsonTypeInfo))
            {
                // ExpandConverter turns the generic string enum converter, a factory, into the
                // concrete converter for this enum type against these options. Without it the
                // value info would hold a factory instead of a converter for the type.
                JsonConverter converter = ExpandConverter(typeof(global::Gardezo.BpimCommon.PimPal.PimPalStepStatus), new JsonStringEnumConverter<global::Gardezo.BpimCommon.PimPal.PimPalStepStatus>(), options, true);
                // A value info has no property list. Reading and writing go entirely through the
                // converter, so the enum is read and written as text.
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::Gardezo.BpimCommon.PimPal.PimPalStepStatus>(options, converter);
            }
            // This runs on both branches, so even a contract from a runtime custom converter
            // records this context as the resolver that produced it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        /// <remarks>
        /// The type is not directly used by user code, and is meant to be instantiated using the <see cref="JsonSerializerContext(JsonSerializerOptions)" /> constructor.
        /// Any changes to this property should be considered breaking changes to user code.
        /// </remarks>
        public JsonTypeInfo<global::Gardezo.BpimCommon.PimPal.StandardType> StandardType
        {
            // Same lazy caching as the other contract properties. A null cached value simply
            // triggers the lookup again on the next read.
            get => _StandardType ??= (JsonTypeInfo<global::Gardezo.BpimCommon.PimPal.StandardType>)Options.GetTypeInfo(typeof(global::Gardezo.BpimCommon.PimPal.StandardType));
        }

        /// <summary>
        /// Builds StandardType the same way as PimPalStepStatus. It is the contract that
        /// PimPalStepSerializeHandler passes when writing the Standard property, so changing the
        /// converter here changes that output too.
        /// </summary>
        private JsonTypeInfo<global::Gardezo.BpimCommon.PimPal.StandardType> Create_StandardType(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Gardezo.BpimCommon.PimPal.StandardType>(options, out JsonTypeInfo<global::Gardezo.BpimCommon.PimPal.StandardType> jsonTypeInfo))
            {
                JsonConverter converter = ExpandConverter(typeof(global::Gardezo.BpimCommon.PimPal.StandardType), new JsonStringEnumConverter<global::Gardezo.BpimCommon.PimPal.StandardType>(), options, true);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::Gardezo.BpimCommon.PimPal.StandardType>(options, converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        /// <remarks>
        /// The type is not directly used by user code, and is meant to be instantiated using the <see cref="JsonSerializerContext(JsonSerializerOptions)" /> constructor.
        /// Any changes to this property should be considered breaking changes to user code.
        /// </remarks>
        public JsonTypeInfo<global::Gardezo.BpimCommon.PimPal.StepProgressEventArgs> StepProgressEventArgs
        {
            // Caches the StepProgressEventArgs contract on first read, in the same way as the
            // properties above.
            get => _StepProgressEventArgs ??= (JsonTypeInfo<global::Gardezo.BpimCommon.PimPal.StepProgressEventArgs>)Options.GetTypeInfo(typeof(global::Gardezo.BpimCommon.PimPal.StepProgressEventArgs));
        }

        private JsonTypeInfo<global::Gardezo.BpimCommon.PimPal.StepProgressEventArgs> Create_StepProgressEventArgs(JsonSerializerOptions options)
        {
            // If no runtime custom converter exists, an object contract is assembled from a
            // creator, lazily built property metadata and the direct writer below.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Gardezo.BpimCommon.PimPal.StepProgressEventArgs>(options, out JsonTypeInfo<global::Gardezo.BpimCommon.PimPal.StepProgressEventArgs> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::Gardezo.BpimCommon.PimPal.StepProgressEventArgs> objectInfo = new JsonObjectInfoValues<global::Gardezo.BpimCommon.PimPal.StepProgressEventArgs>
                {
                    // Reading creates the instance with the parameterless constructor and then
                    // assigns each property through the setters from
                    // StepProgressEventArgsPropInit. No constructor-parameter metadata is needed,
                    // so both parameterized entries are null.
                    ObjectCreator = static () => new global::Gardezo.BpimCommon.PimPal.StepProgressEventArgs(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => StepProgressEventArgsPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = () => typeof(global::Gardezo.BpimCommon.PimPal.StepProgressEventArgs).GetConstructor(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = StepProgressEventArgsSerializeHandler
                };

                // The property initializer is a callback. Property metadata is built only when the
                // serializer first needs it, not when this contract is created.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Gardezo.BpimCommon.PimPal.StepProgressEventArgs>(options, objectInfo);
                // Hot path type; specify in advance whether we can use fast path to avoid unnecessary lazy initialization.
                jsonTypeInfo.NumberHandling = null;
            }
            // Records this context as the source of the contract on both branches, matching the
            // enum contracts.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Builds metadata for the four StepProgressEventArgs properties used when reading, and
        /// whenever the direct writer is not used. Each getter and setter casts the untyped object
        /// to StepProgressEventArgs, so they only work on instances of that type. With
        /// JsonPropertyName null, the JSON key is PropertyName as shown, subject to any naming
        /// policy on the options.
        /// </summary>
        private static JsonPropertyInfo[] StepProgressEventArgsPropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[4];

            // The attribute provider looks the property up by reflection only when attributes are
            // requested, matching on name, return type and an empty index list.
            JsonPropertyInfoValues<double> info0 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Gardezo.BpimCommon.PimPal.StepProgressEventArgs),
                Converter = null,
                Getter = static (obj) => ((global::Gardezo.BpimCommon.PimPal.StepProgressEventArgs)obj).Progress,
                Setter = static (obj, value) => ((global::Gardezo.BpimCommon.PimPal.StepProgressEventArgs)obj).Progress = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Progress",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(global::Gardezo.BpimCommon.PimPal.StepProgressEventArgs).GetProperty("Progress", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(double), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // Array slots follow the order Progress, Finished, Port, StepId. This matches the
            // order the direct writer emits.
            properties[0] = JsonMetadataServices.CreatePropertyInfo<double>(options, info0);

            JsonPropertyInfoValues<bool> info1 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Gardezo.BpimCommon.PimPal.StepProgressEventArgs),
                Converter = null,
                Getter = static (obj) => ((global::Gardezo.BpimCommon.PimPal.StepProgressEventArgs)obj).Finished,
                Setter = static (obj, value) => ((global::Gardezo.BpimCommon.PimPal.StepProgressEventArgs)obj).Finished = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Finished",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(global::Gardezo.BpimCommon.PimPal.StepProgressEventArgs).GetProperty("Finished", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(bool), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info1);

            // No converter is set here, so Port is read and written through whatever contract the
            // options resolve for FrontPort.
            JsonPropertyInfoValues<global::Gardezo.Platform.Pim.FrontPort> info2 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Gardezo.BpimCommon.PimPal.StepProgressEventArgs),
                Converter = null,
                Getter = static (obj) => ((global::Gardezo.BpimCommon.PimPal.StepProgressEventArgs)obj).Port,
                Setter = static (obj, value) => ((global::Gardezo.BpimCommon.PimPal.StepProgressEventArgs)obj).Port = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Port",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(global::Gardezo.BpimCommon.PimPal.StepProgressEventArgs).GetProperty("Port", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::Gardezo.Platform.Pim.FrontPort), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // The same cast pattern applies to every slot. A slot left unfilled would leave a null
            // entry in the returned array.
            properties[2] = JsonMetadataServices.CreatePropertyInfo<global::Gardezo.Platform.Pim.FrontPort>(options, info2);

            JsonPropertyInfoValues<global::Gardezo.BpimCommon.PimPal.CalStepId> info3 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Gardezo.BpimCommon.PimPal.StepProgressEventArgs),
                Converter = null,
                Getter = static (obj) => ((global::Gardezo.BpimCommon.PimPal.StepProgressEventArgs)obj).StepId,
                Setter = static (obj, value) => ((global::Gardezo.BpimCommon.PimPal.StepProgressEventArgs)obj).StepId = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "StepId",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(global::Gardezo.BpimCommon.PimPal.StepProgressEventArgs).GetProperty("StepId", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::Gardezo.BpimCommon.PimPal.CalStepId), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // StepId is exposed under the key StepId here. PimPalStep writes its step identifier
            // under CalStepId, so the two types do not share that key.
            properties[3] = JsonMetadataServices.CreatePropertyInfo<global::Gardezo.BpimCommon.PimPal.CalStepId>(options, info3);

            return properties;
        }

        /// <summary>
        /// Writes StepProgressEventArgs without the property metadata above. If the class gains or
        /// loses a property, both this method and StepProgressEventArgsPropInit must be updated, or
        /// reading and writing will disagree.
        /// </summary>
        private void StepProgressEventArgsSerializeHandler(Utf8JsonWriter writer, global::Gardezo.BpimCommon.PimPal.StepProgressEventArgs? value)
        {
            // A null argument produces a JSON null instead of an object, the same rule
            // PimPalStepSerializeHandler follows.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // Progress and Finished go out through typed writer overloads. Port and StepId are
            // delegated to their contracts, as in the PimPalStep writer.
            writer.WriteNumber(PropName_Progress, value.Progress);
            writer.WriteBoolean(PropName_Finished, value.Finished);
            writer.WritePropertyName(PropName_Port);
            JsonSerializer.Serialize<global::Gardezo.Platform.Pim.FrontPort>(writer, value.Port, FrontPort);
            writer.WritePropertyName(PropName_StepId);
            JsonSerializer.Serialize<global::Gardezo.BpimCommon.PimPal.CalStepId>(writer, value.StepId, CalStepId);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        /// <remarks>
        /// The type is not directly used by user code, and is meant to be instantiated using the <see cref="JsonSerializerContext(JsonSerializerOptions)" /> constructor.
        /// Any changes to this property should be considered breaking changes to user code.
        /// </remarks>
        public JsonTypeInfo<global::Gardezo.BpimCommon.PimPal.StepsUpdatedEventArgs> StepsUpdatedEventArgs
        {
            // Caches the StepsUpdatedEventArgs contract on first access through
            // Options.GetTypeInfo. The cast assumes the resolved info is of the generic type for
            // StepsUpdatedEventArgs.
            get => _StepsUpdatedEventArgs ??= (JsonTypeInfo<global::Gardezo.BpimCommon.PimPal.StepsUpdatedEventArgs>)Options.GetTypeInfo(typeof(global::Gardezo.BpimCommon.PimPal.StepsUpdatedEventArgs));
        }
    }
}
#pragma warning restore CS0162 // Unreachable code
#pragma warning restore CS0219 // Variable assigned but never used
#pragma warning restore CS8600 // Converting null literal or possible null value to non-nullable type
#pragma warning restore CS8601 // Possible null reference assignment.
#pragma warning restore CS8604 // Possible null reference argument for parameter
#pragma warning restore CS8618 // Non-nullable field must contain a non-null value when exiting constructor. Consider declaring as nullable.
#pragma warning restore CS8620 // Argument cannot be used for parameter due to differences in the nullability of reference types.
#pragma warning restore CS8631 // The type cannot be used as type parameter in the generic type or method.
#pragma warning restore CS8765 // Nullability of type of parameter doesn't match overridden member (possibly because of nullability attributes).
#pragma warning restore CS9199 // The modifiers don't match those on the target of the using directive 'using static System.Text.Json.Serialization.Metadata.JsonMetadataServices;'.
#pragma warning restore SYSLIB1220
#pragma warning restore SYSLIB1221
