using System.Text.Json;
using System.Text.Json.Serialization;

namespace AICockpit.Platform;

/// <summary>
/// JSON-Quellgenerierung fuer Speicherung und Start der Nutzereinstellungen.
/// </summary>
[JsonSerializable(typeof(Einstellungen))]
[JsonSourceGenerationOptions(WriteIndented = true)]
internal sealed partial class EinstellungenKontext : JsonSerializerContext
{
}
