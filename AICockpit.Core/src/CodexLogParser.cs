using System.Text;
using System.Text.Json;

namespace AICockpit.Core;


/// <summary>
/// Liest, was das Codex-CLI in <c>%USERPROFILE%\.codex\sessions</c> hinterlässt.
///
/// Jede Zeile ist ein JSON-Ereignis; Ereignisse mit <c>rate_limits</c> tragen die
/// Limit-Fenster, den Plan und das Guthaben.
/// </summary>
public static class CodexLogParser
{
    /// <summary>Wie viele der jüngsten Tagesordner durchsucht werden.</summary>
    internal const int RecentDayFolders = 3;

    /// <summary>
    /// Holt Limits, Plan und Guthaben aus einer Zeile — <see langword="null"/> ohne Stand.
    /// </summary>
    public static CodexLimits? ParseLine(string line)
    {
        // The plain text check skips JSON parsing for the many lines that cannot hold a limit
        // state.
        if (line is null || !line.Contains("rate_limits", StringComparison.Ordinal)) return null;
        try
        {
            using var doc = JsonDocument.Parse(line, JsonOptionen.Lesen);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            var wurzel = doc.RootElement.Clone();
            if (!wurzel.TryGetProperty("payload", out var payload) || payload.ValueKind != JsonValueKind.Object) return null;
            if (!payload.TryGetProperty("rate_limits", out var grenzen) || grenzen.ValueKind != JsonValueKind.Object) return null;

            // A line without a readable timestamp is stamped with the current UTC time, so it
            // looks fresh.
            var stand = Iso8601.Date(Text(wurzel, "timestamp")) ?? DateTimeOffset.UtcNow;
            var fenster = new List<LimitWindow>();
            foreach (var name in new[] { "primary", "secondary" })
            {
                if (!grenzen.TryGetProperty(name, out var f) || f.ValueKind != JsonValueKind.Object) continue;
                // A window without a numeric used_percent is dropped entirely, not shown as zero.
                if (Bruch(f, "used_percent") is not { } prozent) continue;
                var minuten = Ganzzahl(f, "window_minutes");
                // The label comes from the window size, so a window of unknown size still gets a
                // readable name.
                fenster.Add(new LimitWindow(Label(minuten), prozent, Sekunden(f, "resets_at"), minuten));
            }

            string? guthaben = null;
            if (grenzen.TryGetProperty("credits", out var kredit) && kredit.ValueKind == JsonValueKind.Object)
            {
                // balance is taken only when it is a JSON string; a numeric balance leaves
                // guthaben null.
                guthaben = Text(kredit, "balance");
            }

            // Das 5-Stunden-Fenster und das Wochenfenster werden an ihrer Größe erkannt, nicht an
            // ihrer Position.
            return new CodexLimits(
                fenster.FirstOrDefault(w => w.WindowMinutes == Zeitmarke.FuenfStunden),
                fenster.FirstOrDefault(w => w.WindowMinutes == Zeitmarke.SiebenTage),
                Text(grenzen, "plan_type"),
                guthaben,
                stand,
                CodexSource.SessionLog);
        }
        catch (JsonException) { return null; }
    }

    /// <summary>Holt den letzten Stand aus den neuesten Rollout-Dateien.</summary>
    public static CodexLimits? LatestLimits(string sessionsRoot, int maxFiles = 12)
    {
        foreach (var datei in NewestRolloutFiles(sessionsRoot, maxFiles))
        {
            // Files that cannot be read or are empty are skipped, and the search moves on to the
            // next newest file.
            if (Tail(datei) is not { } ende) continue;
            // Endstück: der Anfang darf abgeschnitten sein. Die Zeilen gehen von hinten, der
            // jüngste Stand gewinnt.
            var zeilen = ende.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            // The cut-off first line, or one torn at a UTF-8 boundary, fails to parse and is
            // simply passed over.
            for (var i = zeilen.Length - 1; i >= 0; i--)
            {
                // The first hit from the end of the newest file ends the search; older files are
                // never read.
                if (ParseLine(zeilen[i]) is { } limits) return limits;
            }
        }
        return null;
    }

    /// <summary>Die letzten Bytes als Text. Laufende Protokolle wachsen am Ende; die erste Zeile
    /// des Auszugs kann abgeschnitten sein, und UTF-8 kann an der Schnittstelle reißen.</summary>
    internal static string? Tail(string datei, long bytes = 1_048_576)
    {
        try
        {
            // ReadWrite sharing lets the file be read while the CLI still has it open for writing.
            using var fs = new FileStream(datei, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var laenge = fs.Length;
            // Only the last megabyte is read. A 3 MB file is read from byte 2,097,152; a smaller
            // file is read from the start.
            fs.Seek(laenge > bytes ? laenge - bytes : 0, SeekOrigin.Begin);
            var puffer = new byte[Math.Min(laenge, bytes)];
            // A single Read may return fewer bytes than asked for; only the bytes actually read
            // are decoded.
            var gelesen = fs.Read(puffer, 0, puffer.Length);
            return gelesen > 0 ? Encoding.UTF8.GetString(puffer, 0, gelesen) : null;
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Die neuesten Rollout-Dateien nach Änderungszeit, höchstens <paramref name="limit"/>.
    /// </summary>
    /// <remarks>
    /// Zuerst werden nur die jüngsten Datumsordner gelesen; finden sich dort keine, wird der
    /// ganze Baum durchsucht.
    /// </remarks>
    internal static IReadOnlyList<string> NewestRolloutFiles(string root, int limit)
    {
        // The whole tree is searched only when the dated folders hold no rollout file, which keeps
        // the usual lookup down to a few folders.
        var datierte = DatedRolloutFiles(root);
        return (datierte.Count == 0 ? AllRolloutFiles(root) : datierte)
            .OrderByDescending(e => e.Item2)
            .Take(limit)
            .Select(e => e.Item1)
            .ToList();
    }

    /// <summary>Rollout-Dateien aus den <see cref="RecentDayFolders"/> jüngsten Tagesordnern.</summary>
    private static List<(string, DateTimeOffset)> DatedRolloutFiles(string root)
    {
        // sessions/YYYY/MM/DD/rollout-….jsonl. Nicht numerische Geschwister stören nicht.
        IReadOnlyList<string> NumerischeUnterordner(string ordner)
        {
            try
            {
                // Names sort as text and newest first, so folder 2025 comes before 2024.
                return Directory.GetDirectories(ordner)
                    .Where(p => Path.GetFileName(p) is { Length: > 0 } n && n.All(char.IsDigit))
                    .OrderByDescending(p => Path.GetFileName(p), StringComparer.Ordinal)
                    .ToList();
            }
            catch (IOException) { return new List<string>(); }
            catch (UnauthorizedAccessException) { return new List<string>(); }
        }

        var ordner = new List<string>();
        foreach (var jahr in NumerischeUnterordner(root))
        {
            foreach (var monat in NumerischeUnterordner(jahr))
            {
                ordner.AddRange(NumerischeUnterordner(monat));
                // A month can add more than RecentDayFolders days; Take trims the list below.
                if (ordner.Count >= RecentDayFolders) break;
            }
            if (ordner.Count >= RecentDayFolders) break;
        }

        // With no dated folders the result is empty, which makes the caller search the whole tree.
        if (ordner.Count == 0) return new List<(string, DateTimeOffset)>();
        var ergebnis = new List<(string, DateTimeOffset)>();
        foreach (var verzeichnis in ordner.Take(RecentDayFolders))
        {
            try
            {
                foreach (var datei in Directory.GetFileSystemEntries(verzeichnis))
                {
                    // Within the chosen days, files are ranked later by write time, not by name.
                    if (IsRollout(datei)) ergebnis.Add((datei, Mtime(datei)));
                }
            }
            catch (IOException) { /* Ein gelöschter Tag darf den Durchlauf nicht scheitern lassen. */ }
            catch (UnauthorizedAccessException) { /* Ein unlesbarer Ordner wird übersprungen. */ }
        }
        return ergebnis;
    }

    /// <summary>Der ganze Baum — Rückfall, wenn keine Datumsordner gefunden wurden.</summary>
    internal static List<(string, DateTimeOffset)> AllRolloutFiles(string root)
    {
        var ergebnis = new List<(string, DateTimeOffset)>();
        try
        {
            // Any error during enumeration ends the walk, and the files found up to then are kept.
            foreach (var datei in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
            {
                if (IsRollout(datei)) ergebnis.Add((datei, Mtime(datei)));
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return ergebnis;
    }

    private static bool IsRollout(string pfad)
    {
        var name = Path.GetFileName(pfad);
        // Both checks are case-sensitive, so ROLLOUT-x.JSONL is not a match.
        return name.StartsWith("rollout-", StringComparison.Ordinal)
            && Path.GetExtension(name).Equals(".jsonl", StringComparison.Ordinal);
    }

    private static DateTimeOffset Mtime(string pfad)
    {
        // A file that cannot be read sorts last instead of failing the whole listing.
        try { return new DateTimeOffset(File.GetLastWriteTimeUtc(pfad), TimeSpan.Zero); }
        catch (IOException) { return DateTimeOffset.MinValue; }
    }

    /// <summary>Beschriftung einer Fenstergröße in Minuten.</summary>
    internal static string Label(int? minutes) => minutes switch
    {
        Zeitmarke.FuenfStunden => "5 Stunden",
        Zeitmarke.SiebenTage => "7 Tage",
        { } n when n % 1440 == 0 => CoreTexte.FensterTage(n / 1440),
        { } n when n % 60 == 0 => CoreTexte.FensterStunden(n / 60),
        { } n => CoreTexte.FensterMinuten(n),
        null => "Fenster",
    };

    internal static DateTimeOffset? ParseTimestamp(string s) => Iso8601.Date(s);

    private static string? Text(JsonElement objekt, string name)
        => objekt.TryGetProperty(name, out var wert) && wert.ValueKind == JsonValueKind.String ? wert.GetString() : null;

    /// <summary>Eine JSON-Zahl als Fließkommazahl; alles andere ist
    /// <see langword="null"/>.</summary>
    private static double? Bruch(JsonElement objekt, string name)
        => objekt.TryGetProperty(name, out var wert) && wert.ValueKind == JsonValueKind.Number && wert.TryGetDouble(out var zahl)
            ? zahl : null;

    /// <summary>Eine JSON-Zahl als Ganzzahl; Nachkommastellen werden abgeschnitten, unbrauchbar
    /// sind Nicht-Zahlen und alles außerhalb des Umfangs von <see cref="int"/>.</summary>
    private static int? Ganzzahl(JsonElement objekt, string name)
    {
        if (!objekt.TryGetProperty(name, out var wert) || wert.ValueKind != JsonValueKind.Number) return null;
        if (wert.TryGetInt32(out var ganz)) return ganz;
        // Fractions are cut toward zero: 299.9 gives 299, which no longer matches the 5-hour
        // window.
        return wert.TryGetDouble(out var zahl) && zahl >= int.MinValue && zahl <= int.MaxValue ? (int)zahl : null;
    }

    /// <summary><c>resets_at</c> als Unix-Sekunden (UTC); auch Sekundenbrüche werden gelesen.</summary>
    private static DateTimeOffset? Sekunden(JsonElement objekt, string name)
    {
        if (!objekt.TryGetProperty(name, out var wert) || wert.ValueKind != JsonValueKind.Number) return null;
        // Whole seconds take the exact integer path; only fractional values go through double.
        if (wert.TryGetInt64(out var sek)) return DateTimeOffset.FromUnixTimeSeconds(sek);
        return wert.TryGetDouble(out var brueche) && double.IsFinite(brueche)
            ? DateTimeOffset.UnixEpoch.AddSeconds(brueche)
            : null;
    }
}
