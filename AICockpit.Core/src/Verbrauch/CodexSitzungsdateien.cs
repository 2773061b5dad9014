using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AICockpit.Core.Verbrauch;

/// <summary>Länge und FNV-64-Hash der ersten Bytes einer Datei, um zu erkennen, ob sie noch dieselbe ist.</summary>
public sealed record Dateikopf(int Laenge, ulong Hash)
{
    /// <summary>Wie viele Bytes höchstens geprüft werden.</summary>
    public const int Standardlaenge = 4096;

    /// <summary>Die ersten <paramref name="laenge"/> Bytes; <see langword="null"/>, wenn die Datei kürzer oder nicht lesbar ist. Bei <c>0</c> gelingt es immer.</summary>
    public static Dateikopf? Lies(string pfad, int laenge)
    {
        // A zero length needs no file access, so even a missing or locked file yields a header
        // that every later check of zero bytes matches.
        if (laenge <= 0) return new Dateikopf(0, Fnv64.Hash([]));
        try
        {
            // Sharing read, write and delete lets the log writer keep appending or rotate the file
            // while it is inspected; the one-byte buffer keeps the stream from reading ahead.
            using var strom = new FileStream(pfad, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, 1);
            // A file shorter than the stored header cannot be the same file, so it counts as
            // replaced rather than as matching a shorter prefix.
            if (strom.Length < laenge) return null;
            var puffer = new byte[laenge];
            // Read may return fewer bytes than asked, so it loops until the whole header is
            // filled.
            for (int gelesen = 0; gelesen < laenge;)
            {
                var mehr = strom.Read(puffer, gelesen, laenge - gelesen);
                // Running out before the header is full means the file shrank after the length
                // check; it is treated like a short file.
                if (mehr <= 0) return null;
                gelesen += mehr;
            }
            // The hash covers exactly the bytes read, so a later check must read the same count,
            // which Passt does through Laenge.
            return new Dateikopf(laenge, Fnv64.Hash(puffer));
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>Wie <see cref="Lies(string,int)"/>, aber mit bis zu <see cref="Standardlaenge"/> Bytes, je nach Größe der Datei.</summary>
    public static Dateikopf? Fuer(string pfad, long groesse)
        => Lies(pfad, (int)Math.Min(Standardlaenge, Math.Max(0L, groesse)));

    /// <summary>Ob am Anfang der Datei noch dieselben Bytes stehen.</summary>
    public bool Passt(string pfad) => (Lies(pfad, Laenge) is { } k) && k.Hash == Hash;
}

/// <summary>Wie weit eine Sitzungsdatei gelesen ist und was aus dem bisher Gelesenen bekannt ist.</summary>
public sealed record CodexLesestand
{
    /// <summary>Wo beim nächsten Mal weiterzulesen ist.</summary>
    [JsonPropertyName("o")] public long Offset { get; init; }

    /// <summary>Die ersten Bytes der Datei, um eine ersetzte Datei zu erkennen.</summary>
    [JsonPropertyName("k")] public Dateikopf? Kopf { get; init; }

    /// <summary>Die Kennung der laufenden Sitzung.</summary>
    [JsonPropertyName("s")] public string? SitzungId { get; init; }

    /// <summary>Das Projekt der Sitzung.</summary>
    [JsonPropertyName("p")] public string? Projekt { get; init; }

    /// <summary>Das Modell der Sitzung.</summary>
    [JsonPropertyName("m")] public string? Modell { get; init; }

    /// <summary>Der Aufwand der Sitzung, wenn sie ihn gesetzt hat.</summary>
    [JsonPropertyName("a")] public string? Aufwand { get; init; }

    /// <summary>Die Gesamtsumme der Sitzung beim letzten ausgewerteten Zugwechsel, um den nächsten Zug als Unterschied zu bilden.</summary>
    [JsonPropertyName("l")] public CodexTokenVerbrauch? LetzteSumme { get; init; }
}

/// <summary>Das Ergebnis eines Blicks auf die Sitzungsdateien: die neuen Zugwechsel in der Reihenfolge, in der sie geschrieben wurden, der nächste Stand und wie viel es dazu zu lesen gab.</summary>
public sealed record CodexLeseErgebnis(
    IReadOnlyList<CodexZugEreignis> Ereignisse,
    CodexLesestand Stand,
    int KaputteZeilen,
    long GeleseneBytes,
    bool VonVorn);
