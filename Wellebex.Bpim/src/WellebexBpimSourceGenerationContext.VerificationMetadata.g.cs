#pragma warning disable CS0618 // Disable warning about obsolete JsonSerializerOptions.AddContext() method, since the method must be used by the generated code.

namespace Wellebex.Bpim
{
    using global::System;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;

    /// <summary>
    /// Source generated JsonSerializerContext for user types.
    /// </summary>
    internal partial class WellebexBpimSourceGenerationContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        private JsonTypeInfo<global::Gardezo.PimPalClient.SweepType> Create_SweepType(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Gardezo.PimPalClient.SweepType>(options, out JsonTypeInfo<global::Gardezo.PimPalClient.SweepType> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::Gardezo.PimPalClient.SweepType>(options, JsonMetadataServices.GetEnumConverter<global::Gardezo.PimPalClient.SweepType>(options));
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

#pragma warning disable SYSLIB1100
#pragma warning disable SYSLIB1101
        public JsonTypeInfo<global::Gardezo.PimPalClient.Verification> Verification
#pragma warning restore SYSLIB1100
#pragma warning restore SYSLIB1101
        {
            get => _Verification ??= (JsonTypeInfo<global::Gardezo.PimPalClient.Verification>)Options.GetTypeInfo(typeof(global::Gardezo.PimPalClient.Verification));
        }

        private JsonTypeInfo<global::Gardezo.PimPalClient.Verification> Create_Verification(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Gardezo.PimPalClient.Verification>(options, out JsonTypeInfo<global::Gardezo.PimPalClient.Verification> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::Gardezo.PimPalClient.Verification>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Gardezo.PimPalClient.Verification((global::System.Int32)args[0], (global::System.DateTime)args[1], (global::System.DateTime)args[2], (global::System.Decimal)args[3], (global::System.Nullable<global::Gardezo.PimPalClient.VerificationResultCode>)args[4], (global::System.String)args[5], (global::System.Nullable<global::System.Int32>)args[6]),
                    PropertyMetadataInitializer = _ => VerificationPropInit(options),
                    ConstructorParameterMetadataInitializer = VerificationCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Gardezo.PimPalClient.Verification).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, [typeof(global::System.Int32), typeof(global::System.DateTime), typeof(global::System.DateTime), typeof(global::System.Decimal), typeof(global::System.Nullable<global::Gardezo.PimPalClient.VerificationResultCode>), typeof(global::System.String), typeof(global::System.Nullable<global::System.Int32>)], null),
                    SerializeHandler = VerificationSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Gardezo.PimPalClient.Verification>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static JsonPropertyInfo[] VerificationPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[7];

            var info0 = new JsonPropertyInfoValues<global::System.Int32>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Gardezo.PimPalClient.Verification),
                Converter = null,
                Getter = static obj => ((global::Gardezo.PimPalClient.Verification)obj).Id,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Gardezo.PimPalClient.Verification).GetProperty("Id", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(global::System.Int32), [], null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<global::System.Int32>(options, info0);

            var info1 = new JsonPropertyInfoValues<global::System.DateTime>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Gardezo.PimPalClient.Verification),
                Converter = null,
                Getter = static obj => ((global::Gardezo.PimPalClient.Verification)obj).NewCalDate,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "NewCalDate",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Gardezo.PimPalClient.Verification).GetProperty("NewCalDate", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(global::System.DateTime), [], null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<global::System.DateTime>(options, info1);

            var info2 = new JsonPropertyInfoValues<global::System.DateTime>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Gardezo.PimPalClient.Verification),
                Converter = null,
                Getter = static obj => ((global::Gardezo.PimPalClient.Verification)obj).NewCalDueDate,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "NewCalDueDate",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Gardezo.PimPalClient.Verification).GetProperty("NewCalDueDate", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(global::System.DateTime), [], null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo<global::System.DateTime>(options, info2);

            var info3 = new JsonPropertyInfoValues<global::System.Decimal>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Gardezo.PimPalClient.Verification),
                Converter = null,
                Getter = static obj => ((global::Gardezo.PimPalClient.Verification)obj).Cost,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Cost",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Gardezo.PimPalClient.Verification).GetProperty("Cost", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(global::System.Decimal), [], null),
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo<global::System.Decimal>(options, info3);

            var info4 = new JsonPropertyInfoValues<global::System.Nullable<global::Gardezo.PimPalClient.VerificationResultCode>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Gardezo.PimPalClient.Verification),
                Converter = null,
                Getter = static obj => ((global::Gardezo.PimPalClient.Verification)obj).ResultCode,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ResultCode",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Gardezo.PimPalClient.Verification).GetProperty("ResultCode", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(global::System.Nullable<global::Gardezo.PimPalClient.VerificationResultCode>), [], null),
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo<global::System.Nullable<global::Gardezo.PimPalClient.VerificationResultCode>>(options, info4);

            var info5 = new JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Gardezo.PimPalClient.Verification),
                Converter = null,
                Getter = static obj => ((global::Gardezo.PimPalClient.Verification)obj).Signature,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Signature",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Gardezo.PimPalClient.Verification).GetProperty("Signature", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(global::System.String), [], null),
            };
            properties[5] = JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info5);

            var info6 = new JsonPropertyInfoValues<global::System.Nullable<global::System.Int32>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Gardezo.PimPalClient.Verification),
                Converter = null,
                Getter = static obj => ((global::Gardezo.PimPalClient.Verification)obj).CalibrationEventId,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CalibrationEventId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Gardezo.PimPalClient.Verification).GetProperty("CalibrationEventId", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(global::System.Nullable<global::System.Int32>), [], null),
            };
            properties[6] = JsonMetadataServices.CreatePropertyInfo<global::System.Nullable<global::System.Int32>>(options, info6);

            return properties;
        }

        private void VerificationSerializeHandler(Utf8JsonWriter writer, global::Gardezo.PimPalClient.Verification? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteNumber(PropName_Id, value.Id);
            writer.WriteString(PropName_NewCalDate, value.NewCalDate);
            writer.WriteString(PropName_NewCalDueDate, value.NewCalDueDate);
            writer.WriteNumber(PropName_Cost, value.Cost);
            writer.WritePropertyName(PropName_ResultCode);
            JsonSerializer.Serialize(writer, value.ResultCode, NullableVerificationResultCode);
            writer.WriteString(PropName_Signature, value.Signature);
            writer.WritePropertyName(PropName_CalibrationEventId);
            JsonSerializer.Serialize(writer, value.CalibrationEventId, NullableInt32);
            writer.WriteEndObject();
        }

        private static JsonParameterInfoValues[] VerificationCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                Name = "id",
                ParameterType = typeof(global::System.Int32),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "newCalDate",
                ParameterType = typeof(global::System.DateTime),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "newCalDueDate",
                ParameterType = typeof(global::System.DateTime),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "cost",
                ParameterType = typeof(global::System.Decimal),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "resultCode",
                ParameterType = typeof(global::System.Nullable<global::Gardezo.PimPalClient.VerificationResultCode>),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "signature",
                ParameterType = typeof(global::System.String),
                Position = 5,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "calibrationEventId",
                ParameterType = typeof(global::System.Nullable<global::System.Int32>),
                Position = 6,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true
            }
        };
    }
}
