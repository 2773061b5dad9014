using System.Text.Json;
using System.Text.Json.Serialization;

namespace AICockpit.Platform;

[JsonSourceGenerationOptions(WriteIndented = true)]
[JsonSerializable(typeof(Einstellungen))]
[System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "10.0.14.37416")]
internal sealed partial class EinstellungenKontext : JsonSerializerContext, System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> _Boolean;
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<double> _Double;
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<Einstellungen> _Einstellungen;
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> _Int32;
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> _String;
    private const global::System.Reflection.BindingFlags InstanceMemberBindingFlags = global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic;
    public System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> Boolean
    {
        get
        {
            return _Boolean ?? (_Boolean = (System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool>)Options.GetTypeInfo(typeof(bool)));
        }
    }
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> Create_Boolean(System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<bool>(options, out System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> jsonTypeInfo))
        {
            jsonTypeInfo = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<bool>(options, System.Text.Json.Serialization.Metadata.JsonMetadataServices.BooleanConverter);
        }
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    public System.Text.Json.Serialization.Metadata.JsonTypeInfo<double> Double
    {
        get
        {
            return _Double ?? (_Double = (System.Text.Json.Serialization.Metadata.JsonTypeInfo<double>)Options.GetTypeInfo(typeof(double)));
        }
    }
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<double> Create_Double(System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<double>(options, out System.Text.Json.Serialization.Metadata.JsonTypeInfo<double> jsonTypeInfo))
        {
            jsonTypeInfo = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<double>(options, System.Text.Json.Serialization.Metadata.JsonMetadataServices.DoubleConverter);
        }
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    public System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AICockpit.Platform.Einstellungen> Einstellungen
    {
        get
        {
            return _Einstellungen ?? (_Einstellungen = (System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AICockpit.Platform.Einstellungen>)Options.GetTypeInfo(typeof(global::AICockpit.Platform.Einstellungen)));
        }
    }
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AICockpit.Platform.Einstellungen> Create_Einstellungen(System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::AICockpit.Platform.Einstellungen>(options, out System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::AICockpit.Platform.Einstellungen> jsonTypeInfo))
        {
            global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::AICockpit.Platform.Einstellungen> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::AICockpit.Platform.Einstellungen>
            {
                ObjectCreator = static () => new global::AICockpit.Platform.Einstellungen(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => EinstellungenPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = static () => typeof(global::AICockpit.Platform.Einstellungen).GetConstructor(InstanceMemberBindingFlags, binder: null, global::System.Type.EmptyTypes, modifiers: null),
                SerializeHandler = null,
            };
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::AICockpit.Platform.Einstellungen>(options, objectInfo);
            jsonTypeInfo.NumberHandling = default;
        }
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
}
