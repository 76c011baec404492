#pragma warning disable CS0162, CS0219, CS0618, CS1591, CS1573, CS0105, CA1507, CA1860
namespace Wellebex.Bpim
{
    internal partial class WellebexBpimSourceGenerationContext
    {
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Gardezo.PimPalClient.SweepResultEventArgs> SweepResultEventArgs
        {
            get => _SweepResultEventArgs ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Gardezo.PimPalClient.SweepResultEventArgs>)Options.GetTypeInfo(typeof(global::Gardezo.PimPalClient.SweepResultEventArgs));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Gardezo.PimPalClient.SweepResultEventArgs> Create_SweepResultEventArgs(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Gardezo.PimPalClient.SweepResultEventArgs>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Gardezo.PimPalClient.SweepResultEventArgs> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Gardezo.PimPalClient.SweepResultEventArgs> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Gardezo.PimPalClient.SweepResultEventArgs>
                {
                    ObjectCreator = static () => new global::Gardezo.PimPalClient.SweepResultEventArgs(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => SweepResultEventArgsPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Gardezo.PimPalClient.SweepResultEventArgs).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = SweepResultEventArgsSerializeHandler,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Gardezo.PimPalClient.SweepResultEventArgs>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore CS0162, CS0219, CS0618, CS1591, CS1573, CS0105, CA1507, CA1860
