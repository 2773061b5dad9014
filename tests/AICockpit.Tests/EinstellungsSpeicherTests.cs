/*
 * Round-trips Einstellungen through EinstellungsSpeicher in a temporary folder. It covers saving
 * and loading values, the one-time raise of old interval defaults and its recording on disk,
 * falling back to defaults when the file is broken, and save reporting false instead of throwing
 * when the target cannot be written.
 */
using System.Text.Json;
using AICockpit.Platform;

namespace AICockpit.Tests;

public sealed class EinstellungsSpeicherTests : IDisposable
{
    private readonly string _ordner = Directory.CreateTempSubdirectory("einstellungen-").FullName;

    private string Datei => Path.Combine(_ordner, "einstellungen.json");

    public void Dispose() => Directory.Delete(_ordner, true);

    [Fact]
    public void GespeicherteWerteKommenWiederAn()
    {
        // The fixed cost is stored as a string; FixkostenClaudeEinsWert parses it to the decimal
        // 20.5.
        var werte = new Einstellungen { ClaudeInterval = 90, AppLanguage = "de", FixkostenClaudeEins = "20.5", CardOrderLeft = "kimi,claude" };

        Assert.True(new EinstellungsSpeicher(Datei).Speichern(werte));
        var geladen = new EinstellungsSpeicher(Datei).Laden();

        Assert.Equal(90, geladen.ClaudeInterval);
        Assert.Equal("de", geladen.AppLanguage);
        Assert.Equal(20.5m, geladen.FixkostenClaudeEinsWert);
        Assert.Equal("kimi,claude", geladen.CardOrderLeft);
    }

    [Fact]
    public void AlteTaktvorgabenWerdenEinmalAngehobenUndGespeichert()
    {
        // Level 1 (no intervalDefaultsVersion): 60 is the old Claude default, 45 the user's own Codex value.
        File.WriteAllText(Datei, """{ "claudeInterval": 60, "codexInterval": 45 }""");

        var geladen = new EinstellungsSpeicher(Datei).Laden();
        // The old default of 60 becomes 180, while 45 is not an old default and stays.
        Assert.Equal(180, geladen.ClaudeInterval);
        Assert.Equal(45, geladen.CodexInterval);

        // The raise is on disk, so the next load leaves a later user value of 60 alone.
        using var datei = JsonDocument.Parse(File.ReadAllText(Datei));
        // The current defaults version is written back together with the raised value, so the
        // migration runs only once.
        Assert.Equal(Einstellungen.AktuelleTaktvorgaben, datei.RootElement.GetProperty("intervalDefaultsVersion").GetInt32());
        Assert.Equal(180, datei.RootElement.GetProperty("claudeInterval").GetDouble());
    }

    [Fact]
    public void KaputteDateiErgibtDieVorgaben()
    {
        // Truncated JSON cannot be parsed, and none of its values are used, not even the Claude
        // interval of 90.
        File.WriteAllText(Datei, """{ "claudeInterval": 90, "appLanguage": """);

        var geladen = new EinstellungsSpeicher(Datei).Laden();

        Assert.Equal(new Einstellungen().ClaudeInterval, geladen.ClaudeInterval);
        Assert.Equal("en", geladen.AppLanguage);
    }

    [Fact]
    public void SpeichernAnUnschreibbarenOrtMeldetFalse()
    {
        // The parent is a file, so no folder can be made there, not even as root.
        var blocker = Path.Combine(_ordner, "blocker");
        File.WriteAllText(blocker, "");

        // A file where the folder should be makes the save fail; the result is false instead of an
        // exception.
        Assert.False(new EinstellungsSpeicher(Path.Combine(blocker, "einstellungen.json")).Speichern(new Einstellungen()));
    }
}
