/*
 * Supplies System.Text.Json metadata and a direct write path for residual PIM results and their
 * points as part of a JsonSerializerContext. The result handler writes one JSON object in a fixed
 * property order, passing the sweep type to the serializer and handing points, analyser and device
 * under test to their own handlers. Point metadata is resolved through the options on first use
 * and cached in a field. Its creator either uses a custom converter from the options or describes
 * the point as an object built with a parameterless constructor.
 */
using Gardezo.BpimCommon.Production;
using Gardezo.BpimCommon;
using Gardezo.BpimCommon.PimPal;
using Gardezo.Platform;
using Gardezo.Platform.Pim;
using Wellebex.Bpim;
using Gardezo.PimPalClient;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Wellebex.Bpim
{
    internal partial class WellebexBpimSourceGenerationContext : JsonSerializerContext
    {
        private void PimPalResidualPimResultSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Gardezo.PimPalClient.ResidualPimResult? value)
        {
            // A null result becomes a JSON null literal rather than an empty object, and nothing
            // else is written.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WritePropertyName(PropName_SweepType);
            // The sweep type goes through the serializer with its own type info, so whatever
            // converter that metadata carries decides how it appears.
            global::System.Text.Json.JsonSerializer.Serialize<global::Gardezo.PimPalClient.SweepType>(writer, value.SweepType, SweepType);
            writer.WriteNumber(PropName_TxPowerSetpoint_dBm, value.TxPowerSetpoint_dBm);
            writer.WritePropertyName(PropName_Points);
            PimPalResidualPimResultPointListSerializeHandler(writer, value.Points);
            writer.WriteString(PropName_Created, value.Created);
            writer.WriteString(PropName_ClientSoftwareName, value.ClientSoftwareName);
            writer.WriteString(PropName_ClientSoftwareVersion, value.ClientSoftwareVersion);
            writer.WriteString(PropName_ServerSoftwareVersion, value.ServerSoftwareVersion);
            writer.WriteString(PropName_Model, value.Model);
            writer.WriteString(PropName_SerialNumber, value.SerialNumber);
            writer.WriteString(PropName_Band, value.Band);
            // The analyser and device under test are nested objects, each written by its own
            // handler after its property name.
            writer.WritePropertyName(PropName_Analyser);
            AnalyserSerializeHandler(writer, value.Analyser);
            writer.WritePropertyName(PropName_Dut);
            DutSerializeHandler(writer, value.Dut);
            writer.WriteEndObject();
        }

        /// <summary>
        /// The ??= caches the first lookup, so later reads skip the options' resolver chain.
        /// </summary>
        public JsonTypeInfo<global::Gardezo.PimPalClient.ResidualPimResult.Point> PimPalResidualPimResultPoint => _PimPalResidualPimResultPoint ??= (JsonTypeInfo<global::Gardezo.PimPalClient.ResidualPimResult.Point>)Options.GetTypeInfo(typeof(global::Gardezo.PimPalClient.ResidualPimResult.Point));

        private JsonTypeInfo<global::Gardezo.PimPalClient.ResidualPimResult.Point> Create_PimPalResidualPimResultPoint(global::System.Text.Json.JsonSerializerOptions options)
        {
            // If the options hold a custom converter for Point, its type info is used and the
            // object description below is skipped.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Gardezo.PimPalClient.ResidualPimResult.Point>(options, out JsonTypeInfo<global::Gardezo.PimPalClient.ResidualPimResult.Point> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::Gardezo.PimPalClient.ResidualPimResult.Point> objectInfo = new()
                {
                    ObjectCreator = static () => new global::Gardezo.PimPalClient.ResidualPimResult.Point(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => PimPalResidualPimResultPointPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Gardezo.PimPalClient.ResidualPimResult.Point).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = PimPalResidualPimResultPointSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Gardezo.PimPalClient.ResidualPimResult.Point>(options, objectInfo);
                // A null NumberHandling leaves number handling to the options' default.
                jsonTypeInfo.NumberHandling = null;
            }

            // Set on both branches so the returned metadata is tied to this context as its
            // resolver.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
