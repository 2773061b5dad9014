/*
 * Shows the OpenRouter key credit and costs on a card. HolenAsync reads the stored key, fetches a
 * Stand through OpenRouterClient, keeps it in _stand, sets the free-tier label, records total and
 * today into history series and calls Uebernommen. InhaltNeuBauen builds the card's rows and
 * values from whatever _stand holds. A missing or rejected key clears _stand, the label and the
 * content. Ringwerte, ApiMonat and Budgetwert read the same field, and DemowerteZeigen replaces it
 * with demo data.
 */
using AICockpit.Core;
using AICockpit.Core.Abstractions;
using static AICockpit.Core.Kostenbremse;
using static AICockpit.Core.UsageHistory;
using AICockpit.Platform;

namespace AICockpit.Oberflaeche.Modell;

/// <summary>
/// OpenRouter: Schlüsselguthaben mit Zurücksetzungsrhythmus, Kosten für heute, die Woche,
/// den Monat und gesamt sowie die Kosten über eigene Schlüssel.
/// </summary>
public sealed class OpenRouterModell : Kartenmodell
{
    private readonly ICredentialStore _zugangsdaten;
    private readonly OpenRouterClient _abfrage;
    /// <summary>
    /// Null means nothing to show: InhaltNeuBauen, Ringwerte, ApiMonat and Budgetwert all yield
    /// nothing or null then.
    /// </summary>
    private OpenRouterClient.Stand? _stand;

    public OpenRouterModell(ICredentialStore zugangsdaten, Einstellungen einstellungen, HttpClient? netz = null)
        : base("openrouter", Texte.AnbieterOpenRouter, "openRouter", einstellungen)
    {
        ArgumentNullException.ThrowIfNull(zugangsdaten);
        _zugangsdaten = zugangsdaten;
        _abfrage = new OpenRouterClient(netz);
    }

    protected override double TaktSekunden => Einstellungen.OpenRouterInterval;

    protected override async Task HolenAsync(CancellationToken abbruch)
    {
        var schluessel = _zugangsdaten.ReadString("openrouter-api-key");
        // IsNullOrWhiteSpace covers null, empty and whitespace-only keys; each case discards the
        // previous state so old numbers do not stay visible next to the error.
        if (string.IsNullOrWhiteSpace(schluessel))
        {
            // Schlüssel weg: Anzeige verwerfen.
            _stand = null;
            Etikett = null;
            InhaltLeeren();
            Fehlschlag(Texte.KeinSchluesselOpenRouter);
            return;
        }

        // Only Unauthorized is caught below; other ProviderError kinds and other exceptions leave
        // _stand unchanged and propagate to the caller.
        OpenRouterClient.Stand stand;
        try
        {
            stand = await _abfrage.StandAsync(schluessel, ct: abbruch).ConfigureAwait(true);
        }
        catch (ProviderError fehler) when (fehler.Kind == ProviderErrorKind.Unauthorized)
        {
            // Der Schlüssel ist nicht angekommen: Anzeige verwerfen und Zugangshinweis zeigen.
            _stand = null;
            Etikett = null;
            InhaltLeeren();
            ZugangshinweisSetzen(Texte.ZugangOpenRouter);
            return;
        }

        _stand = stand;
        // Gratisstufe steht neben dem Namen, nicht als eigene Zeile.
        Etikett = stand.Gratisstufe ? Texte.EtikettGratisstufe : null;
        // The decimal amounts are stored as doubles in the history series;
        // Sparkline(Series.OpenRouterTotal) later reads the total series for the Gesamt row.
        Aufzeichnen(Series.OpenRouterTotal, (double)stand.Gesamt);
        Aufzeichnen(Series.OpenRouterToday, (double)stand.Heute);
        Uebernommen();
    }

    protected override void InhaltNeuBauen()
    {
        Zeilen.Clear();
        Werte.Clear();

        var stand = _stand;
        if (stand is null) return;

        // Rhythmus so, wie ihn der Anbieter liefert.
        if (stand.Fenster is { } fenster)
        {
            // The delivered window drives the credit bar, with the reset rhythm as subtitle, or no
            // subtitle when Rhythmuszeile returns null.
            Zeilen.Add(new(
                Texte.FensterSchluesselguthaben, fenster,
                Einstellungen.WarnThreshold, Einstellungen.CriticalThreshold, Anzeige,
                Rhythmuszeile(stand.ZuruecksetzungsRhythmus)));
        }

        // All OpenRouter amounts are formatted in USD here, independent of any setting.
        Werte.Add(new(Texte.WertHeute, Texte.Geld(stand.Heute, "USD")));
        Werte.Add(new(Texte.WertWoche, Texte.Geld(stand.Woche, "USD")));
        Werte.Add(new(Texte.WertMonat, Texte.Geld(stand.Monat, "USD")));
        Werte.Add(new(Texte.WertGesamt, Texte.Geld(stand.Gesamt, "USD"),
            farbschluessel: Farbschluessel,
            verlauf: Sparkline(Series.OpenRouterTotal)));
        // The BYOK row appears only for a positive monthly amount; zero hides it.
        if (stand.ByokMonat > 0)
        {
            Werte.Add(new(Texte.WertEigeneSchluessel, Texte.Geld(stand.ByokMonat, "USD")));
        }

        // Counterpart to the bar above: without a window the credit is shown as unlimited, so
        // exactly one of the two appears.
        if (stand.Fenster is null)
        {
            Werte.Add(new(Texte.FensterSchluesselguthaben, Texte.WertUnbegrenzt));
        }
    }

    /// <summary>Zeile zum Zurücksetzungsrhythmus, sofern einer geliefert wird.</summary>
    private static string? Rhythmuszeile(string? rhythmus) =>
        Rhythmustext(rhythmus) is { } text ? Texte.RhythmusZeile(text) : null;

    /// <summary>Vom Anbieter geliefert: übersetzen soweit es geht, sonst roh zeigen.</summary>
    private static string? Rhythmustext(string? roh) => roh?.Trim().ToLowerInvariant() switch
    {
        null or "" => null,
        "monthly" => Texte.RhythmusMonatlich,
        "daily" => Texte.RhythmusTaeglich,
        "weekly" => Texte.RhythmusWoechentlich,
        var andere => andere
    };

    /// <summary>
    /// Yields at most one ring value, keyed Kennung + "-limit", carrying the window's UsedPercent;
    /// without a stand or window it yields none.
    /// </summary>
    public override IEnumerable<Ringwert> Ringwerte
    {
        get
        {
            var fenster = _stand?.Fenster;
            if (fenster is null) yield break;
            yield return new Ringwert(Kennung + "-limit", Texte.AnbieterOpenRouter, fenster.UsedPercent);
        }
    }

    // ---- Demo --------------------------------------

    public override void DemowerteZeigen()
    {
        // Demo data replaces the held snapshot and clears any error before the card is refreshed.
        _stand = DemoWerte.OpenRouter();
        Fehler = null;
        Uebernommen();
    }

    internal decimal? ApiMonat => _stand?.Monat;

    /// <summary>
    /// Pairs the month cost with the fetch time of the same snapshot, or null without one.
    /// </summary>
    internal Monatswert? Budgetwert => _stand is { } stand
        ? new Monatswert(stand.Monat, stand.FetchedAt)
        : null;

}
