using System.Text.Json.Serialization;

namespace AICockpit.Platform;

[JsonSourceGenerationOptions(WriteIndented = true)]
[JsonSerializable(typeof(Einstellungen))]
internal sealed partial class EinstellungenKontext : JsonSerializerContext
{
}
