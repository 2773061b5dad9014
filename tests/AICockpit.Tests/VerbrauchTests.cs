/*
 * Checks that usage collection attributes limit-window points to projects. GesammeltAsync writes
 * two Claude transcripts and one Codex rollout file into a temporary home. It gives the collector
 * two Claude five-hour measurements, refreshes it and returns the result weighted by raw tokens.
 * The tests then read that result through per-source views, HTML and CSV reports (plain and
 * anonymized), and a full delete. A separate test checks where the year-to-date range starts in a
 * fixed-offset time zone.
 */
using System.Globalization;
using AICockpit.Core;
using AICockpit.Core.Verbrauch;
using AICockpit.Oberflaeche.Modell;

namespace AICockpit.Tests;

public sealed class VerbrauchTests : IDisposable
{
    private readonly string _home = Directory.CreateTempSubdirectory("verbrauch-").FullName;

    // Drei volle Stunden zurück: die Antworten, die Züge und beide Messungen liegen darin.
    private static readonly DateTimeOffset T0 = UtcStunde.Beginn(UtcStunde.Index(DateTimeOffset.UtcNow) - 3);

    public void Dispose() => Directory.Delete(_home, true);

    /// <summary>
    /// ISO-8601 UTC with milliseconds and Z, formatted with the invariant culture so the timestamps
    /// do not depend on the machine's culture.
    /// </summary>
    private static string Zeit(DateTimeOffset t) => t.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);

    /// <summary>
    /// Backslashes are doubled because the path is embedded inside a JSON string literal.
    /// </summary>
    private string Cwd(string projekt) => Path.Combine(_home, projekt).Replace("\\", "\\\\");

    /// <summary>Eine Claude-Sitzung: eine Antwort mit so vielen Ausgabe-Tokens.</summary>
    private void Transkript(string projekt, string sitzung, DateTimeOffset zeit, int ausgabe)
    {
        // The project folder name is the project prefixed with a dash, under the Claude projects
        // directory that is passed to the collector.
        var ordner = Directory.CreateDirectory(Path.Combine(_home, ".claude", "projects", "-" + projekt)).FullName;
        // A user line one minute before the reply, then an assistant line with a message id, a
        // model and usage carrying only output tokens.
        File.WriteAllText(Path.Combine(ordner, sitzung + ".jsonl"),
            $"{{\"type\":\"user\",\"cwd\":\"{Cwd(projekt)}\",\"sessionId\":\"{sitzung}\",\"timestamp\":\"{Zeit(zeit.AddMinutes(-1))}\"}}\n" +
            $"{{\"type\":\"assistant\",\"cwd\":\"{Cwd(projekt)}\",\"sessionId\":\"{sitzung}\",\"timestamp\":\"{Zeit(zeit)}\"," +
            $"\"message\":{{\"id\":\"msg-{sitzung}\",\"model\":\"claude-sonnet-4-5\",\"usage\":{{\"input_tokens\":0,\"output_tokens\":{ausgabe}}}}}}}\n");
    }

    /// <summary>Ein Codex-Zug mit Gesamtsumme und dem belegten Anteil des 5h-Fensters.</summary>
    private static string Zug(DateTimeOffset t, int summe, int prozent) =>
        $"{{\"timestamp\":\"{Zeit(t)}\",\"type\":\"event_msg\",\"payload\":{{\"type\":\"token_count\",\"info\":{{" +
        $"\"total_token_usage\":{{\"input_tokens\":{summe},\"output_tokens\":{summe},\"total_tokens\":{2 * summe}}}," +
        "\"last_token_usage\":{\"input_tokens\":500,\"output_tokens\":500,\"total_tokens\":1000}}," +
        $"\"rate_limits\":{{\"primary\":{{\"used_percent\":{prozent},\"window_minutes\":300,\"resets_at\":{T0.AddHours(4).ToUnixTimeSeconds()}}}}}}}}}\n";

    /// <summary>
    /// Kranich und Reiher arbeiten mit Claude (3000 und 1000 Tokens), Reiher dazu mit Codex; das 5h-Fenster
    /// von Claude steigt in der Stunde von 10 auf 30 %, das von Codex von 5 auf 9 %.
    /// </summary>
    private async Task<(VerbrauchsSammler Sammler, ZuordnungsErgebnis Ergebnis)> GesammeltAsync()
    {
        // Both replies fall between T0 and the second measurement, in a ratio of 3000 to 1000.
        Transkript("kranich", "s1", T0.AddMinutes(10), 3000);
        Transkript("reiher", "s2", T0.AddMinutes(20), 1000);
        var codex = Directory.CreateDirectory(Path.Combine(_home, ".codex", "sessions", "2026", "01", "01")).FullName;
        // The turn_context line binds the following turns to reiher's working directory; the two
        // turns raise Codex's five-hour share from 5 to 9 %.
        File.WriteAllText(Path.Combine(codex, "rollout-2026-01-01T00-00-00-0199a0b1-2c3d-7e4f-8a9b-0c1d2e3f4a5b.jsonl"),
            $"{{\"timestamp\":\"{Zeit(T0)}\",\"type\":\"turn_context\",\"payload\":{{\"cwd\":\"{Cwd("reiher")}\",\"model\":\"gpt-5-codex\"}}}}\n" +
            Zug(T0.AddMinutes(30), 500, 5) + Zug(T0.AddMinutes(40), 1000, 9));

        // The demo callback returns false, so the collector reads the real files written above
        // instead of demo data.
        var sammler = new VerbrauchsSammler(Path.Combine(_home, "daten"), Path.Combine(_home, "verbrauch.json"), _home,
            Path.Combine(_home, ".claude", "projects"), Path.Combine(_home, ".codex"), demo: () => false);
        var reset = T0.AddHours(4);
        // 10 % at T0 and 30 % an hour later add 20 points to Claude's five-hour window, which are
        // split among the projects.
        sammler.NimmMessung(new ClaudeLimits(new LimitWindow("5h", 10, reset), null, T0));
        sammler.NimmMessung(new ClaudeLimits(new LimitWindow("5h", 30, reset), null, T0.AddHours(1)));
        Assert.True(await sammler.AktualisiereAsync());
        // Weighting by raw tokens is what makes the 3 : 1 split in the tests exact.
        return (sammler, await sammler.ZuordnungAsync(Gewicht.RohTokens, null));
    }

    [Fact]
    public async Task Sammler_teilt_die_Limits_auf_die_Projekte()
    {
        var (sammler, ergebnis) = await GesammeltAsync();
        using var _ = sammler;

        // Die 20 Punkte von Claude nach rohen Tokens 3 : 1, die 4 Punkte von Codex ganz an den Zug.
        var claude = new VerbrauchsAnsicht(ergebnis, Zeitraum.Tage7, VerbrauchsAnsicht.Quellen.Claude, false,
            DateTimeOffset.UtcNow, TimeZoneInfo.Utc);
        var anteile = claude.Zeilen().ToDictionary(z => z.Name, z => z.Anteil5h);
        // 20 × 3000 / 4000 = 15 for kranich and 20 × 1000 / 4000 = 5 for reiher.
        Assert.Equal(15, anteile["kranich"]!.Value, 6);
        Assert.Equal(5, anteile["reiher"]!.Value, 6);
        // Nach rohen Tokens verteilt, zählen auch die Säulen Tokens.
        Assert.Equal(4000, claude.StundenBalken().Sum(b => b.Wert));
        var codex = new VerbrauchsAnsicht(ergebnis, Zeitraum.Tage7, VerbrauchsAnsicht.Quellen.Codex, false,
            DateTimeOffset.UtcNow, TimeZoneInfo.Utc).Zeilen().Single();
        // 9 − 5 = 4 points, and reiher is the only project with Codex turns.
        Assert.Equal(("reiher", 4d), (codex.Name, codex.Anteil5h!.Value));
    }

    [Fact]
    public async Task Berichte_tragen_die_Projekte_und_anonymisiert_nicht_ihre_Namen()
    {
        var (sammler, ergebnis) = await GesammeltAsync();
        using var _ = sammler;

        // Each pass checks both the HTML and the CSV report.
        foreach (var anonym in new[] { false, true })
        {
            var eingabe = new VerbrauchsBericht.Eingabe(ergebnis, DateTimeOffset.UtcNow, TimeZoneInfo.Utc, BerichtSprache.En, anonym);
            var csv = VerbrauchsBericht.Csv(eingabe);
            foreach (var bericht in new[] { VerbrauchsBericht.Html(eingabe), csv })
            {
                Assert.Equal(!anonym, bericht.Contains("kranich", StringComparison.Ordinal));
                Assert.Equal(!anonym, bericht.Contains("reiher", StringComparison.Ordinal));
                // Anonymized reports label projects "AI Project n"; with two projects, "AI Project
                // 2" appears only when anonymizing.
                Assert.Equal(anonym, bericht.Contains("AI Project 2", StringComparison.Ordinal));
            }
            // Die CSV-Zeile des Projekts trägt seinen Anteil am 5h-Fenster.
            var kranich = anonym ? "AI Project 1" : "kranich";
            // The CSV is semicolon-separated with source and project columns, and the share is
            // written with four decimals and a dot.
            Assert.Contains(csv.Split('\n'), z => z.Contains($";claude;{kranich};", StringComparison.Ordinal)
                && z.Contains(";15.0000;", StringComparison.Ordinal));
        }
    }

    [Fact]
    public async Task Loeschen_leert_das_Archiv()
    {
        var (sammler, ergebnis) = await GesammeltAsync();
        using var _ = sammler;
        // Without this precondition, an empty result after the delete would prove nothing.
        Assert.NotEmpty(ergebnis.Posten);

        await sammler.LoescheAllesAsync();

        // The delete is checked with a different weighting, so an emptied store is the only
        // explanation for the empty result.
        Assert.Empty((await sammler.ZuordnungAsync(Gewicht.Gegenwert, null)).Posten);
        // The store's reported size drops to zero, so the delete also clears the collector's data
        // on disk.
        Assert.Equal(0, sammler.Info!.GroesseBytes);
    }

    [Fact]
    public void Jahr_bisher_beginnt_am_ersten_Januar_der_Zeitzone()
    {
        // A fixed offset with no daylight-saving rules keeps the year boundary at exactly one
        // hour.
        var zone = TimeZoneInfo.CreateCustomTimeZone("UTC+01", TimeSpan.FromHours(1), "UTC+01", "UTC+01");
        // Silvester 23:30 UTC ist in der Zone schon Neujahr: das neue Jahr hat begonnen.
        Assert.Equal(new DateTimeOffset(2027, 1, 1, 0, 0, 0, TimeSpan.FromHours(1)),
            Zeitraum.JahrBisher.Beginn(new DateTimeOffset(2026, 12, 31, 23, 30, 0, TimeSpan.Zero), zone));

        // Am 1. März stehen die Säulen vom 1. Januar an, 60 Tage bis heute.
        var raster = new VerbrauchsAnsicht(new ZuordnungsErgebnis(), Zeitraum.JahrBisher, VerbrauchsAnsicht.Quellen.Claude,
            false, new DateTimeOffset(2026, 3, 1, 12, 0, 0, TimeSpan.Zero), zone).Saeulen([]);
        // January 31 + February 28 (2026 is no leap year) + March 1 = 60 days.
        Assert.Equal((new DateTime(2026, 1, 1), 60), (raster.StartTag, raster.Anzahl));
    }
}
