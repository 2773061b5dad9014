using AICockpit.Core;
using AICockpit.Core.Abstractions;
using AICockpit.Platform;
using System.Net.Http;

namespace AICockpit.Oberflaeche.Modell;

/// <summary>
/// Ausgaben für Claude über die Anthropic-Admin-API. Deren Ergebnis kennt die Währung, den Zeitraum und die Zeilen bereits; die Karte zeigt sie und nimmt dem Abschnitt jede Rechnung ab.
/// </summary>
public sealed class AnthropicModell : Kartenmodell
{
    /// <summary>Höchstzahl der Kostenzeilen, die die Karte einzeln zeigt.</summary>
    private const int Listendeckel = 5;

    private readonly ICredentialStore _zugangsdaten;
    private readonly AnthropicAdminClient _abfrage;
    private AnthropicCosts? _kosten;

    /// <summary>Ab diesem Vielfachen des Üblichen gilt der heutige Betrag als Ausreißer.</summary>
    private const double AusreisserSchwelle = 1.8;

    /// <summary>Ausgaben des laufenden Monats; leer ohne Stand.</summary>
    internal decimal? ApiMonat => _kosten?.Month;

    /// <summary>Der Monatsbetrag mit seinem Abrufzeitpunkt für die Budgetprüfung; leer ohne Stand.</summary>
    internal Kostenbremse.Monatswert? Budgetwert
    {
        get
        {
            // Without a fetched state there is no month value, so the budget check gets nothing
            // from this card.
            if (_kosten is not { } a)
            {
                return null;
            }
            // The fetch time goes along with the amount so the budget check can judge the month
            // value by when it was taken.
            return new Kostenbremse.Monatswert(a.Month, a.FetchedAt);
        }
    }

    public AnthropicModell(ICredentialStore zugangsdaten, Einstellungen einstellungen, HttpClient? netz = null)
        : base("anthropic", Texte.AnbieterAnthropic, "anthropic", einstellungen)
    {
        ArgumentNullException.ThrowIfNull(zugangsdaten);
        _zugangsdaten = zugangsdaten;
        _abfrage = new AnthropicAdminClient(netz);
    }

    /// <summary>Abfragetakt aus den Einstellungen.</summary>
    protected override double TaktSekunden => Einstellungen.AnthropicInterval;

    /// <summary>Fragt die Ausgaben ab; bei abgelehntem Zugang wird der Stand verworfen und ein Zugangshinweis gesetzt.</summary>
    protected override async Task HolenAsync(CancellationToken abbruch)
    {
        // Schlüssel bei jedem Aufruf neu lesen: er darf gewechselt oder gelöscht werden.
        string? schluessel = _zugangsdaten.ReadString("anthropic-admin-key");
        // A missing or blank key clears the card and also locks the metric, unlike the auth
        // failure below.
        if (string.IsNullOrWhiteSpace(schluessel))
        {
            Leeren($"{Texte.KeinSchluesselAnthropic} {Texte.AnthropicNichtDasAbo}");
            return;
        }
        try
        {
            // The await resumes on the captured context because the following steps set card state
            // and rebuild the displayed rows.
            AnthropicCosts kosten = await _abfrage.FetchAsync(schluessel, null, abbruch).ConfigureAwait(true);
            _kosten = kosten;
            // Only a successful fetch unlocks the metric. Failures other than auth leave it
            // unchanged and pass out of this method.
            KennzahlZugang = true;
            // The total is recorded on each successful fetch. This history is what the sparkline
            // in the card draws from.
            Aufzeichnen(UsageHistory.Series.AnthropicTotal, (double)kosten.Total);
            Uebernommen();
        }
        catch (ProviderError fehler) when (fehler.Kind == ProviderErrorKind.Unauthorized)
        {
            // A rejected key drops the old figures so no stale amounts stay visible. The metric
            // lock is left as it was.
            _kosten = null;
            InhaltLeeren();
            ZugangshinweisSetzen(Texte.ZugangAnthropic, null);
        }
    }

    /// <summary>Verwirft den Stand, sperrt die Kennzahl und meldet den Fehlschlag.</summary>
    private void Leeren(string meldung)
    {
        _kosten = null;
        InhaltLeeren();
        KennzahlZugang = false;
        Fehlschlag(meldung);
    }

    /// <summary>Die Werte, der Verlauf des Gesamtbetrags und die ersten Kostenzeilen.</summary>
    protected override void InhaltNeuBauen()
    {
        Zeilen.Clear();
        Werte.Clear();
        if (_kosten is not { } a)
        {
            return;
        }
        string waehrung = a.Currency;
        double? vielfaches = CostAnomaly.Factor(a.Daily, (double)a.Today);
        // A null factor, meaning no usable daily history, compares as false, so no outlier is
        // flagged.
        bool laut = vielfaches >= AusreisserSchwelle;
        // The null-forgiving access is sound here because laut can only be true when vielfaches
        // has a value.
        Werte.Add(new Wertzeile(Texte.WertHeute, Texte.Geld(a.Today, waehrung), laut ? Texte.Ausreisser(vielfaches!.Value) : null, laut ? "orange" : null));
        Werte.Add(new Wertzeile(Texte.WertMonat, Texte.Geld(a.Month, waehrung)));
        Werte.Add(new Wertzeile(Texte.WertGesamt, Texte.Geld(a.Total, waehrung), a.Since is { } seit ? Texte.WertSeit(Texte.Zeitpunkt(seit)) : null, null, Sparkline(UsageHistory.Series.AnthropicTotal)));
        foreach (CostLine zeile in a.Lines.Take(Listendeckel))
        {
            Werte.Add(new Wertzeile(Sprache.AusDemKern(zeile.Name), Texte.Geld(zeile.Month, waehrung), Texte.GesamtNebentext(Texte.Geld(zeile.Total, waehrung)), null, null));
        }
        // For example, 8 lines show the first 5 plus one row for the 3 that are not listed.
        if (a.Lines.Count > Listendeckel)
        {
            Werte.Add(new Wertzeile(Texte.WeitereZeilen(a.Lines.Count - Listendeckel), string.Empty));
        }
        Kurzfassung = Texte.Kurzfassung([Texte.KurzWert(Texte.WertHeute, Texte.Geld(a.Today, waehrung)), Texte.KurzWert(Texte.WertMonat, Texte.Geld(a.Month, waehrung))]);
        KurzfassungWarnt = laut;
    }

    /// <summary>Die Monatsausgaben als Kennzahl, mit Warnung bei einem Ausreißer am heutigen Tag.</summary>
    public override IEnumerable<Kennzahl> Kennzahlen
    {
        get
        {
            if (_kosten is not { } a)
            {
                yield break;
            }
            // This uses the same threshold as the card, so the metric warning and the card
            // highlight always agree.
            bool laut = CostAnomaly.Factor(a.Daily, (double)a.Today) is { } vielfaches && vielfaches >= AusreisserSchwelle;
            yield return new Kennzahl(Kennung + "-monat", Texte.KennzahlMonat(Texte.KennzahlAnthropic), Texte.Geld(a.Month, a.Currency), Farbschluessel, laut);
        }
    }

    /// <summary>Zeigt Demowerte.</summary>
    public override void DemowerteZeigen()
    {
        // The error is cleared before taking over the data so the demo card never shows a stale
        // failure.
        _kosten = DemoWerte.Anthropic();
        Fehler = null;
        Uebernommen();
    }
}
