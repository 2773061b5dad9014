using System.Text.Json.Serialization;

namespace AICockpit.Platform;

/// <summary>
/// JSON-Quellgenerierung fuer Speicherung und Start der Nutzereinstellungen.
/// </summary>
[JsonSourceGenerationOptions(WriteIndented = true)]
[JsonSerializable(typeof(Einstellungen))]
internal sealed partial class EinstellungenKontext : JsonSerializerContext
{
}
