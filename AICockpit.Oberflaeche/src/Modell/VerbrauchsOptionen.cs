/*
 * Loads and saves the usage-recording settings as a small JSON file. Laden falls back to the
 * defaults on a missing, unreadable or malformed file. Speichern writes through a temporary file
 * and quietly gives up on I/O or access errors, so the values then live only in memory.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using AICockpit.Core.Verbrauch;

// Die Verbrauchs-Einstellungen: der Schalter „Verbrauch mitschreiben“, Vorgabe an,
// und die Aufbewahrung in Tagen.
namespace AICockpit.Oberflaeche.Modell;

public sealed class VerbrauchsOptionen
{
    [JsonPropertyName("sichern")] public bool Sichern { get; set; } = true;
    [JsonPropertyName("fristTage")] public int FristTage { get; set; } = VerbrauchsArchiv.StandardFrist;

    // Ob die Erklärung beim ersten Öffnen schon einmal erschienen ist.
    [JsonPropertyName("hinweisGesehen")] public bool HinweisGesehen { get; set; }

    public static string StandardPfad =>
        Path.Combine(AICockpit.Core.Ablageorte.AnwendungsPfad(), "verbrauch.json");

    /// <summary>
    /// Missing, "null" or broken files all give a fresh instance. That instance has Sichern on,
    /// FristTage at StandardFrist and HinweisGesehen off.
    /// </summary>
    public static VerbrauchsOptionen Laden(string pfad)
    {
        try
        {
            if (!File.Exists(pfad)) return new VerbrauchsOptionen();
            var optionen = JsonSerializer.Deserialize<VerbrauchsOptionen>(File.ReadAllBytes(pfad)) ?? new VerbrauchsOptionen();
            // A stored period passes through the same FristStufe step that the collector's
            // SetzeFrist applies to new values.
            optionen.FristTage = AICockpit.Core.Verbrauch.VerbrauchsArchiv.FristStufe(optionen.FristTage);
            return optionen;
        }
        catch (JsonException) { return new VerbrauchsOptionen(); }
        catch (IOException) { return new VerbrauchsOptionen(); }
        catch (UnauthorizedAccessException) { return new VerbrauchsOptionen(); }
    }

    public void Speichern(string pfad)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(pfad) ?? ".");
            // The data is written to "<pfad>.neu" first and then moved over the target. If the
            // write throws, the previous file stays as it was.
            var tmp = pfad + ".neu";
            File.WriteAllBytes(tmp, JsonSerializer.SerializeToUtf8Bytes(this));
            File.Move(tmp, pfad, true);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
