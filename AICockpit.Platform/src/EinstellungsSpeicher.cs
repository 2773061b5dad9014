using System.Text.Json;
using AICockpit.Core;

namespace AICockpit.Platform;

/// <summary>
/// Liest und schreibt die <see cref="Einstellungen"/> als JSON-Datei im Ordner der Anwendung.
/// </summary>
public sealed class EinstellungsSpeicher
{
    /// <summary>Legt den Speicher an; ohne Pfad liegt die Datei im Ordner der Anwendung.</summary>
    public EinstellungsSpeicher(string? pfad = null)
    {
        Pfad = pfad ?? Path.Combine(Ablageorte.AnwendungsPfad(), "einstellungen.json");
    }

    /// <summary>Der Pfad der Einstellungsdatei.</summary>
    public string Pfad { get; }

    /// <summary>
    /// Liest die Einstellungen. Eine fehlende, unlesbare oder kaputte Datei ergibt die Vorgaben;
    /// alte, unveränderte Taktvorgaben werden einmal angehoben und gleich gespeichert.
    /// </summary>
    public Einstellungen Laden()
    {
        Einstellungen einstellungen;
        try
        {
            if (!File.Exists(Pfad)) return new Einstellungen();
            // A file that deserializes to null (the literal "null") falls back to the defaults.
            einstellungen = JsonSerializer.Deserialize(File.ReadAllBytes(Pfad), EinstellungenKontext.Default.Einstellungen)
                ?? new Einstellungen();
        }
        catch (JsonException) { return new Einstellungen(); }
        catch (IOException) { return new Einstellungen(); }
        catch (UnauthorizedAccessException) { return new Einstellungen(); }

        // The raise is stored at once, or it would be repeated on every load.
        if (einstellungen.TaktvorgabenNachziehen()) Speichern(einstellungen);
        return einstellungen;
    }

    /// <summary>
    /// Schreibt die Einstellungen. Liefert <c>false</c>, wenn die Datei nicht geschrieben werden konnte.
    /// </summary>
    public bool Speichern(Einstellungen einstellungen)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Pfad) ?? ".");
            // Written to a side file first and moved over the target, so a crash mid-write leaves
            // the old settings intact.
            var tmp = Pfad + ".neu";
            File.WriteAllBytes(tmp, JsonSerializer.SerializeToUtf8Bytes(einstellungen, EinstellungenKontext.Default.Einstellungen));
            File.Move(tmp, Pfad, true);
            return true;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }
}
