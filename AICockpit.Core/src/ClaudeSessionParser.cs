using System.Text.Json;

namespace AICockpit.Core;

/// <summary>
/// Parst Zeilen des Claude-Code-Sitzungsjournals
/// (<c>~/.claude/projects/&lt;slug&gt;/&lt;uuid&gt;.jsonl</c>) in die Momentaufnahme einer
/// <see cref="SessionActivity"/>.
/// </summary>
/// <remarks>
/// <para>
/// Reines Parsen ohne Datei- oder Zeitzugriff, damit es sich mit synthetischen Zeilen
/// belegen lässt. Die Nutzungsangaben (<c>message.usage</c>) sind der maßgebliche Ausweis
/// des Kontextverbrauchs: Eine Antwort kann auf
/// mehrere Zeilen verteilt werden, die dieselbe Nutzung mit unterschiedlichem
/// <c>output_tokens</c> tragen. Beim Zusammenfassen gewinnt der höchste Wert des Blocks;
/// denselben Block mehrfach zu zählen wäre über-, ihn bis zur letzten Zeile abzuschneiden
/// unterschätzt.
/// </para>
/// </remarks>
public static class ClaudeSessionParser
{
    /// <summary>Obergrenze für Nutzungsangaben, die aus einer veränderten Transkriptzeile kommen; höhere Werte werden auf sie begrenzt.</summary>
    private const long Obergrenze = 1_000_000_000_000L;

    /// <summary>
    /// Kaskade der Kontextfenster. Ein unbekanntes Modell wird bei höchstens 200.000
    /// beobachteten Token auf dem kleinen, bei mehr auf dem großen Fenster eingeordnet.
    /// </summary>
    internal static readonly long[] ContextTiers = [200_000, 1_000_000];

    /// <summary>
    /// Kontextfenster der bekannten Modellkennungen. Kommt dasselbe Modell in mehreren
    /// Fenstern vor (Opus 4.6 u. a. gab es mit 1 Mio. und 200.000 Token), ist die <b>größte
    /// im Programm bekannte</b> Fensterstufe zu wählen: Beobachteter Füllstand und
    /// beobachtetes Kompaktieren widersprechen einer kleineren Stufe.
    /// </summary>
    internal static readonly (string Praefix, long Token)[] KnownContextWindows =
        new[]
        {
            ("claude-fable-5",  1_000_000L),
            ("claude-mythos",   1_000_000L),
            ("claude-opus-5",   1_000_000L),
            ("claude-opus-4-6", 1_000_000L),
            ("claude-opus-4-7", 1_000_000L),
            ("claude-opus-4-8", 1_000_000L),
            ("claude-sonnet-5", 1_000_000L),
            ("claude-sonnet-4-6", 1_000_000L),
            ("claude-haiku",      200_000L),
            ("claude-opus-4-1",   200_000L),
            ("claude-opus-4-5",   200_000L),
            ("claude-opus-4-20",  200_000L),
            ("claude-sonnet-4-5", 200_000L),
            ("claude-sonnet-4-20",200_000L),
            ("claude-3",          200_000L),
            ("fable",             1_000_000L),
            ("opus",              1_000_000L),
            ("sonnet",            1_000_000L),
            ("haiku",               200_000L),
        }
        .OrderByDescending(e => e.Item1.Length)
        .ToArray();

    /// <summary>
    /// Liest die folgenden Zeilen in das beigegebene Ziel (<paramref name="ziel"/>).
    /// Aufrufer führen Zeilen einer laufenden Datei nach, statt den Lauf an einer
    /// bereits ausgewerteten Stelle neu zu beginnen.
    /// </summary>
    public static void Scan(IEnumerable<string> zeilen, SessionScan ziel)
    {
        ArgumentNullException.ThrowIfNull(ziel);
        foreach (var zeile in zeilen)
        {
            try
            {
                // Each line is parsed on its own, so a truncated or malformed line, such as the
                // half-written last line of a file still being appended to, is skipped by the
                // catch below and does not end the scan.
                using var dokument = JsonDocument.Parse(zeile, JsonOptionen.Lesen);
                if (dokument.RootElement.ValueKind != JsonValueKind.Object)
                {
                    // Valid JSON that is not an object, such as an array or a bare number, is
                    // skipped without touching the scan state.
                    continue;
                }
                ZeileLesen(dokument.RootElement, ziel);
            }
            catch (JsonException)
            {
            }
        }
    }

    /// <summary>
    /// Baut aus einem Lauf die Momentaufnahme einer Sitzung.
    /// Beendete Hintergrundsnutzung zurechnet, entfällt beim klaren <b>Zustand</b>,
    /// die gesammelte <b>Nutzung</b> nicht.
    /// </summary>
    public static SessionActivity MakeActivity(
        string sessionId,
        string projectDirectory,
        SessionScan scan,
        IReadOnlyDictionary<string, AgentMeta> metas,
        TokenLedger? agentLedger = null,
        string? transcriptPath = null,
        DateTimeOffset? now = null,
        TimeSpan? window = null,
        TimeSpan? idleAfter = null)
    {
        ArgumentNullException.ThrowIfNull(scan);
        ArgumentNullException.ThrowIfNull(metas);
        var nun = now ?? DateTimeOffset.UtcNow;
        var zeitraum = window ?? TimeSpan.FromHours(5);
        var ruhe = idleAfter ?? TimeSpan.FromSeconds(180);
        // The agent runs are ordered newest start first. The metadata file, when present, takes
        // precedence over the launch line for description and model.
        var auftraege = scan.Launched.Select(eintrag =>
        {
            var (id, start) = eintrag;
            metas.TryGetValue(id, out var meta);
            ClaudeSessionParser.Finish? ende = scan.Finished.TryGetValue(id, out var z) ? z : null;
            return new AgentRun(
                id,
                Sanitize.Line(meta?.Description ?? start.Description, 80),
                meta?.AgentType is { } art ? Sanitize.Line(art, 40) : null,
                (meta?.Model ?? start.Model) is { } mod ? Sanitize.Line(mod, 40) : null,
                scan.Efforts.TryGetValue(id, out var bemuehung) ? Sanitize.Line(bemuehung, 20) : null,
                start.At,
                ende?.At,
                ende is null ? AgentStatus.Running : ende.Value.Status == "completed" ? AgentStatus.Completed : AgentStatus.Failed);
        })
        .OrderByDescending(a => a.StartedAt)
        .ToList();

        // The working directory recorded in the journal is preferred over the directory the caller
        // passes in. Only its last path segment is used.
        var projektname = scan.Cwd is not null ? LetzterPfadteil(scan.Cwd) : LetzterPfadteil(projectDirectory);
        // Agent usage is added only for the totals. The fill level below comes from the session's
        // own LastUsage.
        var gesamt = agentLedger is null ? scan.Ledger : scan.Ledger + agentLedger;
        // WindowTokens covers only usage after the cutoff, which is now minus the window (5 hours
        // by default). Tokens is the ledger total.
        var schwelle = nun - zeitraum;

        // Füllstand aus derselben Nutzungsangabe wie der Zähler, nicht aus dem höchsten je
        // beobachteten Wert: Kompaktieren senkt den Füllstand, das Fenster aber nicht.
        // Eine Zeile mit unplausiblen oder fehlenden Kennzahlen hebt die
        // zuletzt gelesene Nutzungsangabe nicht auf.
        var nutzung = scan.LastUsage;
        // Output tokens are left out of the fill level. Example: input 5, cache read 120,000 and
        // cache write 3,000 give a fill of 123,005.
        var fuellstand = nutzung.HasValue
            ? SessionTokens.Sum(SessionTokens.Sum(nutzung.Value.Input, nutzung.Value.CacheRead), nutzung.Value.CacheWrite)
            : 0L;

        return new SessionActivity(
            Id: sessionId,
            Title: Sanitize.Line(scan.CustomTitle ?? scan.AiTitle ?? scan.Slug ?? projektname, 90),
            ProjectName: Sanitize.Line(projektname, 60),
            Model: scan.Model is { } m ? Sanitize.Line(m, 40) : null,
            Effort: scan.Effort is { } e ? Sanitize.Line(e, 20) : null,
            LastMessage: scan.LastAssistantText is { } t ? Sanitize.Line(t, 200) : null,
            LastActivity: scan.LastTimestamp ?? DateTimeOffset.MinValue,
            Agents: auftraege,
            State: State(scan, auftraege, nun, ruhe),
            Tokens: gesamt.Total,
            WindowTokens: gesamt.Sum(schwelle),
            ContextTokens: fuellstand,
            ContextLimit: ContextLimit(scan.Model, fuellstand),
            ProjectPath: scan.Cwd,
            TranscriptPath: transcriptPath);
    }

    /// <summary>
    /// Leitet die mehrdeutige Modellkennung einer Transkriptzeile in das passende
    /// Kontextfenster über.
    /// </summary>
    /// <remarks>
    /// Anthropic liefert in <c>message.model</c> sowohl die amtliche Kennung als auch den
    /// nackten Modellnamen. Kennt das Programm die Kennung nicht, oder übersteigt
    /// der beobachtete Füllstand das bekannte Fenster, klassifiziert es danach, ob das
    /// bisher beobachtete über 200.000 Token hinausgeht.
    /// </remarks>
    internal static long? ContextLimit(string? model, long observed)
    {
        // Without a positive fill or a model name, no limit is reported at all.
        if (observed <= 0 || model is null)
        {
            return null;
        }
        var name = model.ToLowerInvariant();
        // The table is sorted by prefix length, longest first. The first match is therefore the
        // most specific prefix, and a longer prefix wins over a shorter one that also matches.
        var bekannt = KnownContextWindows.Where(e => name.StartsWith(e.Praefix, StringComparison.Ordinal))
            .Select(e => (long?)e.Token)
            .FirstOrDefault();
        // Nur Kennungen einer bekannten Modellfamilie erhalten ein Fenster; unbekannt bleibt unbekannt.
        if (!(name.Contains("claude", StringComparison.Ordinal)
            || name.Contains("opus", StringComparison.Ordinal)
            || name.Contains("sonnet", StringComparison.Ordinal)
            || name.Contains("haiku", StringComparison.Ordinal)
            || name.Contains("fable", StringComparison.Ordinal)))
        {
            return null;
        }
        // A known window applies only while the observed fill fits inside it. Example:
        // claude-opus-4-5 with 250,000 observed goes to the next tier, 1,000,000. Above 1,000,000,
        // NaechsteStufe yields null, and no limit is shown.
        return bekannt is { } tokens && observed <= tokens ? tokens : NaechsteStufe(observed);
    }

    private static long? NaechsteStufe(long observed)
    {
        foreach (var stufe in ContextTiers)
        {
            if (observed <= stufe)
            {
                return stufe;
            }
        }
        return null;
    }

    internal static SessionState State(SessionScan scan, IReadOnlyList<AgentRun> agents, DateTimeOffset now, TimeSpan idleAfter)
    {
        // Mehrere Hintergrundaufträge gelten erst zusammen als beendet.
        if (agents.Any(a => a.Status == AgentStatus.Running))
        {
            return SessionState.Working;
        }
        // A scan that has seen no timestamped line is Idle.
        if (scan.LastTimestamp is not { } letzte)
        {
            return SessionState.Idle;
        }
        var verstrichen = now - letzte;

        return scan.LastKind switch
        {
            EntryKind.AssistantText => verstrichen > idleAfter * 8 ? SessionState.Waiting : SessionState.Idle,

            EntryKind.AssistantTool or EntryKind.ToolResult or EntryKind.UserText
                => verstrichen > idleAfter ? SessionState.Waiting : SessionState.Working,

            _ => SessionState.Idle,
        };
    }

    /// <summary>
    /// Erste nutzbare Textfolge des Blocks (<c>string</c>- oder <c>[{"type":"text",...}]</c>-
    /// Fassung). <paramref name="limit"/> begrenzt auf Schriftfiguren; ohne Begrenzung
    /// (<c>int.MaxValue</c>) bleibt der volle, getrimmte Text.
    /// </summary>
    internal static string? FirstText(JsonElement? content, int limit = 160)
    {
        string? roh = null;
        if (content is { } e)
        {
            if (e.ValueKind == JsonValueKind.String)
            {
                roh = e.GetString();
            }
            else if (e.ValueKind == JsonValueKind.Array)
            {
                foreach (var block in e.EnumerateArray())
                {
                    if (block.ValueKind == JsonValueKind.Object && Text(block, "type") == "text")
                    {
                        roh = Text(block, "text");
                        break;
                    }
                }
            }
        }
        var text = roh?.Trim();
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }
        // The unlimited form keeps every line, so tags that sit on later lines of a task
        // notification can still be found (see the caller in ZeileLesen).
        if (limit == int.MaxValue)
        {
            return text;
        }
        // Only the first non-empty line is kept. The cut then counts text elements rather than
        // chars, so an emoji or a combining sequence is never split. Example: with a limit of 160
        // and 200 elements, 160 are kept and "…" is appended.
        text = text.Split('\n', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? text;
        var figuren = Grapheme(text);
        if (figuren.Count > limit)
        {
            text = string.Concat(figuren.Take(limit)) + "…";
        }
        return text;
    }

    internal static bool Contains(string blockType, JsonElement? content)
        => content is { ValueKind: JsonValueKind.Array } c && c.EnumerateArray().Any(block =>
               block.ValueKind == JsonValueKind.Object && Text(block, "type") == blockType);

    internal static SessionTokens? Tokens(JsonElement? usage)
    {
        if (usage is not { ValueKind: JsonValueKind.Object } u)
        {
            return null;
        }
        var t = new SessionTokens(
            Anzahl(u, "input_tokens"),
            Anzahl(u, "output_tokens"),
            Anzahl(u, "cache_creation_input_tokens"),
            Anzahl(u, "cache_read_input_tokens"));
        // Usage whose four counts are all zero counts as absent. Such a line neither books
        // anything nor replaces LastUsage.
        return t.IsEmpty ? null : t;
    }

    private static long Anzahl(JsonElement usage, string key)
    {
        if (!usage.TryGetProperty(key, out var wert))
        {
            return 0;
        }
        // Numbers given as strings are accepted too. Negative values clamp to 0, and values above
        // Obergrenze clamp to it.
        return wert.ValueKind switch
        {
            JsonValueKind.Number => wert.TryGetInt64(out var l)
                ? Math.Clamp(l, 0, Obergrenze)
                : AusRohtext(wert.GetRawText()),
            JsonValueKind.String when long.TryParse(wert.GetString(), System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var l) => Math.Clamp(l, 0, Obergrenze),
            _ => 0,
        };
    }

    /// <summary>
    /// Hilfsweg für Zahlen, die <c>Int64</c> nicht darstellt. Ein ausgewiesener Verbrauch
    /// über den Auffangwert darf das Programm nicht auf 0 setzen, sonst schaltet eine
    /// veränderte Transkriptzeile den Zähler ab.
    /// </summary>
    private static long AusRohtext(string roh)
    {
        if (decimal.TryParse(roh, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var zahl))
        {
            // Example: 1e30 parses as a decimal and is capped at Obergrenze, while -5 becomes 0.
            return zahl <= 0 ? 0 : zahl >= Obergrenze ? Obergrenze : (long)zahl;
        }
        // Text that decimal cannot parse is read by its sign alone: a leading minus gives 0,
        // anything else gives the cap.
        return roh.TrimStart().StartsWith('-') ? 0 : Obergrenze;
    }

    /// <summary>
    /// Schlüssel, über den sich die in mehreren Zeilen verteilten Blöcke einer Antwort
    /// wiederfinden: Vorzug die amtliche Nachrichtenkennung, ohne sie die
    /// <c>requestId</c>, sonst die Eintragskennung.
    /// </summary>
    internal static string? AntwortSchluessel(JsonElement root, JsonElement message)
        => new[] { Text(message, "id"), Text(root, "requestId"), Text(root, "uuid") }
            .FirstOrDefault(s => !string.IsNullOrEmpty(s));

    /// <summary>
    /// Nutzungsangaben einer <b>eigenständigen Blockzeile</b> lesen, ohne den übrigen
    /// Vertrag mitzulesen.
    /// </summary>
    public static void ScanUsage(IEnumerable<string> zeilen, TokenLedger ledger)
        => ScanUsage(zeilen, ledger, new VerbuchteAntworten());

    public static void ScanUsage(IEnumerable<string> zeilen, TokenLedger ledger, VerbuchteAntworten verbucht)
    {
        ArgumentNullException.ThrowIfNull(ledger);
        ArgumentNullException.ThrowIfNull(verbucht);
        foreach (var zeile in zeilen)
        {
            // Nur Zeilen mit einer Nutzungsangabe werden überhaupt geparst.
            if (!zeile.Contains("\"usage\"", StringComparison.Ordinal))
            {
                continue;
            }
            try
            {
                using var dokument = JsonDocument.Parse(zeile, JsonOptionen.Lesen);
                var root = dokument.RootElement;
                if (root.ValueKind != JsonValueKind.Object || Objekt(root, "message") is not { } message)
                {
                    continue;
                }
                if (Tokens(Feld(message, "usage")) is not { } t)
                {
                    continue;
                }
                // A line whose timestamp yields no date is booked at the current time.
                var zeit = ParseTimestamp(Text(root, "timestamp")!) ?? DateTimeOffset.UtcNow;
                // Über Zeilen hinweg zusammenfassen: eine aufgeteilte Antwort führt
                // in jeder Teilzeile dieselbe Nutzungsangabe, zählt aber genau einmal; unter
                // demselben Schlüssel zählt nur der Zuwachs gegenüber dem schon verbuchten Stand.
                if (verbucht.Neu(t, AntwortSchluessel(root, message)) is { } dt)
                {
                    ledger.Add(dt, zeit);
                }
            }
            catch (JsonException)
            {
            }
        }
    }

    // MARK: - Verschiedenes

    internal static string? Wert(string tag, string text)
    {
        var open = "<" + tag + ">";
        var close = "</" + tag + ">";
        var start = text.IndexOf(open, StringComparison.Ordinal);
        if (start < 0)
        {
            return null;
        }
        var innen = start + open.Length;
        var end = text.IndexOf(close, innen, StringComparison.Ordinal);
        // Only the first occurrence of the tag is read. An opening tag without a closing tag
        // yields null.
        return end < 0 ? null : text[innen..end].Trim();
    }

    internal static DateTimeOffset? ParseTimestamp(string s) => Iso8601.Date(s);

    private static string LetzterPfadteil(string pfad)
    {
        var teile = pfad.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries);
        // A path made only of separators, such as "/", has no segments and is returned unchanged.
        return teile.Length == 0 ? pfad : teile[^1];
    }

    private static List<string> Grapheme(string text)
    {
        var e = System.Globalization.StringInfo.GetTextElementEnumerator(text);
        var figuren = new List<string>();
        while (e.MoveNext())
        {
            figuren.Add((string)e.Current);
        }
        return figuren;
    }

    private static string? Text(JsonElement objekt, string name)
        => objekt.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static JsonElement? Objekt(JsonElement objekt, string name)
        => objekt.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Object ? v : null;

    private static JsonElement? Feld(JsonElement objekt, string name)
        => objekt.TryGetProperty(name, out var v) ? v : null;

    /// <summary>Die Hinweisdatei eines Hintergrundauftrags; <b>nichts</b> ist das, bei dem nichts stimmt.</summary>
    public sealed record AgentMeta(string? AgentType, string? Description, string? Model, int? SpawnDepth);

    internal static AgentMeta? MetaLesen(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json, JsonOptionen.Lesen);
            var wurzel = doc.RootElement;
            if (wurzel.ValueKind != JsonValueKind.Object)
            {
                return null;
            }
            // spawnDepth is kept only when it is a JSON number that fits in Int32. Otherwise it is
            // null.
            int? verschachtelung = wurzel.TryGetProperty("spawnDepth", out var t)
                && t.ValueKind == JsonValueKind.Number && t.TryGetInt32(out var i) ? i : null;
            return new AgentMeta(Text(wurzel, "agentType"), Text(wurzel, "description"), Text(wurzel, "model"), verschachtelung);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public enum EntryKind
    {
        AssistantText,
        AssistantTool,
        ToolResult,
        UserText,
    }

    /// <summary>
    /// Aufgehobener Stand eines gestarteten Hintergrundauftrags. Der Start steht in der
    /// <b>Ergebniszeile des Aufrufs</b> (<c>Agent</c>-Werkzeugergebnis, <c>status:
    /// "async_launched"</c>), nicht in dem Zeilenlauf, der den Aufruf anweist.
    /// <c>resolvedModel</c> ordnet den Auftrag in die gemischte Modellangabe.
    /// </summary>
    public readonly record struct Launch(string Description, string? Model, DateTimeOffset At);

    /// <summary>
    /// Abschluss eines Hintergrundauftrags. Ein Auftrag ohne Abschluss gilt als laufend.
    /// </summary>
    /// <remarks>
    /// Der Abschluss steht in einer Nutzereingabe mit <c>&lt;task-notification&gt;</c>, die
    /// Kennung und Befund des Auftrags trägt.
    /// </remarks>
    public readonly record struct Finish(string Status, DateTimeOffset At);

    /// <summary>Stand eines Sitzungslaufs: alles, was über die Zeilen hinweg festzuhalten ist.</summary>
    public sealed class SessionScan
    {
        public TokenLedger Ledger { get; set; } = new();
        public string? CustomTitle { get; set; }
        public string? AiTitle { get; set; }
        public string? Slug { get; set; }
        public string? Cwd { get; set; }
        public string? Model { get; set; }
        public string? Effort { get; set; }
        public string? LastAssistantText { get; set; }
        public DateTimeOffset? LastTimestamp { get; set; }
        public EntryKind? LastKind { get; set; }

        /// <summary>Nutzungsangabe der letzten Assistenten-Nachricht: der Füllstand ist der Kontextverbrauch in ihr.</summary>
        public SessionTokens? LastUsage { get; set; }

        /// <summary>Gestartete Hintergrundaufträge, mit der Beschriftung des Starts: Auftragsablage und Start liefern Beschriftung, Modell und Beginn gemeinsam.</summary>
        public Dictionary<string, Launch> Launched { get; } = new();

        /// <summary>Bemühungsstufe je Auftrag.</summary>
        public Dictionary<string, string> Efforts { get; } = new();

        /// <summary>Abgeschlossene Hintergrundaufträge.</summary>
        public Dictionary<string, Finish> Finished { get; } = new();

        /// <summary>Schon verbuchte und teilweise beobachtete Antworten.</summary>
        public VerbuchteAntworten Verbucht { get; set; } = new();

        /// <summary>Kopie mit eigenen Wörterbüchern; <see cref="Ledger"/> und <see cref="Verbucht"/> werden übernommen, nicht kopiert.</summary>
        public SessionScan Kopie()
        {
            // Ledger and Verbucht are shared references. Lines scanned into the copy book into the
            // same ledger and the same dedup state as the original.
            var k = new SessionScan
            {
                CustomTitle = CustomTitle, AiTitle = AiTitle, Slug = Slug, Cwd = Cwd, Model = Model,
                Effort = Effort, LastAssistantText = LastAssistantText, LastTimestamp = LastTimestamp,
                LastKind = LastKind, Ledger = Ledger, LastUsage = LastUsage, Verbucht = Verbucht,
            };
            foreach (var (id, e) in Launched) k.Launched[id] = e;
            foreach (var (id, e) in Efforts) k.Efforts[id] = e;
            foreach (var (id, e) in Finished) k.Finished[id] = e;
            return k;
        }
    }

    /// <summary>
    /// Teilweise beobachtete Antworten: Blöcke einer Antwort stehen als eigene
    /// Zeilen unter demselben Schlüssel. Überholt eine Zeile den letzten verbuchten Stand
    /// (<c>output_tokens</c> ist je Antwort nicht fallend), zählt die Differenz; Zeilen, die
    /// keinen neuen Stand bringen, verbuchen nichts.
    /// </summary>
    public sealed class VerbuchteAntworten
    {
        private readonly Dictionary<string, SessionTokens> _eintraege = new(StringComparer.Ordinal);
        private readonly Queue<string> _reihenfolge = new();

        /// <summary>
        /// The capacity is at least 1, so a zero or negative argument still keeps the most recent
        /// key.
        /// </summary>
        public VerbuchteAntworten(int kapazitaet = 512) => Kapazitaet = Math.Max(1, kapazitaet);

        /// <summary>Höchstzahl gemerkter Antworten; ältere fallen heraus.</summary>
        public int Kapazitaet { get; }

        /// <summary>Vom Vorgänger übernommener Stand: der gemeinsame Fortschreibungspfad reicht mehrere Zeilen-Umläufe durch dieselbe Instanz.</summary>
        public IReadOnlyDictionary<string, SessionTokens> Eintraege => _eintraege;

        /// <summary>
        /// Verbucht eine Blockzeile; liefert bei einer neuen Antwort deren Stand, sonst den
        /// Zuwachs einer überholten (<c>null</c>, wenn sich der Schlüssel ohne Zuwachs
        /// wiederholt: kein Zählstand).
        /// </summary>
        public SessionTokens? Neu(SessionTokens tokens, string? schluessel)
        {
            // Without a key, lines cannot be matched to each other, so every keyed-less line is
            // booked in full.
            if (string.IsNullOrEmpty(schluessel))
            {
                return tokens.IsEmpty ? null : tokens;
            }
            // Zuwachs je Feld gegenüber dem bisherigen Stand; der gemerkte Stand wird je
            // Feld auf das Maximum gehoben.
            if (!_eintraege.TryGetValue(schluessel, out var alt))
            {
                _eintraege[schluessel] = tokens;
                _reihenfolge.Enqueue(schluessel);
                // Keys leave in first-in, first-out order once Kapazitaet is exceeded. If an
                // evicted key shows up again, it counts as a new answer and is booked in full.
                while (_reihenfolge.Count > Kapazitaet)
                {
                    _eintraege.Remove(_reihenfolge.Dequeue());
                }
                return tokens.IsEmpty ? null : tokens;
            }
            // A lower output_tokens than the stored value marks an older part-line of the same
            // answer. It books nothing and does not lower the stored state.
            if (tokens.Output < alt.Output)
            {
                return null; // veraltete Zeile derselben Antwort
            }
            // Example: the stored state has output 10 and input 500, and the new line has output
            // 25 and input 500. The delta is input 0 and output 15, and only these 15 are booked.
            var delta = new SessionTokens(
                Math.Max(0, tokens.Input - alt.Input),
                Math.Max(0, tokens.Output - alt.Output),
                Math.Max(0, tokens.CacheWrite - alt.CacheWrite),
                Math.Max(0, tokens.CacheRead - alt.CacheRead));
            // The stored state is raised per field to the maximum. A field that is lower in a
            // later line therefore never reduces what was already counted.
            _eintraege[schluessel] = new SessionTokens(
                Math.Max(alt.Input, tokens.Input),
                Math.Max(alt.Output, tokens.Output),
                Math.Max(alt.CacheWrite, tokens.CacheWrite),
                Math.Max(alt.CacheRead, tokens.CacheRead));
            return delta.IsEmpty ? null : delta;
        }
    }

    private static void ZeileLesen(JsonElement root, SessionScan scan)
    {
        var wann = Iso8601.Date(Text(root, "timestamp"));
        if (wann is { } zeitpunkt)
        {
            // LastTimestamp only ever moves forward. A line that arrives out of order with an
            // older timestamp cannot roll the session's last activity back.
            scan.LastTimestamp = scan.LastTimestamp is { } b && b > zeitpunkt ? b : zeitpunkt;
        }
        if (Text(root, "cwd") is { } cwd)
        {
            scan.Cwd = cwd;
        }
        // An empty slug is ignored, so an earlier non-empty slug is kept. An empty cwd, by
        // contrast, does replace the stored one.
        if (Text(root, "slug") is { Length: > 0 } slug)
        {
            scan.Slug = slug;
        }

        var typ = Text(root, "type");
        switch (typ)
        {
            case "custom-title":
                // A custom-title line without a string value clears the title, so the AI title
                // then applies.
                scan.CustomTitle = Text(root, "customTitle");
                break;

            case "ai-title":
                scan.AiTitle = Text(root, "aiTitle");
                break;

            case "assistant":
                if (Text(root, "effort") is { } stufe)
                {
                    scan.Effort = stufe;
                }
                if (Objekt(root, "message") is { } message)
                {
                    if (Text(message, "model") is { } model)
                    {
                        scan.Model = model;
                    }
                    var content = Feld(message, "content");
                    if (FirstText(content) is { } text)
                    {
                        scan.LastAssistantText = text;
                    }
                    if (Tokens(Feld(message, "usage")) is { } t)
                    {
                        if (scan.Verbucht.Neu(t, AntwortSchluessel(root, message)) is { } dt)
                        {
                            scan.Ledger.Add(dt, wann ?? DateTimeOffset.UtcNow);
                        }
                        // LastUsage is replaced even when Neu books no delta. The fill level then
                        // follows the most recent usage line, while the ledger counts each answer
                        // only once.
                        scan.LastUsage = t;
                    }
                    // LastKind changes only when the assistant line carries a message object.
                    // Other assistant lines keep the previous kind.
                    scan.LastKind = Contains("tool_use", content) ? EntryKind.AssistantTool : EntryKind.AssistantText;
                }
                break;

            case "user":
                var inhalt = Objekt(root, "message") is { } u ? Feld(u, "content") : null;
                scan.LastKind = Contains("tool_result", inhalt) ? EntryKind.ToolResult : EntryKind.UserText;
                break;
        }

        // Start im Werkzeugergebnis des Aufrufs, Abschluss in der Einsatzeingabe desselben
        // Auftrags. Eine Ergebniszeile ohne Auftragskennung wird übergangen.
        if (Objekt(root, "toolUseResult") is { } ergebnis
            && Text(ergebnis, "status") == "async_launched"
            && Text(ergebnis, "agentId") is { } id)
        {
            // A later launch line with the same agent id overwrites the earlier entry.
            scan.Launched[id] = new Launch(
                Text(ergebnis, "description") ?? "Agent",
                Text(ergebnis, "resolvedModel"),
                wann ?? DateTimeOffset.UtcNow);
        }
        if (typ == "user" && Objekt(root, "message") is { } eingabe)
        {
            var einsatz = FirstText(Feld(eingabe, "content"), int.MaxValue);
            if (einsatz is not null && einsatz.Contains("<task-notification>", StringComparison.Ordinal)
                && Wert("task-id", einsatz) is { } id2)
            {
                // A notification without a status tag counts as completed. A repeated task id
                // overwrites the earlier finish.
                scan.Finished[id2] = new Finish(
                    Wert("status", einsatz) ?? "completed",
                    wann ?? DateTimeOffset.UtcNow);
            }
        }
    }
}
