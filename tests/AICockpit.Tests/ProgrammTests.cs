/*
 * Checks what the program assembles from its parts, calling those parts directly. The status-page
 * test counts only visible Claude or Copilot cards, records the requested URLs with a fake handler
 * and maps cards to sources. A monthly budget warning is traced through six checks, and dragging
 * one card across and within columns is checked against the segment filters. Demo values are
 * switched on and off for one instance of each card model. Each test gets its own temporary home,
 * which Dispose deletes, and the collection keeps the tests away from others that switch the
 * language, because the expected strings come from Texte.
 */
using AICockpit.Core;
using AICockpit.Core.Abstractions;
using AICockpit.Oberflaeche;
using AICockpit.Oberflaeche.Modell;
using AICockpit.Platform;

namespace AICockpit.Tests;

/// <summary>
/// Was das Programm zusammenfügt, über die Teile, die es dafür ruft: Störungen, Budgetwarnung,
/// Kartenanordnung und Schnitt, Demomodus.
/// </summary>
// Die Texte hängen an der eingestellten Sprache, die andere Tests umschalten.
[Collection("Sprache")]
public sealed class ProgrammTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own directory; only the
    /// demo test uses it, as both paths of PathProvider.
    /// </summary>
    private readonly string _home = Directory.CreateTempSubdirectory("programm-").FullName;

    public void Dispose() => Directory.Delete(_home, true);

    [Fact]
    public async Task Stoerung_wird_nur_fuer_Karten_abgefragt_die_zaehlen()
    {
        // Zugang haben Claude und Copilot; Copilot ist ausgeblendet und zählt damit nicht.
        var einstellungen = new Einstellungen { ShowCopilot = false };
        // The `or` belongs to the `is` pattern, so this reads visible AND (claude or copilot);
        // with ShowCopilot false, only claude counts.
        bool Zaehlt(string karte) => Kartenanordnung.IstSichtbar(karte, einstellungen) && karte is "claude" or "copilot";
        // Every request gets the same critical answer, so the sources that were asked can be told
        // apart only by the URLs the handler records.
        var handler = new AntwortHandler(_ => AntwortHandler.Json(
            """{"status":{"indicator":"critical","description":"Elevated errors on Opus"}}"""));
        var client = new HttpClient(handler);

        var meldungen = new Dictionary<string, ProviderStatus.Meldung?>();
        foreach (var quelle in ProviderStatus.Quellen)
        {
            // This is the same filter the program applies before fetching, so a source whose cards
            // do not count causes no request at all.
            if (Stoerungsanzeige.IstRelevant(quelle, demoLaeuft: false, Zaehlt))
            {
                meldungen[quelle.Anbieter] = await ProviderStatus.FetchAsync(quelle.Abfrage, client);
            }
        }

        // Nur die Seite Anthropics wird gefragt; ihre Meldung gilt Claude, Claude 2 und Anthropic.
        Assert.Equal([ProviderStatus.ClaudeUrl], handler.Anfragen.Select(a => a.RequestUri));
        // Single proves that exactly one source was queried and stored under its provider key.
        var meldung = Assert.Single(meldungen).Value;
        Assert.True(Stoerungsanzeige.IstKritisch(meldung));
        Assert.Contains("Elevated errors on Opus", Stoerungsanzeige.Text(meldung, "Anthropic"));
        // The second Claude card has no source of its own; it shares the first one, Anthropic's
        // page.
        Assert.Same(ProviderStatus.Quellen[0], ProviderStatus.QuelleFuerKarte("claude2"));
        // Im Demomodus wird keine Seite gefragt.
        Assert.DoesNotContain(ProviderStatus.Quellen, q => Stoerungsanzeige.IstRelevant(q, demoLaeuft: true, _ => true));
    }

    [Fact]
    public void Budgetwarnung_kommt_je_Monat_einmal_bei_75_und_einmal_bei_100_Prozent()
    {
        // With a budget of 100, the combined spend reads directly as a percentage.
        var einstellungen = new Einstellungen { GesamtBudget = 100 };
        var meldungen = new List<(string Titel, bool Dringend)>();
        var maerz = new DateTimeOffset(2025, 3, 10, 12, 0, 0, TimeSpan.Zero);
        void Pruefen(decimal openAi, decimal anthropic, DateTimeOffset jetzt) => Budgetbremse.Pruefen(einstellungen,
            [new Kostenbremse.Monatswert(openAi, jetzt), new Kostenbremse.Monatswert(anthropic, jetzt)],
            jetzt, (titel, _, dringend) => meldungen.Add((titel, dringend)));

        // Sums are 70, 75, 90, 100 and 130: the first stays below 75 % and is silent, 75 warns, 90
        // is already warned, 100 reports the budget as reached and urgent, and 130 is already
        // reported. April's 80 warns again.
        Pruefen(50, 20, maerz);
        Pruefen(50, 25, maerz);
        Pruefen(60, 30, maerz.AddDays(1));
        Pruefen(60, 40, maerz.AddDays(2));
        Pruefen(90, 40, maerz.AddDays(3));
        // Ein neuer Monat fängt von vorn an.
        Pruefen(50, 30, maerz.AddMonths(1));

        Assert.Equal(
            [(Texte.MeldungBudgetWarnung, false), (Texte.MeldungBudgetErreicht, true), (Texte.MeldungBudgetWarnung, false)],
            meldungen);
        // The setting stores the month and the stage last reported, so repeated checks in the same
        // month stay silent.
        Assert.Equal("2025-04:1", einstellungen.BudgetGemeldet);
    }

    [Fact]
    public void Gezogene_Karte_wechselt_die_Spalte_und_der_Schnitt_zeigt_die_passenden_Karten()
    {
        var einstellungen = new Einstellungen();

        // Kimi vor OpenAI in die rechte Spalte, dann ans Ende der linken.
        Assert.True(Kartenanordnung.Verschiebe("kimi", "openai", einstellungen));
        Assert.Equal(["claude", "anthropic", "openrouter"], Kartenanordnung.Spalte(links: true, einstellungen));
        Assert.Equal(["chatgpt", "kimi", "openai", "xai", "copilot", "deepseek"], CardLayout.ParseOrder(einstellungen.CardOrderRight));
        // Returns true because the order changed; the repeat below returns false because kimi is
        // already last.
        Assert.True(Kartenanordnung.VerschiebeAnsEnde("kimi", nachLinks: true, einstellungen));
        Assert.Equal(["claude", "anthropic", "openrouter", "kimi"], CardLayout.ParseOrder(einstellungen.CardOrderLeft));
        // Steht sie schon zuletzt, bleibt alles, wie es ist.
        Assert.False(Kartenanordnung.VerschiebeAnsEnde("kimi", nachLinks: true, einstellungen));

        var links = Kartenanordnung.Spalte(links: true, einstellungen);
        // The limits segment drops anthropic and the costs segment drops claude, while openrouter
        // and kimi appear in both.
        Assert.Equal(["claude", "openrouter", "kimi"], links.Where(k => KartenFilter.Zeigt("limits", k)));
        Assert.Equal(["anthropic", "openrouter", "kimi"], links.Where(k => KartenFilter.Zeigt("kosten", k)));
        // A raw value that differs in case matches no segment and falls back to Alle.
        Assert.Equal(KartenFilter.Segment.Alle, KartenFilter.AusRohwert("Limits"));
        // Der Sitzungen-Schnitt ohne Sitzungskarte zeigt nichts.
        Assert.True(KartenFilter.SegmentIstLeer("sitzungen", links, sitzungenSichtbar: false));
        Assert.False(KartenFilter.SegmentIstLeer("sitzungen", links, sitzungenSichtbar: true));
    }

    [Fact]
    public void Demomodus_fuellt_jede_Karte_mit_ihren_Demowerten()
    {
        var einstellungen = new Einstellungen { DemoMode = true };
        var ablage = new InMemoryCredentialStore();
        // Home and data paths both point to the temporary directory, so the Codex and session
        // cards read nothing from the real user profile.
        var pfade = new PathProvider(_home, _home);
        // Die Karten wie beim Programmstart, ohne Zugang.
        Kartenmodell[] karten =
        [
            new ClaudeModell(ablage, einstellungen, KontoKennung.Eins),
            new ClaudeModell(ablage, einstellungen, KontoKennung.Zwei),
            new CodexModell(einstellungen, ablage, pfade),
            new OpenAiModell(ablage, einstellungen),
            new AnthropicModell(ablage, einstellungen),
            new KimiModell(ablage, einstellungen),
            new OpenRouterModell(ablage, einstellungen),
            new XaiModell(ablage, einstellungen),
            new CopilotModell(ablage, einstellungen),
            new DeepSeekModell(ablage, einstellungen),
            new SitzungenModell(einstellungen, pfade),
        ];

        foreach (var karte in karten)
        {
            karte.DemowerteZeigen();
        }

        // The card's Kennung is the failure message, so a failing card is named in the output.
        Assert.All(karten, karte => Assert.True(karte.HatInhalt && karte.Fehler is null, karte.Kennung));
        Assert.Equal(DemoWerte.Claude().FiveHour!.UsedPercent, karten[0].Zeilen[0].Prozent, 3);
        // Index 4 is the Anthropic card; its month value must be the demo amount formatted as USD.
        Assert.Equal(Texte.Geld(DemoWerte.Anthropic().Month, "USD"), karten[4].Werte.First(w => w.Titel == Texte.WertMonat).Wert);

        // Beim Verlassen bleibt keine Demozahl stehen.
        foreach (var karte in karten)
        {
            // Demo values are left before Dispose, and the check after the loop then requires
            // every card to be empty.
            karte.DemowerteVerlassen();
            karte.Dispose();
        }
        Assert.All(karten, karte => Assert.False(karte.HatInhalt, karte.Kennung));
    }
}
