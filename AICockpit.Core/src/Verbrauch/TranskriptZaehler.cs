using System.Globalization;
using System.Text;
using System.Text.Json;

namespace AICockpit.Core.Verbrauch;

/// <summary>
/// Liest Claude-Transkripte (*.jsonl) und gewinnt daraus den Tokenverbrauch.
///
/// <para>Ausgewertet werden nur Zeilen vom Typ <c>assistant</c> mit einem
/// nicht leeren <c>usage</c>-Objekt. Dedupliziert wird über <c>message.id</c>,
/// ersatzweise über <c>requestId</c> oder <c>uuid</c>; fehlt alles davon,
/// bilden Datei, Zeitstempel und Ausgabe-Tokens den Schlüssel.</para>
/// </summary>
public static class TranskriptZaehler
{
    /// <summary>Größe eines Lesestücks (4 MB).</summary>
    public const int StueckGroesse = 4 * 1024 * 1024;

    /// <summary>Eine Zeile größer als diese Schwelle wird nicht im Speicher gehalten.</summary>
    public const int HoechsteZeilenlaenge = 64 * 1024 * 1024;

    /// <summary>
    /// Eine Zeile wird nur dann als JSON ausgewertet, wenn sie diese Marke und
    /// die Marke für <c>assistant</c> enthält.
    /// </summary>
    private static ReadOnlySpan<byte> MarkeTokens => "\"input_tokens\""u8;

    private static ReadOnlySpan<byte> MarkeAssistant => "\"assistant\""u8;

    private static ReadOnlySpan<byte> MarkeCwd => "\"cwd\""u8;

    /// <summary>Ein Lesedurchlauf.</summary>
    public sealed class LeseErgebnis
    {
        /// <summary>Byte-Position hinter der letzten vollständig ausgewerteten Zeile.</summary>
        public long NeuerOffset { get; internal set; }

        /// <summary>Zeilen mit Token-Arten, vor dem Deduplizieren.</summary>
        public int Kandidaten { get; internal set; }

        /// <summary>Übergroße oder nicht auswertbare Treffer.</summary>
        public int Verworfen { get; internal set; }

        /// <summary>Übergebenes Projekt oder das aus dem ersten <c>cwd</c> der Datei.</summary>
        public string? Projekt { get; internal set; }

        /// <summary>Die Datei war kürzer als der Startpunkt es versprach; ab Anfang gelesen.</summary>
        public bool VonVorn { get; internal set; }

        /// <summary>Verwertete Sätze in Dateireihenfolge.</summary>
        public IReadOnlyList<VerbrauchsDatensatz> Datensaetze { get; internal set; } =
            Array.Empty<VerbrauchsDatensatz>();
    }

    /// <summary>Liest eine Transkriptdatei von einem Byte-Versatz.</summary>
    /// <param name="datei">Zu lesende Transkriptdatei.</param>
    /// <param name="abOffset">Erste neue Byte-Position.</param>
    /// <param name="projekt">Bereits bekanntes Projekt der Datei.</param>
    /// <param name="home">Vom Anrufer aufgelöstes Heimatverzeichnis.</param>
    /// <param name="fortschritt">Wird nach jedem Stück mit den seit dem Start ausgewerteten Bytes aufgerufen.</param>
    /// <param name="abbruch">Kooperativer Abbruch zwischen Stücken.</param>
    /// <param name="stueck">Stückgröße.</param>
    /// <param name="hoechsteZeile">Längste Zeile, die im Speicher gehalten wird.</param>
    public static LeseErgebnis Lies(
        string datei, long abOffset = 0, string? projekt = null, string home = "",
        Action<long>? fortschritt = null, CancellationToken abbruch = default,
        int stueck = StueckGroesse, int hoechsteZeile = HoechsteZeilenlaenge)
    {
        ArgumentNullException.ThrowIfNull(datei);

        // A buffer size of 1 turns off FileStream's own buffering because reads already go in
        // whole pieces; the share flags let the writing process keep appending, truncating or
        // deleting.
        using var strom = new FileStream(
            datei, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete, bufferSize: 1, FileOptions.SequentialScan);

        var ergebnis = new LeseErgebnis();
        var gesamt = strom.Length;

        // Die Datei kann geschrumpft sein: von vorn lesen statt am Ende aufzugeben.
        var start = abOffset;
        // Example: the saved offset is 5000 but the file now holds 1200 bytes, so reading starts
        // at 0 and VonVorn is set.
        if (gesamt < abOffset)
        {
            start = 0;
            ergebnis.VonVorn = true;
        }

        strom.Seek(start, SeekOrigin.Begin);
        var leser = new Zeilenleser(datei, projekt, home);
        // A piece size of zero or less would make every read return nothing and end the loop at
        // once.
        stueck = Math.Max(1, stueck);
        var puffer = new byte[stueck];
        var rest = 0;
        var zeilenOffset = start;

        // Ab hier wird eine zu lange Zeile verworfen, bis ihr Umbruch
        // vorüberkommt; "uebersprungen" merkt sich, wie viele ihrer
        // Bytes davor liegen.
        var ueberspringen = false;
        long uebersprungen = 0;

        while (true)
        {
            abbruch.ThrowIfCancellationRequested();

            // Immer Platz für ein volles Stück lassen.
            if (puffer.Length - rest < stueck)
            {
                Array.Resize(ref puffer, rest + stueck);
            }

            var gelesen = strom.Read(puffer, rest, stueck);
            if (gelesen <= 0)
            {
                break;
            }

            rest += gelesen;
            var anfang = 0;

            // A line that overran the limit is still being skipped; everything up to its newline
            // belongs to it and is dropped, and only bytes after it start new lines.
            if (ueberspringen)
            {
                var umbruch = Array.IndexOf(puffer, (byte)'\n', 0, rest);
                if (umbruch < 0)
                {
                    // Noch kein Ende in Sicht: die Bytes der Zeile zählen und verwerfen.
                    uebersprungen += rest;
                    rest = 0;
                    continue;
                }

                anfang = umbruch + 1;
                // The skipped bytes before this buffer are added here, while the bytes up to and
                // including the newline are counted below through anfang.
                zeilenOffset += uebersprungen;
                uebersprungen = 0;
                ueberspringen = false;
            }

            int ende;
            while ((ende = Array.IndexOf(puffer, (byte)'\n', anfang, rest - anfang)) >= 0)
            {
                if (ende > anfang)
                {
                    leser.Zeile(puffer, anfang, ende - anfang);
                }

                anfang = ende + 1;
            }

            // The offset only moves past complete lines, so an unfinished last line is read again
            // on the next incremental run instead of being lost.
            zeilenOffset += anfang;
            var übrig = rest - anfang;
            // Move the unfinished tail to the front so the next read appends to it; with anfang at
            // zero it is already there.
            if (übrig > 0 && anfang > 0)
            {
                Buffer.BlockCopy(puffer, anfang, puffer, 0, übrig);
            }

            rest = übrig;

            // Eine Zeile länger als hoechsteZeile wird nicht weiter im
            // Speicher gehalten, sondern bis zu ihrem Umbruch übersprungen.
            if (rest > hoechsteZeile)
            {
                leser.Verworfen++;
                // The bytes held so far count toward the skipped line; the buffer is replaced so a
                // grown array is not kept alive.
                uebersprungen = rest;
                rest = 0;
                ueberspringen = true;
                puffer = new byte[stueck];
            }

            fortschritt?.Invoke(zeilenOffset - start);
        }

        // Gesehen keeps one record per key and Reihenfolge the order of first appearance, so
        // records come out in file order without duplicates.
        ergebnis.Datensaetze = leser.Reihenfolge.Select(k => leser.Gesehen.NachSchluessel[k]).ToList();
        ergebnis.Kandidaten = leser.Kandidaten;
        ergebnis.Verworfen = leser.Verworfen;
        ergebnis.Projekt = leser.Projekt;
        ergebnis.NeuerOffset = zeilenOffset;
        return ergebnis;
    }

    /// <summary>
    /// Liest alle Transkripte unter einer Wurzel und fasst die Sätze in einer
    /// Sammlung zusammen. Dateien, die sich nicht öffnen lassen, werden übersprungen.
    /// </summary>
    /// <param name="wurzel">Verzeichnis, unter dem die Transkriptdateien liegen (in der Regel <c>~/.claude/projects</c>).</param>
    /// <param name="home">Vom Anrufer aufgelöstes Heimatverzeichnis.</param>
    /// <param name="fortschritt">Wird als <c>(verarbeitete Bytes, gesamte Bytes)</c> nach jedem Stück aufgerufen.</param>
    /// <param name="abbruch">Kooperativer Abbruch zwischen Stücken.</param>
    public static (DatensatzSammlung Sammlung, int Dateien, int Verworfen) LiesAlle(
        string wurzel, string home,
        Action<long, long>? fortschritt = null, CancellationToken abbruch = default)
    {
        var dateien = Transkripte(wurzel);
        var gesamt = dateien.Sum(d => d.Groesse);
        var sammlung = new DatensatzSammlung();
        long abgeschlossen = 0;
        var verworfen = 0;

        foreach (var (datei, groesse) in dateien)
        {
            abbruch.ThrowIfCancellationRequested();
            // Progress is reported as bytes of earlier files plus bytes of the current one; a file
            // that fails leaves the total unchanged, so progress may end below gesamt.
            var basis = abgeschlossen;
            LeseErgebnis ergebnis;
            try
            {
                ergebnis = Lies(
                    datei, 0, null, home,
                    b => fortschritt?.Invoke(basis + b, gesamt),
                    abbruch,
                    StueckGroesse, HoechsteZeilenlaenge);
            }
            catch (IOException)
            {
                continue;
            }
            catch (UnauthorizedAccessException)
            {
                continue;
            }

            abgeschlossen = basis + groesse;
            verworfen += ergebnis.Verworfen;
            sammlung.Aufnehmen(ergebnis.Datensaetze);
        }

        return (sammlung, dateien.Count, verworfen);
    }

    /// <summary>Alle Transkriptdateien unter einer Wurzel, nach Pfadteilen ordinal sortiert.</summary>
    public static IReadOnlyList<(string Datei, long Groesse)> Transkripte(string wurzel) =>
        Dateiliste.Rekursiv(wurzel, name => name.EndsWith(".jsonl", StringComparison.Ordinal));

    // ---------------------------------------------------------------------
    //  Feldauswertung
    // ---------------------------------------------------------------------

    /// <summary>Ein Textfeld eines Objekts oder <c>null</c>.</summary>
    internal static string? Text(JsonElement o, string name) =>
        o.TryGetProperty(name, out var wert) && wert.ValueKind == JsonValueKind.String
            ? wert.GetString()!
            : null;

    /// <summary>Ableitung, wenn für eine Datei kein Projekt aus einem <c>cwd</c> bekannt ist.</summary>
    /// <remarks>Claude legt Verläufe unter
    /// <c>~/.claude/projects/&lt;project-key&gt;/&lt;session-id&gt;.jsonl</c> ab; der
    /// Ordner nach <c>projects</c> ist der Projektschlüssel. Fehlt er, gilt der
    /// Name des Ordners, in dem die Datei liegt.</remarks>
    internal static string ProjektOrdner(string datei)
    {
        var teile = ProjektName.Normalisiert(Path.GetFullPath(datei))
            .Split('/', StringSplitOptions.RemoveEmptyEntries);
        var projects = Array.LastIndexOf(teile, "projects");
        // The key needs a folder after "projects" that is not the file name itself, as in
        // projects/key/session.jsonl.
        if (projects >= 0 && projects + 1 < teile.Length - 1)
        {
            return teile[projects + 1];
        }

        return Path.GetFileName(Path.GetDirectoryName(datei) ?? "") ?? "";
    }

    /// <summary>
    /// Schneller Weg für Zeitmarken der Form
    /// <c>yyyy-MM-ddTHH:mm:ss[.Bruch]Z</c>; alles andere geht an
    /// <see cref="Iso8601.Date(string)"/>.
    /// </summary>
    internal static DateTimeOffset? Zeitstempel(string text)
    {
        int? Ziffern(int von, int anzahl)
        {
            if (von + anzahl > text.Length)
            {
                return null;
            }

            var wert = 0;
            for (var i = von; i < von + anzahl; i++)
            {
                var c = text[i];
                if (c is < '0' or > '9')
                {
                    return null;
                }

                wert = wert * 10 + (c - '0');
            }

            return wert;
        }

        // Checks the fixed positions of yyyy-MM-ddTHH:mm:ssZ; the length test of 20 comes first so
        // the indexes cannot run past the end.
        if (!(text.Length >= 20
              && text[^1] == 'Z'
              && text[4] == '-'
              && text[7] == '-'
              && text[10] == 'T'
              && text[13] == ':'
              && text[16] == ':'))
        {
            return Iso8601.Date(text);
        }

        if (Ziffern(0, 4) is not { } jahr
            || Ziffern(5, 2) is not { } monat
            || Ziffern(8, 2) is not { } tag
            || Ziffern(11, 2) is not { } stunde
            || Ziffern(14, 2) is not { } minute
            || Ziffern(17, 2) is not { } sekunde
            || monat is < 1 or > 12
            || tag is < 1 or > 31
            || stunde >= 24
            || minute >= 60
            || sekunde >= 61)
        {
            return Iso8601.Date(text);
        }

        var bruchTicks = 0L;
        if (text.Length > 20)
        {
            // A dot must be followed by at least one digit before the Z.
            if (text[19] != '.' || text.Length <= 21)
            {
                return Iso8601.Date(text);
            }

            // Fraction digits become ticks of 100 ns: the first digit counts 1,000,000 ticks, so
            // ".5" gives 5,000,000 ticks or half a second. Digits past the seventh add nothing
            // once the scale reaches zero.
            var skala = 1_000_000L;
            for (var i = 20; i < text.Length - 1; i++)
            {
                var c = text[i];
                if (c is < '0' or > '9')
                {
                    return Iso8601.Date(text);
                }

                bruchTicks += (c - '0') * skala;
                skala /= 10;
            }
        }

        var sekunden = UtcStunde.TageSeitEpoche(jahr, monat, tag) * 86_400L
            + stunde * 3_600 + minute * 60 + sekunde;
        return DateTimeOffset.UnixEpoch.AddTicks(sekunden * TimeSpan.TicksPerSecond + bruchTicks);
    }

    /// <summary>Wertet einzelne Zeilen einer Transkriptdatei aus und merkt sich die Sätze.</summary>
    private sealed class Zeilenleser
    {
        private readonly string _datei;
        private readonly string _home;

        public Zeilenleser(string datei, string? projekt, string home)
        {
            _datei = datei;
            _home = home;
            Projekt = projekt;
            Gesehen = new DatensatzSammlung();
            Reihenfolge = new List<string>();
        }

        public string? Projekt { get; private set; }

        public int Kandidaten { get; private set; }

        public int Verworfen { get; set; }

        public DatensatzSammlung Gesehen { get; }

        public List<string> Reihenfolge { get; }

        public void Zeile(byte[] puffer, int von, int laenge)
        {
            ReadOnlySpan<byte> zeile = puffer.AsSpan(von, laenge);

            // Both byte markers are checked before any JSON parsing, so most lines are rejected
            // cheaply.
            if (zeile.IndexOf(MarkeTokens) < 0 || zeile.IndexOf(MarkeAssistant) < 0)
            {
                // Keine Token-Zeile: höchstens das Projekt aus dem cwd nehmen.
                if (Projekt == null && zeile.IndexOf(MarkeCwd) >= 0)
                {
                    using var nurCwd = Json(puffer, von, laenge);
                    if (nurCwd != null)
                    {
                        var cwd = Text(nurCwd.RootElement, "cwd");
                        if (!string.IsNullOrEmpty(cwd))
                        {
                            Projekt = ProjektName.AusPfad(cwd, _home, true);
                        }
                    }
                }

                return;
            }

            // Candidates are counted before parsing, so lines that fail to parse are counted here
            // and in Verworfen.
            Kandidaten++;
            using var dokument = Json(puffer, von, laenge);
            if (dokument == null)
            {
                Verworfen++;
                return;
            }

            var wurzel = dokument.RootElement;
            if (Projekt == null)
            {
                var cwd = Text(wurzel, "cwd");
                if (!string.IsNullOrEmpty(cwd))
                {
                    Projekt = ProjektName.AusPfad(cwd, _home, true);
                }
            }

            if (Text(wurzel, "type") != "assistant")
            {
                return;
            }

            if (!wurzel.TryGetProperty("message", out var nachricht) || nachricht.ValueKind != JsonValueKind.Object)
            {
                return;
            }

            if (!nachricht.TryGetProperty("usage", out var usage) || usage.ValueKind != JsonValueKind.Object)
            {
                return;
            }

            if (!usage.EnumerateObject().Any())
            {
                return;
            }

            var zeit = Text(wurzel, "timestamp");
            if (string.IsNullOrEmpty(zeit))
            {
                // A missing timestamp is skipped without counting it as dropped, but one that
                // cannot be read is counted.
                return;
            }

            if (Zeitstempel(zeit) is not { } zeitpunkt)
            {
                Verworfen++;
                return;
            }

            var tokens = TokenFelder.Lies(usage).GetValueOrDefault();
            // The first non-empty id wins; the fallback key combines the file, the raw timestamp
            // text and the output tokens, so identical entries within a file merge.
            var schluessel = new[] { Text(nachricht, "id"), Text(wurzel, "requestId"), Text(wurzel, "uuid") }
                    .FirstOrDefault(s => !string.IsNullOrEmpty(s))
                ?? string.Create(CultureInfo.InvariantCulture, $"{_datei}:{zeit}:{tokens.Output}");

            var modell = Text(nachricht, "model");
            var effort = Text(wurzel, "effort");
            var datensatz = new VerbrauchsDatensatz(
                zeitpunkt,
                Projekt ?? ProjektName.AusOrdnername(ProjektOrdner(_datei), _home),
                Text(wurzel, "sessionId") ?? "",
                string.IsNullOrEmpty(modell) ? "_unbekannt" : modell,
                string.IsNullOrEmpty(effort) ? null : effort,
                tokens.Input,
                tokens.Output,
                tokens.CacheRead,
                tokens.CacheWrite5m,
                tokens.CacheWrite1h,
                schluessel);

            // A repeated key is only added to the order list the first time.
            if (Gesehen.Aufnehmen(datensatz).Art == DatensatzSammlung.Art.Neu)
            {
                Reihenfolge.Add(schluessel);
            }
        }

        private static JsonDocument? Json(byte[] puffer, int von, int laenge)
        {
            try
            {
                var dokument = JsonDocument.Parse(new ReadOnlyMemory<byte>(puffer, von, laenge));
                // Only JSON objects count; a valid array or scalar line is treated like unreadable
                // input.
                if (dokument.RootElement.ValueKind == JsonValueKind.Object)
                {
                    return dokument;
                }

                // The unused document is disposed because it holds pooled memory.
                dokument.Dispose();
                return null;
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }
}
