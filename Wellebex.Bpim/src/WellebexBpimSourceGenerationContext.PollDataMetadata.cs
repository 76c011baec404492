/*
 * Supplies System.Text.Json source-generated metadata and a fast-path writer for PollData and two
 * of its nested types. PollDataSerializeHandler writes a PollData as one JSON object. It passes
 * nested members either to other handlers or to JsonTypeInfo properties of the same context. The
 * PollRangerState and PollRtfData properties resolve their metadata lazily through
 * Options.GetTypeInfo. Each Create_ method uses a runtime custom converter from the options when
 * one exists, otherwise builds default metadata, and then ties the result to this context.
 */
#pragma warning disable CS8765   // Nullability of type of parameter does not match overridden member
#pragma warning disable CS8669   // The annotation for nullable reference types should only be used in code within a '#nullable' context

#nullable enable
#nullable disable warnings

// Suppress warnings about [Obsolete] member usage in generated code.
#pragma warning disable CS0612, CS0618


namespace Wellebex.Bpim
{
	using System;
	using System.Reflection;
	using System.Text.Json;
	using System.Text.Json.Serialization;
	using System.Text.Json.Serialization.Metadata;
	using Gardezo.BpimCommon;
	using Gardezo.BpimCommon.PimPal;
	using Gardezo.BpimCommon.Production;
	using Gardezo.Platform;
	using Gardezo.Platform.Pim;
	using Gardezo.PimPalClient;

	internal partial class WellebexBpimSourceGenerationContext : JsonSerializerContext
	{
		private void PollDataSerializeHandler(Utf8JsonWriter writer, global::Gardezo.BpimCommon.PollData value)
		{
			// A null PollData is written as the JSON literal null rather than an empty object, and
			// nothing else follows.
			if (value is null)
			{
				writer.WriteNullValue();
				return;
			}

			writer.WriteStartObject();

			// The order of these writes fixes the property order in the output; property names
			// come from PropName_ members of this context, not string literals.
			writer.WriteNumber(PropName_InstrumentId, value.InstrumentId);

			writer.WritePropertyName(PropName_Measurements);
			// Dictionary members go through JsonSerializer.Serialize with this context's
			// JsonTypeInfo, so whatever converter or metadata that info carries is applied.
			JsonSerializer.Serialize(writer, value.Measurements, DictionaryModeIdMeasurementData);

			writer.WritePropertyName(PropName_Products);
			// Products, the port dictionaries, Rx and Rtf call handler methods directly, writing
			// the value in place without a JsonSerializer round trip.
			ListProductSerializeHandler(writer, value.Products);

			writer.WritePropertyName(PropName_RxPorts);
			DictionaryStringFrontPortSerializeHandler(writer, value.RxPorts);

			writer.WritePropertyName(PropName_TxPorts);
			DictionaryStringFrontPortSerializeHandler(writer, value.TxPorts);

			writer.WritePropertyName(PropName_TestPortCableLosses_dB);
			JsonSerializer.Serialize(writer, value.TestPortCableLosses_dB, DictionaryFrontPortDouble);

			writer.WriteBoolean(PropName_TransceiverIsOpen, value.TransceiverIsOpen);

			// Utf8JsonWriter.WriteString writes JSON null when Master is null, so the property is
			// still present.
			writer.WriteString(PropName_Master, value.Master);
			writer.WriteBoolean(PropName_Locked, value.Locked);
			writer.WriteBoolean(PropName_Paused, value.Paused);
			writer.WriteBoolean(PropName_InterlockDoorOpen, value.InterlockDoorOpen);
			writer.WriteBoolean(PropName_LowNoiseSpectrumMode, value.LowNoiseSpectrumMode);

			writer.WriteBoolean(PropName_PeakHold, value.PeakHold);
			writer.WriteBoolean(PropName_TxPowersLinked, value.TxPowersLinked);

			writer.WritePropertyName(PropName_TriggerMode);
			JsonSerializer.Serialize(writer, value.TriggerMode, TriggerMode);

			writer.WriteNumber(PropName_SingleTriggerTestTime_s, value.SingleTriggerTestTime_s);

			writer.WritePropertyName(PropName_Mode);
			JsonSerializer.Serialize(writer, value.Mode, ModeId);

			writer.WritePropertyName(PropName_Use);
			JsonSerializer.Serialize(writer, value.Use, Use);

			writer.WriteBoolean(PropName_Configured, value.Configured);
			writer.WriteNumber(PropName_TxSweepStep_kHz, value.TxSweepStep_kHz);

			writer.WritePropertyName(PropName_Tx);
			JsonSerializer.Serialize(writer, value.Tx, DictionaryTransmitterIDPollTxData);

			writer.WritePropertyName(PropName_Rx);
			PollRxDataSerializeHandler(writer, value.Rx);

			writer.WritePropertyName(PropName_Rtf);
			PollRtfDataSerializeHandler(writer, value.Rtf);

			writer.WriteBoolean(PropName_Testing, value.Testing);

			writer.WritePropertyName(PropName_TestStepIndex);
			// TestStepIndex and StepId are nullable ints: an absent value is written as null, not
			// omitted.
			JsonSerializer.Serialize(writer, value.TestStepIndex, NullableInt32);

			writer.WritePropertyName(PropName_StepId);
			JsonSerializer.Serialize(writer, value.StepId, NullableInt32);

			writer.WritePropertyName(PropName_Results);
			JsonSerializer.Serialize(writer, value.Results, DictionaryInt32StepResult);

			writer.WriteEndObject();
		}

		public JsonTypeInfo<global::Gardezo.BpimCommon.PollData.PollRangerState> PollRangerState
		{
			// The first access resolves metadata through Options and caches it in the backing
			// field; later accesses return the cached instance.
			get => _PollRangerState ??= (JsonTypeInfo<global::Gardezo.BpimCommon.PollData.PollRangerState>)Options.GetTypeInfo(typeof(global::Gardezo.BpimCommon.PollData.PollRangerState));
		}

		private JsonTypeInfo<global::Gardezo.BpimCommon.PollData.PollRangerState> Create_PollRangerState(JsonSerializerOptions options)
		{
			// If the options supply a converter for PollRangerState, its metadata is used and the
			// string enum converter below is never built.
			if (!TryGetTypeInfoForRuntimeCustomConverter<global::Gardezo.BpimCommon.PollData.PollRangerState>(options, out JsonTypeInfo<global::Gardezo.BpimCommon.PollData.PollRangerState> jsonTypeInfo))
			{
				// The enum is written as its member name text instead of its integer value;
				// ExpandConverter adapts the converter to the options before it is wrapped in
				// value metadata.
				JsonConverter converter = ExpandConverter(typeof(global::Gardezo.BpimCommon.PollData.PollRangerState), new JsonStringEnumConverter<global::Gardezo.BpimCommon.PollData.PollRangerState>(), options);
				jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::Gardezo.BpimCommon.PollData.PollRangerState>(options, converter);
			}
			// Both the custom-converter and default paths mark the metadata as coming from this
			// context.
			jsonTypeInfo.OriginatingResolver = this;
			return jsonTypeInfo;
		}

		public JsonTypeInfo<global::Gardezo.BpimCommon.PollData.PollRtfData> PollRtfData
		{
			get => _PollRtfData ??= (JsonTypeInfo<global::Gardezo.BpimCommon.PollData.PollRtfData>)Options.GetTypeInfo(typeof(global::Gardezo.BpimCommon.PollData.PollRtfData));
		}

		private JsonTypeInfo<global::Gardezo.BpimCommon.PollData.PollRtfData> Create_PollRtfData(JsonSerializerOptions options)
		{
			if (!TryGetTypeInfoForRuntimeCustomConverter<global::Gardezo.BpimCommon.PollData.PollRtfData>(options, out JsonTypeInfo<global::Gardezo.BpimCommon.PollData.PollRtfData> jsonTypeInfo))
			{
				// Deserialization creates objects with the parameterless constructor, properties
				// are described lazily by PollRtfDataPropInit, and writing uses
				// PollRtfDataSerializeHandler as the fast path.
				JsonObjectInfoValues<global::Gardezo.BpimCommon.PollData.PollRtfData> objectInfo = new()
				{
					ObjectCreator = static () => new global::Gardezo.BpimCommon.PollData.PollRtfData(),
					ObjectWithParameterizedConstructorCreator = null,
					PropertyMetadataInitializer = _ => PollRtfDataPropInit(options),
					ConstructorParameterMetadataInitializer = null,
					ConstructorAttributeProviderFactory = static () => typeof(global::Gardezo.BpimCommon.PollData.PollRtfData).GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, global::System.Array.Empty<Type>(), null),
					SerializeHandler = PollRtfDataSerializeHandler
				};

				jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Gardezo.BpimCommon.PollData.PollRtfData>(options, objectInfo);
				// A null NumberHandling sets no type-level number handling, so the setting from
				// the options applies.
				jsonTypeInfo.NumberHandling = null;
			}
			jsonTypeInfo.OriginatingResolver = this;
			return jsonTypeInfo;
		}
	}
}
#pragma warning restore CS0612, CS0618
#nullable restore
#nullable disable
#pragma warning restore CS8765 // Nullability of type of parameter does not match overridden member
#pragma warning restore CS8669 // The annotation for nullable reference types should only be used in code within a '#nullable' context
