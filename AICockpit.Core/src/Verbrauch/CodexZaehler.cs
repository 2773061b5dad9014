/*
 * Reads Codex rollout JSONL files from a saved byte offset and turns each token_count event into a
 * turn event carrying the increment, the running total and rate-limit windows. While reading,
 * session_meta and turn_context lines update a running context with session id, project, model,
 * effort and last total. Lies handles one file and returns a new state that must be passed back in
 * on the next call, so reading resumes at the start of the first incomplete line. LiesAlle chains
 * Lies over many files, carries the per-file states forward and filters events through a shared
 * key set via OhneDuplikate.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace AICockpit.Core.Verbrauch;

/// <summary>
/// Tokenverbrauch aus den Codex-Sitzungsprotokollen <c>sessions/.../rollout-*.jsonl</c>,
/// zeilenweise und offsetfortgeführt. Jede Zählerzeile ergibt einen Zug; wiederholt sie die zuletzt gesehene
/// Gesamtsumme, trägt der Zug keinen Zuwachs. Ein fester Schlüssel je Zug sichert das Entdoppeln, wie beim
/// Transkriptzähler.
/// </summary>
public sealed class CodexZaehler
{
    /// <summary>Die voreingestellte Stückgröße eines Lesevorgangs.</summary>
    public const int StueckGroesse = TranskriptZaehler.StueckGroesse;

    // Vorfilter: nur Zeilen, die eines dieser Schlüsselwörter enthalten, werden als JSON gelesen.
    private static ReadOnlySpan<byte> MarkeTokenCount => "\"token_count\""u8;
    /// <summary>
    /// These markers are a plain byte substring test, so a line that mentions a word anywhere is
    /// still parsed; Verarbeite then decides by the top-level "type" field.
    /// </summary>
    private static ReadOnlySpan<byte> MarkeTurnContext => "\"turn_context\""u8;
    private static ReadOnlySpan<byte> MarkeSessionMeta => "\"session_meta\""u8;

    /// <summary>
    /// Maps a working directory to a project name; by default ProjektNameAusCwd.
    /// </summary>
    private readonly Func<string, string> _projektName;
    private readonly int _stueck;
    /// <summary>
    /// How many bytes of a still unfinished line may pile up in the buffer before that line is
    /// counted as broken and skipped up to its newline.
    /// </summary>
    private readonly int _hoechsteZeile;

    public CodexZaehler(Func<string, string>? projektName = null, int stueckGroesse = StueckGroesse,
        int hoechsteZeilenlaenge = TranskriptZaehler.HoechsteZeilenlaenge)
    {
        _projektName = projektName ?? ProjektNameAusCwd;
        // Clamping to 1 keeps zero or negative sizes from producing empty read requests.
        _stueck = Math.Max(1, stueckGroesse);
        _hoechsteZeile = Math.Max(1, hoechsteZeilenlaenge);
    }

    /// <summary>Der letzte Pfadbestandteil des Arbeitsverzeichnisses bestimmt den Projektnamen.</summary>
    public static string ProjektNameAusCwd(string cwd)
    {
        // For example "/srv/app/" splits to ["srv","app"] and gives "app"; null, empty or
        // separator-only input gives "_unbekannt".
        string[] bestandteile = (cwd ?? "").Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
        return bestandteile.Length > 0 ? bestandteile[^1] : "_unbekannt";
    }

    /// <summary>
    /// Alle Rollout-Dateien unter <c>sessions</c> und <c>archived_sessions</c>, ordinal sortiert.
    /// </summary>
    public static IReadOnlyList<string> RolloutDateien(string codexWurzel)
    {
        // Both subfolders are merged into one list, and the ordinal sort gives an order that does
        // not depend on the current culture.
        return new[] { "sessions", "archived_sessions" }
            .SelectMany(u => Dateiliste.Rekursiv(Path.Combine(codexWurzel, u), IstRollout).Select(d => d.Datei))
            .OrderBy(p => p, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// The name test is case-sensitive.
    /// </summary>
    private static bool IstRollout(string name) =>
        name.StartsWith("rollout-", StringComparison.Ordinal) && name.EndsWith(".jsonl", StringComparison.Ordinal);

    /// <summary>
    /// Liest die Zählerzeilen einer einzelnen Rollout-Datei ab der Lesemarke des übergebenen Stands. Eine Datei,
    /// die kürzer ist als die Lesemarke, gilt als neu angelegt und wird von vorn gelesen; stammt der Kopf nicht
    /// mehr von derselben Datei, ebenso.
    /// </summary>
    public CodexLeseErgebnis Lies(string datei, CodexLesestand? alterStand = null,
        Action<long>? fortschritt = null, CancellationToken abbruch = default)
    {
        ArgumentNullException.ThrowIfNull(datei);
        long dateigroesse = new FileInfo(datei).Length;
        CodexLesestand stand = alterStand ?? new CodexLesestand();
        bool verworfen = false;
        // The state is reset when the saved offset lies beyond the current size or the stored head
        // no longer matches the file; verworfen is true only if a caller-supplied state was thrown
        // away.
        if (stand.Offset > dateigroesse || stand.Kopf is { } alterKopf && !alterKopf.Passt(datei))
        {
            stand = new CodexLesestand();
            verworfen = alterStand is not null;
        }
        // The session id from the file name is only a fallback; a session_meta line can replace it
        // later.
        stand = stand with { SitzungId = stand.SitzungId ?? SitzungIdAusDateiname(datei) };

        var ereignisse = new List<CodexZugEreignis>();
        int kaputt = 0;
        // Nothing new to read: the state is returned with a refreshed head, no events and zero
        // bytes.
        if (dateigroesse <= stand.Offset)
            return new CodexLeseErgebnis(ereignisse, stand with { Kopf = Dateikopf.Fuer(datei, dateigroesse) }, 0, 0, verworfen);

        using var strom = new FileStream(datei, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete, bufferSize: 1, FileOptions.SequentialScan);
        strom.Seek(stand.Offset, SeekOrigin.Begin);
        // zeilenOffset advances only past complete lines or fully skipped overlong lines, so a
        // saved offset always points at a line start and a trailing partial line is read again
        // next time.
        long zeilenOffset = stand.Offset;
        byte[] puffer = new byte[_stueck];
        int gefuellt = 0;
        var kontext = new Kontext(stand);
        bool ueberspringen = false;
        long uebersprungen = 0;
        for (;;)
        {
            abbruch.ThrowIfCancellationRequested();
            // The buffer grows so a whole chunk fits behind the leftover partial line; with a
            // chunk of 4096 and 3000 leftover bytes it becomes 7096 bytes.
            if (puffer.Length - gefuellt < _stueck) Array.Resize(ref puffer, gefuellt + _stueck);
            int gelesen = strom.Read(puffer, gefuellt, _stueck);
            if (gelesen <= 0) break;
            gefuellt += gelesen;
            int konsumiert = 0;
            // In skip mode bytes are discarded until the newline that ends the overlong line, and
            // their count is added to uebersprungen so the offset later moves past them.
            if (ueberspringen)
            {
                int ende = Array.IndexOf(puffer, (byte)'\n', 0, gefuellt);
                if (ende < 0) { uebersprungen += gefuellt; gefuellt = 0; continue; }
                // The skipped bytes enter the offset here; the part up to and including the
                // newline enters through konsumiert.
                konsumiert = ende + 1; zeilenOffset += uebersprungen; uebersprungen = 0; ueberspringen = false;
            }
            while (konsumiert < gefuellt)
            {
                int laenge = puffer.AsSpan(konsumiert, gefuellt - konsumiert).IndexOf((byte)'\n');
                // No newline left means the rest is a partial line that waits for more data.
                if (laenge < 0) break;
                Verarbeite(puffer, konsumiert, laenge, kontext, ereignisse, ref kaputt);
                konsumiert += laenge + 1;
            }
            zeilenOffset += konsumiert;
            int rest = gefuellt - konsumiert;
            if (rest > 0 && konsumiert > 0) Buffer.BlockCopy(puffer, konsumiert, puffer, 0, rest);
            gefuellt = rest;
            // An overlong partial line is counted broken once, the buffer is reset to chunk size
            // and skip mode starts; if the file ends during skip mode the offset stays at that
            // line's start.
            if (gefuellt > _hoechsteZeile) { kaputt++; uebersprungen = gefuellt; gefuellt = 0; ueberspringen = true; puffer = new byte[_stueck]; }
            // Progress reports bytes consumed since the start offset, not bytes read.
            if (fortschritt is not null) fortschritt(zeilenOffset - stand.Offset);
        }
        // The context may have been changed by the lines read, so the new state starts from it
        // rather than from stand.
        var neuerStand = kontext.Stand with { Offset = zeilenOffset, Kopf = Dateikopf.Fuer(datei, dateigroesse) };
        return new CodexLeseErgebnis(ereignisse, neuerStand, kaputt, zeilenOffset - stand.Offset, verworfen);
    }

    /// <summary>
    /// Liest mehrere Rollout-Dateien nacheinander, führt die Lesestände fort und lässt bereits gesehene Züge aus.
    /// </summary>
    public (IReadOnlyList<CodexZugEreignis>, Dictionary<string, CodexLesestand>, int) LiesAlle(
        IEnumerable<string> dateien, IReadOnlyDictionary<string, CodexLesestand> staende, HashSet<string> gesehen,
        Action<long>? fortschritt = null, CancellationToken abbruch = default)
    {
        ArgumentNullException.ThrowIfNull(dateien);
        ArgumentNullException.ThrowIfNull(staende);
        ArgumentNullException.ThrowIfNull(gesehen);
        var ereignisse = new List<CodexZugEreignis>();
        // Copying keeps the states of files not listed in dateien and leaves the input dictionary
        // untouched.
        var neueStaende = new Dictionary<string, CodexLesestand>(staende, StringComparer.Ordinal);
        int kaputt = 0;
        long gelesen = 0;
        foreach (string datei in dateien)
        {
            abbruch.ThrowIfCancellationRequested();
            // basis is captured per file so the progress callback reports a running total across
            // all files.
            long basis = gelesen;
            staende.TryGetValue(datei, out var alterStand);
            var ergebnis = Lies(datei, alterStand,
                fortschritt is null ? null : (long b) => fortschritt(basis + b), abbruch);
            gelesen += ergebnis.GeleseneBytes;
            neueStaende[datei] = ergebnis.Stand;
            kaputt += ergebnis.KaputteZeilen;
            // gesehen grows with every new key, so a turn already seen in an earlier file or
            // earlier call is dropped.
            ereignisse.AddRange(OhneDuplikate(ergebnis.Ereignisse, gesehen));
        }
        return (ereignisse, neueStaende, kaputt);
    }

    /// <summary>Lässt Züge aus, deren Schlüssel schon gesehen wurde, und merkt sich die neuen.</summary>
    public static IReadOnlyList<CodexZugEreignis> OhneDuplikate(IEnumerable<CodexZugEreignis> ereignisse, HashSet<string> gesehen)
    {
        ArgumentNullException.ThrowIfNull(gesehen);
        // HashSet.Add returns false for known keys, so Where both filters and records; duplicates
        // within one batch are dropped too, and ToList makes the set update happen at once.
        return ereignisse.Where(e => gesehen.Add(e.Schluessel)).ToList();
    }

    private void Verarbeite(byte[] puffer, int von, int laenge, Kontext kontext,
        List<CodexZugEreignis> ereignisse, ref int kaputt)
    {
        ReadOnlySpan<byte> zeile = puffer.AsSpan(von, laenge);
        int anfang = 0;
        while (anfang < zeile.Length && IstLeerraum(zeile[anfang])) anfang++;
        int ende = zeile.Length - 1;
        while (ende >= anfang && IstLeerraum(zeile[ende])) ende--;
        if (anfang > ende) return;
        // A line not framed by braces cannot be a JSON object and is counted broken.
        if (zeile[anfang] != (byte)'{' || zeile[ende] != (byte)'}') { kaputt++; return; }
        // Lines without any marker are skipped without parsing and without counting as broken.
        if (zeile.IndexOf(MarkeTokenCount) < 0 && zeile.IndexOf(MarkeTurnContext) < 0 && zeile.IndexOf(MarkeSessionMeta) < 0)
            return;

        JsonDocument dokument;
        try
        {
            // The untrimmed slice is parsed; JSON allows whitespace around the value.
            dokument = JsonDocument.Parse(new ReadOnlyMemory<byte>(puffer, von, laenge));
        }
        catch (JsonException)
        {
            kaputt++;
            return;
        }
        using (dokument)
        {
            JsonElement wurzel = dokument.RootElement;
            if (wurzel.ValueKind != JsonValueKind.Object) { kaputt++; return; }
            // A missing or non-object payload leaves the default element, and hatPayload guards
            // every later access.
            JsonElement payload = wurzel.TryGetProperty("payload", out var p) && p.ValueKind == JsonValueKind.Object ? p : default;
            bool hatPayload = payload.ValueKind == JsonValueKind.Object;
            // Other types are ignored.
            switch (TranskriptZaehler.Text(wurzel, "type"))
            {
                case "session_meta":
                    if (!hatPayload) return;
                    string? id = TranskriptZaehler.Text(payload, "id");
                    if (!string.IsNullOrEmpty(id)) kontext.Stand = kontext.Stand with { SitzungId = id };
                    // session_meta sets the project only when none is known, while turn_context
                    // always overwrites it.
                    if (kontext.Stand.Projekt is null && TranskriptZaehler.Text(payload, "cwd") is { } sitzungsCwd)
                        kontext.Stand = kontext.Stand with { Projekt = _projektName(sitzungsCwd) };
                    return;
                case "turn_context":
                    if (!hatPayload) return;
                    if (TranskriptZaehler.Text(payload, "cwd") is { } zugCwd)
                        kontext.Stand = kontext.Stand with { Projekt = _projektName(zugCwd) };
                    if (TranskriptZaehler.Text(payload, "model") is { } modell)
                        kontext.Stand = kontext.Stand with { Modell = modell };
                    // Effort is set on every turn_context, to null when missing, whereas model
                    // keeps its previous value.
                    kontext.Stand = kontext.Stand with { Aufwand = TranskriptZaehler.Text(payload, "effort") };
                    return;
                case "event_msg":
                    if (hatPayload && TranskriptZaehler.Text(payload, "type") == "token_count"
                        && Ereignis(wurzel, payload, kontext) is { } ereignis)
                        ereignisse.Add(ereignis);
                    return;
            }
        }
    }

    private static CodexZugEreignis? Ereignis(JsonElement wurzel, JsonElement payload, Kontext kontext)
    {
        string? zeit = TranskriptZaehler.Text(wurzel, "timestamp");
        // Without a parsable timestamp the line yields no event.
        if (zeit is null || Iso8601.Date(zeit) is not { } zeitpunkt) return null;

        JsonElement? info = payload.TryGetProperty("info", out var i) && i.ValueKind == JsonValueKind.Object ? i : null;
        CodexTokenVerbrauch? letzter = info is { } infoLetzter
            && infoLetzter.TryGetProperty("last_token_usage", out var l) && l.ValueKind == JsonValueKind.Object
            ? Verbrauch(l) : null;
        CodexTokenVerbrauch? summe = info is { } infoSumme
            && infoSumme.TryGetProperty("total_token_usage", out var s) && s.ValueKind == JsonValueKind.Object
            ? Verbrauch(s) : null;
        // The increment is last_token_usage unless the total equals the previous total; totals
        // 100, 150, 150 give the third event no increment.
        CodexTokenVerbrauch? zuwachs = letzter;
        if (summe is not null)
        {
            if (summe == kontext.Stand.LetzteSumme) zuwachs = null;
            // LetzteSumme is kept in the state, so the repeat check also works across calls.
            kontext.Stand = kontext.Stand with { LetzteSumme = summe };
        }

        CodexFensterStand? fuenfStunden = null, woche = null;
        string? plan = null;
        string limits = "";
        if (payload.TryGetProperty("rate_limits", out var grenzen) && grenzen.ValueKind == JsonValueKind.Object)
        {
            plan = TranskriptZaehler.Text(grenzen, "plan_type");
            // Windows are classified by window_minutes, not by their name; the first match per
            // class wins and other lengths are dropped.
            foreach (string name in new[] { "primary", "secondary" })
            {
                if (!grenzen.TryGetProperty(name, out var fenster) || fenster.ValueKind != JsonValueKind.Object) continue;
                if (Zahl(fenster, "used_percent") is not { } belegt) continue;
                // Minutes outside the int range become null.
                int? minuten = Zahl(fenster, "window_minutes") is { } m && m >= int.MinValue && m <= int.MaxValue
                    ? (int)m : null;
                // resets_at is read as Unix seconds; values outside the checked bounds become
                // null.
                DateTimeOffset? zuruecksetzen = Zahl(fenster, "resets_at") is { } r && r > -62135596800d && r < 253402300799d
                    ? DateTimeOffset.UnixEpoch.AddSeconds(r) : null;
                var stand = new CodexFensterStand(belegt, minuten, zuruecksetzen);
                if (minuten == Zeitmarke.FuenfStunden && fuenfStunden is null) fuenfStunden = stand;
                else if (minuten == Zeitmarke.SiebenTage && woche is null) woche = stand;
            }
            // R keeps the full value and -1 marks a missing window, so 12.5 and no week window
            // give "12.5|-1".
            limits = string.Create(CultureInfo.InvariantCulture,
                $"{(fuenfStunden?.BelegtProzent ?? -1d):R}|{(woche?.BelegtProzent ?? -1d):R}");
        }

        string sitzung = kontext.Stand.SitzungId ?? "unbekannt";
        // Limits join the key only when there is no total, so token_count lines with the same
        // timestamp but different limit readings still get distinct keys.
        string schluessel = Schluessel(zeit, summe, letzter, summe is null ? limits : "");
        return new CodexZugEreignis(zeitpunkt, sitzung, kontext.Stand.Projekt, kontext.Stand.Modell, kontext.Stand.Aufwand,
            zuwachs, summe, fuenfStunden, woche, plan, schluessel);
    }

    internal static string Schluessel(string zeit, CodexTokenVerbrauch? summe, CodexTokenVerbrauch? letzter, string limits)
    {
        string text = $"{zeit}|{Kurzform(summe)}|{Kurzform(letzter)}|{limits}";
        // The FNV hash of the UTF-8 text gives the same key for the same inputs on every run.
        return Fnv64.Hex(Fnv64.Hash(Encoding.UTF8.GetBytes(text)));
    }

    internal static CodexTokenVerbrauch Verbrauch(JsonElement d)
    {
        // Missing or non-numeric fields count as 0; values are clamped to 0 through 9e15 and
        // truncated, so -5 gives 0 and 12.7 gives 12.
        long Ganzzahl(string name) => Zahl(d, name) is { } wert ? (long)Math.Clamp(wert, 0d, 9e15) : 0;
        return new CodexTokenVerbrauch(Ganzzahl("input_tokens"), Ganzzahl("cached_input_tokens"),
            Ganzzahl("output_tokens"), Ganzzahl("reasoning_output_tokens"),
            Ganzzahl("cache_write_input_tokens"), Ganzzahl("total_tokens"));
    }

    internal static double? Zahl(JsonElement o, string name)
    {
        if (!o.TryGetProperty(name, out var wert) || wert.ValueKind != JsonValueKind.Number) return null;
        // Integers are taken exactly; other numbers only as finite doubles.
        if (wert.TryGetInt64(out long ganz)) return ganz;
        return wert.TryGetDouble(out double gleitend) && double.IsFinite(gleitend) ? gleitend : null;
    }

    internal static string? SitzungIdAusDateiname(string datei)
    {
        string name = Path.GetFileNameWithoutExtension(datei);
        // The last 36 characters of the name must form a GUID in "D" format; it is returned
        // lowercased.
        if (name.Length < 36) return null;
        string kandidat = name.Substring(name.Length - 36);
        return Guid.TryParseExact(kandidat, "D", out _) ? kandidat.ToLowerInvariant() : null;
    }

    /// <summary>
    /// The newline is not included because lines are already split at it.
    /// </summary>
    private static bool IstLeerraum(byte b) => b is (byte)'\t' or (byte)'\r' or (byte)' ';

    /// <summary>
    /// "-" for null keeps an absent usage apart from one whose counts are all zero.
    /// </summary>
    internal static string Kurzform(CodexTokenVerbrauch? v) => v is null
        ? "-"
        : string.Create(CultureInfo.InvariantCulture,
            $"{v.Eingabe},{v.EingabeAusCache},{v.Ausgabe},{v.Denken},{v.CacheSchreiben},{v.Gesamt}");

    /// <summary>
    /// A mutable holder so Verarbeite and Ereignis can swap the state record, copied with with, as
    /// lines go by.
    /// </summary>
    private sealed class Kontext
    {
        public Kontext(CodexLesestand stand) => Stand = stand;

        public CodexLesestand Stand { get; set; }
    }
}
