/*
 * Checks when Hinweisdienst raises notifications. It watches a card model, receives the time from
 * a clock the test moves on, and sends what it finds to a recording IMelder. A Kimi card with a
 * 1000-unit quota is fetched again after each change to its usage: the first reading is taken
 * silently, and each threshold must produce one notification. A separate test writes a Claude
 * transcript and checks that a session that turns to waiting is reported once, however often it is
 * fetched again.
 */
using AICockpit.Core;
using AICockpit.Core.Abstractions;
using AICockpit.Oberflaeche.Modell;
using AICockpit.Platform;

namespace AICockpit.Tests;

public sealed class HinweisdienstTests : IDisposable
{
    private readonly string _home = Directory.CreateTempSubdirectory("hinweise-").FullName;
    private readonly Melder _melder = new();
    private readonly Einstellungen _einstellungen = new();
    /// <summary>
    /// Injected as a function, so the service sees the time the test sets.
    /// </summary>
    private DateTimeOffset _jetzt = DateTimeOffset.UtcNow;

    public void Dispose() => Directory.Delete(_home, true);

    /// <summary>Hält die Mitteilungen fest, statt sie am Symbol zu zeigen.</summary>
    private sealed class Melder : IMelder
    {
        public List<(string Titel, string Text, bool Dringend)> Mitteilungen { get; } = [];

        public void Melden(string titel, string text, bool dringend) => Mitteilungen.Add((titel, text, dringend));
    }

    /// <summary>Die Kimi-Karte mit einem Coding-Kontingent von 1000, dessen Verbrauch der Test vorgibt.</summary>
    private (KimiModell Karte, Action<int> Verbraucht) Kimikarte()
    {
        var ablage = new InMemoryCredentialStore();
        ablage.Write("token", "kimi-coding-token");
        // Captured by both the response and the returned setter, so each fetch answers with the
        // value set last.
        var verbraucht = 0;
        var netz = new HttpClient(new AntwortHandler(_ => AntwortHandler.Json(
            $$"""{"limit":1000,"remaining":{{1000 - verbraucht}}}""")));
        return (new KimiModell(ablage, _einstellungen, netz), wert => verbraucht = wert);
    }

    private async Task<int> AnstiegMeldenAsync(int[]? werte = null)
    {
        var (karte, verbraucht) = Kimikarte();
        using var dienst = new Hinweisdienst(_einstellungen, _melder, () => _jetzt);
        dienst.Beobachten(karte);

        // The first state is taken silently; then 80 % crosses warn (75), 95 % critical (90).
        foreach (var wert in werte ?? [500, 800, 950, 960])
        {
            verbraucht(wert);
            await Kartenabruf.AbrufenAsync(karte);
            // Eleven minutes pass between fetches on the injected clock.
            _jetzt += TimeSpan.FromMinutes(11);
        }
        return _melder.Mitteilungen.Count;
    }

    [Fact]
    public async Task LimitMeldetWarnungUndKritischJeEinmal()
    {
        await AnstiegMeldenAsync();

        // 50 % is silent; 80 % gives one non-urgent warning, 95 % one urgent critical notice, and
        // 96 % nothing new.
        Assert.Equal([false, true], _melder.Mitteilungen.Select(m => m.Dringend));
    }

    [Fact]
    public async Task OhneHinweiseKeineMitteilung()
    {
        _einstellungen.NotifyEnabled = false;

        Assert.Equal(0, await AnstiegMeldenAsync());
    }

    [Fact]
    public async Task VerbleibendAnzeigeMisstUngerundetWieVerbraucht()
    {
        // The display shows remaining percent, while notifications still use the used share.
        _einstellungen.ProzentAnzeige = ProzentAnzeigeRegel.RohwertVerbleibend;

        // 74.6 % used shows as 25 % left, yet stays under the warning at 75 %.
        Assert.Equal(0, await AnstiegMeldenAsync([500, 746]));
    }

    [Fact]
    public async Task WartendeSitzungMeldetEinmal()
    {
        var karte = new SitzungenModell(_einstellungen, new PathProvider(_home, Path.Combine(_home, "appdata")));
        using var dienst = new Hinweisdienst(_einstellungen, _melder, () => _jetzt);
        dienst.Beobachten(karte);
        // The transcript sits under .claude/projects in the temporary home.
        var transkript = Path.Combine(_home, ".claude", "projects", "-home-x-demo", "s1.jsonl");
        Directory.CreateDirectory(Path.GetDirectoryName(transkript)!);
        // Writes a single user line with a timestamp the given number of seconds in the past.
        void Schreiben(int sekundenHer) => File.WriteAllText(transkript, $$$"""
            {"type":"user","timestamp":"{{{DateTimeOffset.UtcNow.AddSeconds(-sekundenHer):o}}}","cwd":"/home/x/demo","message":{"role":"user","content":"los"}}

            """);

        // Working first, then waiting: a user line older than the idle span of 180 s.
        Schreiben(10);
        await Kartenabruf.AbrufenAsync(karte);
        Schreiben(300);
        // The line is now 300 seconds old, so the session turns to waiting.
        await Kartenabruf.AbrufenAsync(karte);
        // A second fetch while still waiting must not add a notification.
        await Kartenabruf.AbrufenAsync(karte);

        Assert.Equal(SessionState.Waiting, Assert.Single(karte.Sitzungen).State);
        Assert.Single(_melder.Mitteilungen);
    }
}
