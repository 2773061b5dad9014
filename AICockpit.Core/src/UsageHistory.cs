/*
 * Keeps a time series of usage readings for each named series, one JSON Lines file per series in a
 * history folder, plus an in-memory cache that is filled the first time a series is used. Record
 * loads the series and drops a reading that repeats the previous one too soon or carries an
 * earlier timestamp. It then appends the reading to the cache and the file, and sometimes rewrites
 * the file without entries older than the retention window. Samples, KnownSeries and RemoveAll
 * work on this state under one lock object, while StorageSize reads only the folder. The
 * constructor first converts a legacy cent-valued Anthropic file into the dollar series.
 */
using System.Globalization;
using System.Text.Json;

namespace AICockpit.Core;

/// <summary>
/// Speichert Verlaufswerte und dedupliziert Standwiederholungen je Reihe. JSON Lines: eine Datei je Reihe, eine Zeile je Messwert. <c>{"at":1778227701,"v":28.0}</c>. Reihen: <c>claude-5h</c>, <c>claude-7d</c>, <c>codex-5h</c>, <c>codex-7d</c>, <c>openai-total</c>, <c>openai-today</c>, <c>kimi-balance</c>, <c>anthropic-total-usd</c>, <c>openrouter-total</c>, <c>openrouter-today</c>, <c>xai-balance</c>, <c>copilot-requests</c>, <c>deepseek-balance</c>.
/// Wer die Dateien löscht, setzt den Verlauf zurück.
/// </summary>
public sealed class UsageHistory
{
    /// <summary>
    /// Folder holding one file named raw value plus .jsonl per series; the constructor creates it.
    /// </summary>
    private readonly string _verzeichnis;
    /// <summary>
    /// Retention window, 30 days by default: older samples are skipped when loading and dropped
    /// when trimming.
    /// </summary>
    private readonly TimeSpan _aufbewahrung;
    /// <summary>
    /// Minimum spacing used by the deduplication in Record, one minute by default.
    /// </summary>
    private readonly TimeSpan _mindestabstand;
    /// <summary>
    /// Per-series samples in time order after loading; read and changed only inside lock (_sperre).
    /// </summary>
    private readonly Dictionary<Series, List<UsageSample>> _cache = new();
    /// <summary>
    /// Marks a series as loaded before its file is read, so a series whose read failed stays empty
    /// and is not read again until RemoveAll clears this set.
    /// </summary>
    private readonly HashSet<Series> _geladen = new();
    private readonly object _sperre = new();

    /// <summary>Der Standardordner des Verlaufs.</summary>
    public static string StandardVerzeichnis => Ablageorte.Verlauf(null);

    public UsageHistory(string? verzeichnis = null, TimeSpan? aufbewahrung = null, TimeSpan? mindestabstand = null)
    {
        _verzeichnis = verzeichnis ?? StandardVerzeichnis;
        _aufbewahrung = aufbewahrung ?? TimeSpan.FromDays(30);
        _mindestabstand = mindestabstand ?? TimeSpan.FromMinutes(1);
        Directory.CreateDirectory(_verzeichnis);
        // Runs after the folder exists and before any series is loaded, so the first load of the
        // dollar series already sees converted data.
        AnthropicCentUebernehmen();
    }

    /// <summary>
    /// Converts each legacy line by dividing its value by 100 and keeping its timestamp:
    /// {"at":1778227701,"v":2850} becomes {"at":1778227701,"v":28.5}. Lines that Parse rejects are
    /// dropped. If no line parses, no dollar file is written, but the legacy file is still deleted.
    /// </summary>
    private void AnthropicCentUebernehmen()
    {
        string altePfad = DateiFuer("anthropic-total");
        if (!File.Exists(altePfad)) { return; }
        // Resolves to anthropic-total-usd.jsonl in the history folder.
        string neuePfad = Datei(UsageHistory.Series.AnthropicTotal);
        try
        {
            // Keine vorhandene Reihe in Dollar: die alten Cent-Zeilen werden umgerechnet, eine entstandene Reihe in Dollar bleibt unberührt.
            if (!File.Exists(neuePfad))
            {
                System.Text.StringBuilder puffer = new();
                foreach (string zeile in File.ReadAllText(altePfad, System.Text.Encoding.UTF8).Split('\n'))
                {
                    if (Parse(zeile) is UsageSample s)
                    {
                        puffer.Append("{\"at\":").Append(AtFeld(s.At)).Append(",\"v\":").Append(WertFeld(s.Value / 100.0)).Append("}\n");
                    }
                }
                if (puffer.Length > 0)
                {
                    // The content goes to a temporary file first, so the final name never holds a
                    // partly written series. With overwrite false, Move throws an IOException if
                    // the dollar file already exists; the catch below then leaves the legacy file
                    // in place.
                    string tmp = neuePfad + ".tmp";
                    File.WriteAllText(tmp, puffer.ToString(), System.Text.Encoding.UTF8);
                    File.Move(tmp, neuePfad, overwrite: false);
                }
            }
            // Im Erfolgsfall steht die Datei in Dollar bereit (gerettet oder gerade erst übernommen) oder ist verdrängt worden — die Cent-Reihe ist so oder so erledigt.
            File.Delete(altePfad);
        }
        catch (IOException ex)
        {
            // Die Cent-Datei bleibt liegen; der nächste Start versucht die Umstellung erneut.
            System.Diagnostics.Trace.WriteLine($"anthropic-total: Umstellung auf Dollar fehlgeschlagen — {ex.Message}");
        }
        catch (UnauthorizedAccessException ex)
        {
            System.Diagnostics.Trace.WriteLine($"anthropic-total: Umstellung verweigert — {ex.Message}");
        }
    }

    /// <summary>
    /// Hängt für einen Kreis einen Messwert an, verworfen bei Wiederholung und zu kurzem Abstand. Leiser Misserfolg.
    /// </summary>
    public bool Record(double value, Series series, DateTimeOffset? at = null)
    {
        // With no explicit time, the reading is stamped with the current UTC time.
        DateTimeOffset zeitpunkt = at ?? DateTimeOffset.UtcNow;
        lock (_sperre)
        {
            // Loading first means that after a restart, deduplication compares against the last
            // sample stored on disk.
            Laden(series);
            List<UsageSample> bisher;
            // The first sample of an empty series is always accepted.
            if (_cache.TryGetValue(series, out bisher) && bisher.Count > 0)
            {
                UsageSample letzter = bisher[^1];
                TimeSpan abstand = zeitpunkt - letzter.At;
                if (abstand < TimeSpan.Zero)
                {
                    // Die Uhr ist zurückgelaufen. Als Basis der Deduplikation unbrauchbar, die Ablaufprüfung lässt den Messwert aber zu: ein zukünftiger Zeitpunkt bliebe bis zur alten Messung sichtbar. Fehlender Wert ist besser als irreführender.
                    return false;
                }
                // With the default one minute, last sample 28.0 at t: 28.3 at t+30s is dropped
                // (change 0.3 < 0.5, gap < 1 min). 28.3 at t+2min is kept. 28.0 at t+4min is
                // dropped (no change, gap < 5 min), and 28.0 at t+6min is kept. A change of 0.5 or
                // more is kept at any gap.
                double delta = Math.Abs(value - letzter.Value);
                // Kleine Änderungen innerhalb des Mindestabstands gelten als Wiederholung.
                if (delta < 0.5 && abstand < _mindestabstand)
                {
                    return false;
                }
                // Praktisch unveränderte Werte werden über den fünffachen Mindestabstand zusammengefasst.
                if (delta < 0.0001 && abstand < _mindestabstand * 5)
                {
                    return false;
                }
            }
            List<UsageSample> liste;
            if (!_cache.TryGetValue(series, out liste))
            {
                liste = new List<UsageSample>();
                _cache[series] = liste;
            }
            // The cache is updated before the file write. If the append fails, that is only traced
            // and the method still returns true.
            liste.Add(new UsageSample(zeitpunkt, value));
            Anhaengen(value, series, zeitpunkt);
            // The trimming check runs after every accepted sample.
            KuerzenFallsNoetig(series);
            return true;
        }
    }

    /// <summary>Alle Messwerte einer Reihe, chronologisch. <paramref name="since"/> filtert (Standard: alle).</summary>
    public IReadOnlyList<UsageSample> Samples(Series series, DateTimeOffset? since = null)
    {
        // The lower bound is inclusive; with no bound, all cached samples are returned.
        DateTimeOffset grenze = since ?? DateTimeOffset.MinValue;
        lock (_sperre)
        {
            Laden(series);
            List<UsageSample> liste;
            IEnumerable<UsageSample> rohdaten = _cache.TryGetValue(series, out liste) ? liste : new List<UsageSample>();
            // ToList returns a new list, so callers can iterate it outside the lock and cannot
            // change the cache.
            return rohdaten.Where(s => s.At >= grenze).ToList();
        }
    }

    /// <summary>Die festen Reihen und alle gespeicherten Modellwochen-Reihen.</summary>
    public IReadOnlyList<Series> KnownSeries()
    {
        // Begins with the fixed series in their order, then adds each stored file name that is not
        // already listed and starts with a per-account model-week prefix; other names are ignored.
        List<Series> ergebnis = new(Series.Fixed);
        foreach (string name in GespeicherteNamen())
        {
            if (ergebnis.Any(s => s.RawValue == name)) { continue; }
            // Zwei is tried before Eins, and break stops at the first matching prefix, so a name
            // is added at most once.
            foreach (KontoKennung konto in new[] { KontoKennung.Zwei, KontoKennung.Eins })
            {
                string praefix = Series.ModellwochePrefix(konto);
                if (name.StartsWith(praefix, StringComparison.Ordinal))
                {
                    string rest = name.Substring(praefix.Length);
                    // The title is rebuilt from the slug, not from the original display name:
                    // "opus-4-1" becomes "Opus 4 1" even if the display name was "Opus 4.1".
                    string modellname = string.Join(" ", rest.Split('-').Select(Grossgeschrieben));
                    ergebnis.Add(new Series(name, Konto.Vorgabename(konto) + " · 7 Tage · " + modellname));
                    break;
                }
            }
        }
        return ergebnis;
    }

    /// <summary>Gross am Wortanfang, den Rest unverändert liegenlassen.</summary>
    private static string Grossgeschrieben(string teil)
    {
        // Empty parts, for example from a double hyphen in a file name, are returned unchanged.
        if (teil.Length == 0) { return teil; }
        char kopf = char.ToUpperInvariant(teil[0]);
        return kopf + teil.Substring(1);
    }

    /// <summary>Löscht alle Verlaufsdateien.</summary>
    public void RemoveAll()
    {
        // Deletes every .jsonl file in the folder, not only known series. A failure is traced per
        // file and the loop continues. The cache and the loaded set are cleared anyway, so the
        // next access rereads whatever files remain.
        lock (_sperre)
        {
            foreach (string name in GespeicherteNamen())
            {
                try
                {
                    File.Delete(DateiFuer(name));
                }
                catch (IOException ex)
                {
                    System.Diagnostics.Trace.WriteLine($"{name}: nicht löschbar — {ex.Message}");
                }
                catch (UnauthorizedAccessException ex)
                {
                    System.Diagnostics.Trace.WriteLine($"{name}: Löschen verweigert — {ex.Message}");
                }
            }
            _cache.Clear();
            _geladen.Clear();
        }
    }

    /// <summary>Beanspruchter Platz der Verlaufsdateien in Byte.</summary>
    public long StorageSize()
    {
        // Counts only .jsonl files. It takes no lock and reads sizes straight from disk.
        long summe = 0;
        foreach (string name in GespeicherteNamen())
        {
            try
            {
                summe += new FileInfo(DateiFuer(name)).Length;
            }
            catch (IOException ex)
            {
                System.Diagnostics.Trace.WriteLine($"{name}: Grösse nicht ermittelbar — {ex.Message}");
            }
            catch (UnauthorizedAccessException ex)
            {
                System.Diagnostics.Trace.WriteLine($"{name}: Grösse nicht lesbar — {ex.Message}");
            }
        }
        return summe;
    }

    private IReadOnlyList<string> GespeicherteNamen()
    {
        // The folder can disappear after construction; in that case there are no names.
        if (!Directory.Exists(_verzeichnis)) { return Array.Empty<string>(); }
        // Returns bare series names, e.g. claude-5h.jsonl yields claude-5h; temporary .tmp files
        // are not matched.
        return Directory.GetFiles(_verzeichnis, "*.jsonl")
            .Select(Path.GetFileNameWithoutExtension)
            .Where(n => !string.IsNullOrEmpty(n))
            .Select(n => n!)
            .ToList();
    }

    private string Datei(Series series) => DateiFuer(series.RawValue);

    private string DateiFuer(string rawValue) => Path.Combine(_verzeichnis, rawValue + ".jsonl");

    private void Laden(Series series)
    {
        // HashSet.Add returns false when the series was already marked, which makes this a no-op
        // after the first call.
        if (!_geladen.Add(series)) { return; }
        // The cutoff is taken from the clock at load time.
        DateTimeOffset grenze = DateTimeOffset.UtcNow - _aufbewahrung;
        string pfad = Datei(series);
        if (!File.Exists(pfad))
        {
            _cache[series] = new List<UsageSample>();
            return;
        }
        // Ungültige Bytes werden ersetzt (U+FFFD), statt die ganze Datei unlesbar zu machen.
        string inhalt;
        try
        {
            inhalt = File.ReadAllText(pfad, System.Text.Encoding.UTF8);
        }
        catch (IOException ex)
        {
            System.Diagnostics.Trace.WriteLine($"{series.RawValue}: Datei nicht lesbar — {ex.Message}");
            _cache[series] = new List<UsageSample>();
            return;
        }
        catch (UnauthorizedAccessException ex)
        {
            System.Diagnostics.Trace.WriteLine($"{series.RawValue}: Lesezugriff verweigert — {ex.Message}");
            _cache[series] = new List<UsageSample>();
            return;
        }
        int zeilen = 0;
        int verworfen = 0;
        List<UsageSample> geparst = new();
        // The empty piece after the final newline is skipped by the length check. A trailing
        // carriage return does no harm, because number scanning stops at the first non-number
        // character.
        foreach (string zeile in inhalt.Split('\n'))
        {
            if (zeile.Length == 0) { continue; }
            zeilen++;
            UsageSample? parsed = Parse(zeile);
            if (parsed is null)
            {
                verworfen++;
                continue;
            }
            if (parsed.Value.At < grenze) { continue; }
            geparst.Add(parsed.Value);
        }
        // Lines can be out of order in the file; Record and trimming rely on the last element
        // being the newest and the first the oldest.
        geparst.Sort((a, b) => a.At.CompareTo(b.At));
        _cache[series] = geparst;
        // Nonempty lines that parsed but fell before the cutoff: for example, 10 lines with 2
        // unreadable and 5 kept gives 3 expired.
        int liegenblieben = zeilen - verworfen - geparst.Count;
        if (liegenblieben > 0)
        {
            System.Diagnostics.Trace.WriteLine($"{series.RawValue}: {liegenblieben} von {zeilen} Zeilen ausserhalb der Aufbewahrung");
        }
        if (verworfen > 0)
        {
            System.Diagnostics.Trace.WriteLine($"{series.RawValue}: {verworfen} von {zeilen} Zeilen nicht auswertbar");
        }
    }

    /// <summary>Liest eine Zeile des Verlaufs; <c>at</c> in Sekunden seit 1970.</summary>
    internal static UsageSample? Parse(string zeile)
    {
        // The keys are found anywhere in the line, in either order, and other fields are ignored;
        // a space after the colon is allowed, but a space before it is not.
        string? atText = ZahlNach("\"at\":", zeile);
        string? vText = ZahlNach("\"v\":", zeile);
        if (atText is null || vText is null) { return null; }
        if (!double.TryParse(atText, NumberStyles.Float, CultureInfo.InvariantCulture, out double atSekunden)) { return null; }
        if (!double.TryParse(vText, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)) { return null; }
        // Fractional seconds become whole milliseconds, rounded away from zero: 1778227701.2345 s
        // gives 1778227701234.5, which rounds to 1778227701235 ms.
        double atMillis = Math.Round(atSekunden * 1000, MidpointRounding.AwayFromZero);
        // A value such as 1e400 parses as infinity and fails this range check, so the cast to long
        // below stays in range.
        if (!(atMillis >= DateTimeOffset.MinValue.ToUnixTimeMilliseconds() && atMillis <= DateTimeOffset.MaxValue.ToUnixTimeMilliseconds())) { return null; }
        DateTimeOffset zeitpunkt = DateTimeOffset.FromUnixTimeMilliseconds((long)atMillis);
        return new UsageSample(zeitpunkt, v);
    }

    /// <summary>
    /// Returns the run of digits, signs, dots and exponent letters after the key, skipping leading
    /// spaces; for {"at": 17.5,"v":-3e2} and key "v" it returns "-3e2". A malformed run such as 1-2
    /// is returned as is and rejected later by double.TryParse. It returns null if the key is
    /// missing or no number character follows.
    /// </summary>
    private static string? ZahlNach(string schluessel, string zeile)
    {
        int start = zeile.IndexOf(schluessel, StringComparison.Ordinal);
        if (start < 0) { return null; }
        int i = start + schluessel.Length;
        while (i < zeile.Length && zeile[i] == ' ') { i++; }
        int ende = i;
        while (ende < zeile.Length && IstZahlZeichen(zeile[ende])) { ende++; }
        return ende <= i ? null : zeile[i..ende];
    }

    private static bool IstZahlZeichen(char zeichen) => char.IsDigit(zeichen) || zeichen is '+' or '-' or '.' or 'E' or 'e';

    private void Anhaengen(double value, Series series, DateTimeOffset zeitpunkt)
    {
        string pfad = Datei(series);
        // Only an existing file can be a link. ResolveLinkTarget returns null for a regular file,
        // and then the check is skipped.
        if (File.Exists(pfad))
        {
            // Ist die Datei ein Verweis, wird nur geschrieben, wenn das Ziel im Verlaufsordner liegt.
            FileSystemInfo? verweis = File.ResolveLinkTarget(pfad, returnFinalTarget: true);
            if (verweis is not null)
            {
                string history = Path.TrimEndingDirectorySeparator(Path.GetFullPath(_verzeichnis));
                string? ziel = Path.GetDirectoryName(Path.GetFullPath(verweis.FullName));
                if (ziel is null)
                {
                    // Eine Ziel-Zeichenfolge ohne Elternordner, etwa die Wurzel: der Weg ist nicht zu beurteilen, geschrieben wird nicht.
                    System.Diagnostics.Trace.WriteLine($"{series.RawValue}: Verweisziel hat keinen Elternordner — nicht geschrieben");
                    return;
                }
                // Compares the final target's parent folder with the full history folder path,
                // ignoring case and trailing separators.
                if (!string.Equals(Path.TrimEndingDirectorySeparator(ziel), history, StringComparison.OrdinalIgnoreCase))
                {
                    System.Diagnostics.Trace.WriteLine($"{series.RawValue}: Verweisziel liegt ausserhalb des Verlaufsordners — nicht geschrieben");
                    return;
                }
            }
        }
        // Uses the same format Parse reads: 1778227701000 ms and 28.0 become
        // {"at":1778227701,"v":28}.
        string zeile = $"{{\"at\":{AtFeld(zeitpunkt)},\"v\":{WertFeld(value)}}}\n";
        try
        {
            using FileStream stream = new(pfad, FileMode.Append, FileAccess.Write, FileShare.Read);
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(zeile);
            stream.Write(bytes, 0, bytes.Length);
        }
        catch (IOException ex)
        {
            System.Diagnostics.Trace.WriteLine($"{series.RawValue}: Messwert nicht angehängt — {ex.Message}");
        }
        catch (UnauthorizedAccessException ex)
        {
            System.Diagnostics.Trace.WriteLine($"{series.RawValue}: Schreibzugriff verweigert — {ex.Message}");
        }
    }

    /// <summary>
    /// Rewrites only when more than 200 samples are cached and the oldest one is outside retention.
    /// Between rewrites the file keeps growing by appends.
    /// </summary>
    private void KuerzenFallsNoetig(Series series)
    {
        List<UsageSample> liste;
        if (!_cache.TryGetValue(series, out liste) || liste.Count <= 200) { return; }
        // Erst ab 200 Einträgen und nur wenn der älteste ausserhalb der Aufbewahrung liegt, wird die Datei neu geschrieben.
        DateTimeOffset grenze = DateTimeOffset.UtcNow - _aufbewahrung;
        if (liste.Count == 0 || liste[0].At >= grenze) { return; } // nicht alt genug
        // For example, 250 cached samples of which 30 are expired leaves 220 to write.
        List<UsageSample> gekuerzt = liste.Where(s => s.At >= grenze).ToList();
        // The cache is replaced before the write. If the write fails, the file keeps the expired
        // lines, and Laden skips them by the cutoff on the next load.
        _cache[series] = gekuerzt;
        System.Text.StringBuilder inhalt = new();
        foreach (UsageSample s in gekuerzt)
        {
            inhalt.Append("{\"at\":").Append(AtFeld(s.At)).Append(",\"v\":").Append(WertFeld(s.Value)).Append("}\n");
        }
        string pfad = Datei(series);
        string tmp = pfad + ".tmp";
        try
        {
            File.WriteAllText(tmp, inhalt.ToString(), System.Text.Encoding.UTF8);
            // Replaces the series file with the fully written temporary file in one move.
            File.Move(tmp, pfad, overwrite: true);
        }
        catch (IOException ex)
        {
            System.Diagnostics.Trace.WriteLine($"{series.RawValue}: Kürzen fehlgeschlagen — {ex.Message}");
        }
        catch (UnauthorizedAccessException ex)
        {
            System.Diagnostics.Trace.WriteLine($"{series.RawValue}: Kürzen verweigert — {ex.Message}");
        }
    }

    /// <summary>
    /// Seconds with millisecond precision: 1778227701234 ms gives "1778227701.234", which Parse
    /// turns back into the same millisecond.
    /// </summary>
    private static string AtFeld(DateTimeOffset zeitpunkt) => (zeitpunkt.ToUnixTimeMilliseconds() / 1000.0).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator whatever the system locale.
    /// </summary>
    private static string WertFeld(double value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>Bezeichnung einer Reihe. Die Datei heisst <c>&lt;RawValue&gt;.jsonl</c>.</summary>
    public readonly struct Series : IEquatable<Series>
    {
        /// <summary>
        /// Raw name of the legacy cent-valued file.
        /// </summary>
        internal const string AnthropicTotalCent = "anthropic-total";

        public static readonly Series ClaudeFiveHour = new("claude-5h", "Claude · 5 Stunden");
        public static readonly Series ClaudeWeekly = new("claude-7d", "Claude · 7 Tage");
        public static readonly Series CodexFiveHour = new("codex-5h", "ChatGPT · 5 Stunden");
        public static readonly Series CodexWeekly = new("codex-7d", "ChatGPT · 7 Tage");
        public static readonly Series OpenAiTotal = new("openai-total", "OpenAI · gesamt");
        public static readonly Series OpenAiToday = new("openai-today", "OpenAI · heute");
        public static readonly Series KimiBalance = new("kimi-balance", "Kimi · Guthaben");
        // Dollar, bewusst nicht <c>anthropic-total</c>: die alte Datei liegt in Cent.
        public static readonly Series AnthropicTotal = new("anthropic-total-usd", "Anthropic-API · gesamt");
        public static readonly Series OpenRouterTotal = new("openrouter-total", "OpenRouter · gesamt");
        public static readonly Series OpenRouterToday = new("openrouter-today", "OpenRouter · heute");
        public static readonly Series XaiBalance = new("xai-balance", "Grok · Guthaben");
        public static readonly Series CopilotAnfragen = new("copilot-requests", "Copilot · Premium-Anfragen");
        public static readonly Series DeepSeekBalance = new("deepseek-balance", "DeepSeek · Guthaben");

        /// <summary>Die fest vergebenen Reihen in fester Reihenfolge.</summary>
        public static readonly IReadOnlyList<Series> Fixed =
        [
            ClaudeFuenfStunden(KontoKennung.Eins), ClaudeWoche(KontoKennung.Eins),
            ClaudeFuenfStunden(KontoKennung.Zwei), ClaudeWoche(KontoKennung.Zwei),
            CodexFiveHour, CodexWeekly, OpenAiTotal, OpenAiToday, KimiBalance, AnthropicTotal, OpenRouterTotal, OpenRouterToday, XaiBalance, CopilotAnfragen, DeepSeekBalance,
        ];

        /// <summary>
        /// Identifies the series and forms its file name; it is also the only input to equality.
        /// </summary>
        public string RawValue { get; }
        public string Title { get; }

        public Series(string rawValue, string title) { RawValue = rawValue; Title = title; }

        /// <summary>
        /// Equality ignores Title, so the cache dictionary and KnownSeries match series by file
        /// name alone.
        /// </summary>
        public bool Equals(Series other) => RawValue == other.RawValue;
        public override bool Equals(object? obj) => obj is Series other && Equals(other);
        /// <summary>
        /// Ordinal hashing matches the ordinal string equality used in Equals.
        /// </summary>
        public override int GetHashCode() => RawValue.GetHashCode(StringComparison.Ordinal);
        public static bool operator ==(Series left, Series right) => left.Equals(right);
        public static bool operator !=(Series left, Series right) => !left.Equals(right);

        /// <summary>5-Stunden-Kreis.</summary>
        public static Series ClaudeFuenfStunden(KontoKennung konto) => new(Konto.Kennung(konto) + "-5h", Konto.Vorgabename(konto) + " · 5 Stunden");

        /// <summary>Woche-Kreis (7 Tage).</summary>
        public static Series ClaudeWoche(KontoKennung konto) => new(Konto.Kennung(konto) + "-7d", Konto.Vorgabename(konto) + " · 7 Tage");

        /// <summary>
        /// KnownSeries compares stored names only with ModellwochePrefix, not with this constant.
        /// </summary>
        public const string ClaudeModelWeekPrefix = "claude-7d-";
        public static string ModellwochePrefix(KontoKennung konto) => Konto.Kennung(konto) + "-7d-";

        /// <summary>
        /// Returns null when the display name has no ASCII letter or digit, since Slug then yields
        /// null.
        /// </summary>
        public static Series? Modellwoche(KontoKennung konto, string displayName)
        {
            string? name = Slug(displayName);
            return name is null ? null : new Series(ModellwochePrefix(konto) + name, Konto.Vorgabename(konto) + " · 7 Tage · " + displayName);
        }

        /// <summary>Modellwochen-Reihe ohne Konto, mit dem festen Präfix <c>claude-7d-</c>.</summary>
        public static Series? ClaudeModelWeek(string displayName)
        {
            string? name = Slug(displayName);
            return name is null ? null : new Series(ClaudeModelWeekPrefix + name, "Claude · 7 Tage · " + displayName);
        }

        /// <summary>Einheitlich klein geschrieben (Dateiname), Leerzeichen und andere Zeichen als Bindestrich, bis 40 Zeichen. Wer diesen Slug ändert, verwaist jeden Modellkreis-Verlauf im Benutzerordner. Übernommen werden nur ASCII-Buchstaben und Ziffern.</summary>
        internal static string? Slug(string name)
        {
            // Example: "Claude Sonnet 4.5 (Beta)" gives the parts claude, sonnet, 4, 5, beta and
            // the result "claude-sonnet-4-5-beta". A non-ASCII letter splits a word: "Über" gives
            // "ber".
            List<string> teile = new();
            System.Text.StringBuilder puffer = new();
            foreach (char zeichen in name.ToLowerInvariant())
            {
                bool ascii = zeichen < 128;
                if (ascii && (char.IsLetter(zeichen) || char.IsDigit(zeichen)))
                {
                    puffer.Append(zeichen);
                    continue;
                }
                if (puffer.Length > 0)
                {
                    teile.Add(puffer.ToString());
                    puffer.Clear();
                }
            }
            if (puffer.Length > 0)
            {
                teile.Add(puffer.ToString());
            }
            string ergebnis = string.Join("-", teile);
            // Cutting at 40 characters can leave a trailing hyphen, which the loop strips. The
            // result is therefore at most 40 characters, with no hyphen at either end and no
            // double hyphen.
            if (ergebnis.Length > 40) { ergebnis = ergebnis.Substring(0, 40); }
            while (ergebnis.EndsWith('-')) { ergebnis = ergebnis.Substring(0, ergebnis.Length - 1); }
            return ergebnis.Length == 0 ? null : ergebnis;
        }
    }
}
