namespace Wellebex.Bpim
{
    internal partial class WellebexBpimSourceGenerationContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Gardezo.BpimCommon.ModuleStatus> Create_ModuleStatus(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Gardezo.BpimCommon.ModuleStatus>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Gardezo.BpimCommon.ModuleStatus> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.JsonConverter converter = ExpandConverter(typeof(global::Gardezo.BpimCommon.ModuleStatus), new global::System.Text.Json.Serialization.JsonStringEnumConverter<global::Gardezo.BpimCommon.ModuleStatus>(), options, isNonNullableStructHint: true);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::Gardezo.BpimCommon.ModuleStatus>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Gardezo.BpimCommon.Notification> Notification
        {
            get => _Notification ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Gardezo.BpimCommon.Notification>)Options.GetTypeInfo(typeof(global::Gardezo.BpimCommon.Notification));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Gardezo.BpimCommon.Notification> Create_Notification(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Gardezo.BpimCommon.Notification>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Gardezo.BpimCommon.Notification> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Gardezo.BpimCommon.Notification> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Gardezo.BpimCommon.Notification((global::Gardezo.BpimCommon.NotificationType)args[0], (string)args[1], (string)args[2], (string)args[3]),
                    PropertyMetadataInitializer = _ => NotificationPropInit(options),
                    ConstructorParameterMetadataInitializer = NotificationCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Gardezo.BpimCommon.Notification).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, new global::System.Type[]{typeof(global::Gardezo.BpimCommon.NotificationType), typeof(string), typeof(string), typeof(string)}, modifiers: null),
                    SerializeHandler = NotificationSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Gardezo.BpimCommon.Notification>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] NotificationPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[5];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Gardezo.BpimCommon.Notification),
                Converter = null,
                Getter = static obj => ((global::Gardezo.BpimCommon.Notification)obj).Id,
                Setter = static (obj, value) => ((global::Gardezo.BpimCommon.Notification)obj).Id = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Gardezo.BpimCommon.Notification).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(int), types: global::System.Type.EmptyTypes, modifiers: null)
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Gardezo.BpimCommon.NotificationType>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Gardezo.BpimCommon.Notification),
                Converter = null,
                Getter = static obj => ((global::Gardezo.BpimCommon.Notification)obj).Type,
                Setter = static (obj, value) => ((global::Gardezo.BpimCommon.Notification)obj).Type = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Type",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Gardezo.BpimCommon.Notification).GetProperty("Type", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(global::Gardezo.BpimCommon.NotificationType), types: global::System.Type.EmptyTypes, modifiers: null)
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Gardezo.BpimCommon.NotificationType>(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Gardezo.BpimCommon.Notification),
                Converter = null,
                Getter = static obj => ((global::Gardezo.BpimCommon.Notification)obj).Title,
                Setter = static (obj, value) => ((global::Gardezo.BpimCommon.Notification)obj).Title = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Title",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Gardezo.BpimCommon.Notification).GetProperty("Title", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Type.EmptyTypes, modifiers: null)
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Gardezo.BpimCommon.Notification),
                Converter = null,
                Getter = static obj => ((global::Gardezo.BpimCommon.Notification)obj).Summary,
                Setter = static (obj, value) => ((global::Gardezo.BpimCommon.Notification)obj).Summary = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Summary",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Gardezo.BpimCommon.Notification).GetProperty("Summary", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Type.EmptyTypes, modifiers: null)
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info3);

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Gardezo.BpimCommon.Notification),
                Converter = null,
                Getter = static obj => ((global::Gardezo.BpimCommon.Notification)obj).Details,
                Setter = static (obj, value) => ((global::Gardezo.BpimCommon.Notification)obj).Details = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Details",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Gardezo.BpimCommon.Notification).GetProperty("Details", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Type.EmptyTypes, modifiers: null)
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info4);

            return properties;
        }
        private void NotificationSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Gardezo.BpimCommon.Notification? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteNumber(PropName_Id, value.Id);
            writer.WritePropertyName(PropName_Type);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Type, NotificationType);
            writer.WriteString(PropName_Title, value.Title);
            writer.WriteString(PropName_Summary, value.Summary);
            writer.WriteString(PropName_Details, value.Details);
            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] NotificationCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "type",
                ParameterType = typeof(global::Gardezo.BpimCommon.NotificationType),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "title",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "summary",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "details",
                ParameterType = typeof(string),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Gardezo.BpimCommon.NotificationType> NotificationType
        {
            get => _NotificationType ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Gardezo.BpimCommon.NotificationType>)Options.GetTypeInfo(typeof(global::Gardezo.BpimCommon.NotificationType));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Gardezo.BpimCommon.NotificationType> Create_NotificationType(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Gardezo.BpimCommon.NotificationType>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Gardezo.BpimCommon.NotificationType> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.JsonConverter converter = ExpandConverter(typeof(global::Gardezo.BpimCommon.NotificationType), new global::System.Text.Json.Serialization.JsonStringEnumConverter<global::Gardezo.BpimCommon.NotificationType>(), options, isNonNullableStructHint: true);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::Gardezo.BpimCommon.NotificationType>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Gardezo.BpimCommon.PimPal.CalibrationState> CalibrationState
        {
            get => _CalibrationState ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Gardezo.BpimCommon.PimPal.CalibrationState>)Options.GetTypeInfo(typeof(global::Gardezo.BpimCommon.PimPal.CalibrationState));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Gardezo.BpimCommon.PimPal.CalibrationState> Create_CalibrationState(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Gardezo.BpimCommon.PimPal.CalibrationState>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Gardezo.BpimCommon.PimPal.CalibrationState> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.JsonConverter converter = ExpandConverter(typeof(global::Gardezo.BpimCommon.PimPal.CalibrationState), new global::System.Text.Json.Serialization.JsonStringEnumConverter<global::Gardezo.BpimCommon.PimPal.CalibrationState>(), options, isNonNullableStructHint: true);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::Gardezo.BpimCommon.PimPal.CalibrationState>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Gardezo.BpimCommon.PimPal.CalStepId> CalStepId
        {
            get => _CalStepId ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Gardezo.BpimCommon.PimPal.CalStepId>)Options.GetTypeInfo(typeof(global::Gardezo.BpimCommon.PimPal.CalStepId));
        }
    }
}
