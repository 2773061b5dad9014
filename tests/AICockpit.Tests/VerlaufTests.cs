using AICockpit.Core;

namespace AICockpit.Tests;

public sealed class VerlaufTests : IDisposable
{
    private readonly string _ordner = Directory.CreateTempSubdirectory("verlauf-").FullName;

    public void Dispose() => Directory.Delete(_ordner, true);

    // Volle Sekunden: die Datei hält Millisekunden, der Vergleich bleibt exakt.
    private static readonly DateTimeOffset Jetzt = DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds());

    [Fact]
    public void Verlauf_liefert_Werte_und_Hochrechnung()
    {
        var reihe = UsageHistory.Series.CodexFiveHour;
        var verlauf = new UsageHistory(_ordner);
        // Eine Stunde lang alle 15 Minuten 6 Punkte mehr: 24 Punkte je Stunde.
        for (var i = 0; i <= 4; i++)
        {
            Assert.True(verlauf.Record(20 + 6 * i, reihe, Jetzt.AddMinutes(-60 + 15 * i)));
        }

        // Ein neuer Verlauf liest die Werte aus der Datei, wie nach einem Neustart.
        var werte = new UsageHistory(_ordner).Samples(reihe);
        Assert.Equal(new[] { 20.0, 26, 32, 38, 44 }, werte.Select(w => w.Value));
        Assert.Equal(Jetzt.AddMinutes(-60), werte[0].At);
        Assert.Equal(Jetzt, werte[^1].At);

        // Bei 44 % bleiben 56 Punkte, bei 24 je Stunde also 2 Stunden 20 Minuten.
        var prognose = Forecast.Project(werte, 44, Jetzt.AddHours(3), Jetzt);
        Assert.NotNull(prognose);
        Assert.Equal(24, prognose.RatePerHour, 6);
        Assert.Equal(5, prognose.Samples);
        Assert.InRange(prognose.ExhaustedAt!.Value, Jetzt.AddMinutes(140).AddSeconds(-1), Jetzt.AddMinutes(140).AddSeconds(1));
        Assert.True(prognose.HitsLimitBeforeReset);
    }

    [Fact]
    public void Verlauf_ueberspringt_unlesbare_Zeile()
    {
        // Mittendrin eine abgebrochene Zeile, wie sie ein Absturz beim Anhängen hinterlässt, und
        // eine Zeit in Millisekunden statt Sekunden, die weit hinter jedem Datum liegt.
        long vorher = Jetzt.AddMinutes(-10).ToUnixTimeSeconds();
        long nachher = Jetzt.ToUnixTimeSeconds();
        File.WriteAllText(Path.Combine(_ordner, "codex-5h.jsonl"),
            $"{{\"at\":{vorher},\"v\":12.5}}\n{{\"at\":{vorher + 60},\"v\":\n{{\"at\":{(vorher + 120) * 1000},\"v\":13}}\n{{\"at\":{nachher},\"v\":14}}\n");

        var werte = new UsageHistory(_ordner).Samples(UsageHistory.Series.CodexFiveHour);

        Assert.Equal(new[] { 12.5, 14 }, werte.Select(w => w.Value));
    }

    [Fact]
    public void Hochrechnung_beginnt_nach_dem_Ruecksetzen()
    {
        // Vor dem Sprung auf 2 gehören die Werte zum abgelaufenen Fenster; danach steigt es um 12 je Stunde.
        var werte = new List<UsageSample>
        {
            new(Jetzt.AddMinutes(-80), 70), new(Jetzt.AddMinutes(-70), 90),
            new(Jetzt.AddMinutes(-60), 2), new(Jetzt.AddMinutes(-30), 8), new(Jetzt, 14),
        };

        var prognose = Forecast.Project(werte, 14, null, Jetzt);

        Assert.NotNull(prognose);
        Assert.Equal(3, prognose.Samples);
        Assert.Equal(12, prognose.RatePerHour, 6);
        // 86 Punkte bei 12 je Stunde sind mehr als 7 Stunden, aber unter einem Tag.
        Assert.InRange(prognose.ExhaustedAt!.Value, Jetzt.AddHours(7.16), Jetzt.AddHours(7.17));
    }
}
