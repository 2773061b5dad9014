using AICockpit.Core;
using AICockpit.Core.Abstractions;
using static AICockpit.Core.Kostenbremse;
using static AICockpit.Core.UsageHistory;
using AICockpit.Core.Verbrauch;
using AICockpit.Platform;


namespace AICockpit.Oberflaeche.Modell;

/// <summary>
/// OpenAI: Kosten für heute, den Monat und gesamt, je Modell und je Projekt. Das
/// Restguthaben wird aus dem erfassten Aufladebetrag und den Kosten seit dem erfassten
/// Aufladetag berechnet.
/// </summary>
public sealed class OpenAiModell : Kartenmodell
{
    /// <summary>
    /// At most six model or project rows appear on the card; a longer list ends in one summary row
    /// counting the rest, e.g. ten models show six rows plus "4 more".
    /// </summary>
    private const int Listendeckel = 6;
    /// <summary>
    /// Today counts as unusual when CostAnomaly reports at least 1.8 times its usual level; the
    /// same threshold drives the card value, the short summary and the metric tile.
    /// </summary>
    private const double AusreisserSchwelle = 1.8;

    private readonly ICredentialStore _zugangsdaten;
    private readonly OpenAIUsageClient _abfrage;
    private OpenAIUsageClient.Snapshot? _stand;

    public OpenAiModell(ICredentialStore zugangsdaten, Einstellungen einstellungen, HttpClient? netz = null)
        : base("openai", Texte.AnbieterOpenAi, "openAI", einstellungen)
    {
        ArgumentNullException.ThrowIfNull(zugangsdaten);
        _zugangsdaten = zugangsdaten;
        _abfrage = new OpenAIUsageClient(netz);
    }

    protected override double TaktSekunden => Einstellungen.OpenAIInterval;

    protected override async Task HolenAsync(CancellationToken abbruch)
    {
        // A key made only of whitespace counts as missing, so no request is sent with it.
        if (_zugangsdaten.ReadString("openai-admin-key") is not { Length: > 0 } schluessel
            || schluessel.AsSpan().Trim().IsEmpty)
        {
            // Clearing the snapshot first keeps the rebuilt card, metrics and report commands from
            // showing figures from before the key was removed.
            _stand = null;
            InhaltLeeren();
            KennzahlZugang = false;
            Fehlschlag(Texte.KeinSchluesselOpenAi);
            return;
        }

        OpenAIUsageClient.Snapshot stand;
        try
        {
            // The recorded top-up day is passed so the client can report spending since that day;
            // a future day has already been turned into null by Aufladetag.
            stand = await _abfrage.FetchAsync(schluessel, creditSince: Aufladetag, ct: abbruch).ConfigureAwait(true);
        }
        catch (ProviderError fehler) when (fehler.Kind == ProviderErrorKind.Unauthorized)
        {
            _stand = null;
            InhaltLeeren();
            ZugangshinweisSetzen(Texte.ZugangOpenAi);
            return;
        }

        _stand = stand;
        // Der Schlüssel ist da und OpenAI hat geantwortet.
        KennzahlZugang = true;
        // The total and today's cost are recorded on every successful fetch; the total series
        // feeds the sparkline next to the total value.
        Aufzeichnen(Series.OpenAiTotal, (double)stand.Costs.Total);
        Aufzeichnen(Series.OpenAiToday, (double)stand.Costs.Today);
        Uebernommen();
    }

    protected override void InhaltNeuBauen()
    {
        Zeilen.Clear();
        Werte.Clear();

        var stand = _stand;
        if (stand is null) return;

        var waehrung = stand.Costs.Currency;
        var warn = Einstellungen.WarnThreshold;
        var kritisch = Einstellungen.CriticalThreshold;

        // Das Restguthaben erscheint nur mit erfasstem Aufladetag und -betrag und den
        // Kosten seit diesem Tag; sonst keine Zahl statt einer geratenen.
        if (Guthabenrest(stand) is { } restGuthaben
            && Aufladetag is { } aufladetag
            && Aufladebetrag is { } aufladung
            && stand.SpentSinceCredit is { } seitAufladung)
        {
            Zeilen.Add(Balken(
                Texte.FensterGuthabenOpenAi, seitAufladung, aufladung, warn, kritisch));
            Werte.Add(new(Texte.WertGuthaben,
                Texte.Geld(restGuthaben, waehrung),
                restGuthaben <= 0 ? Texte.GuthabenAufgebraucht
                    : Texte.GuthabenVerbraucht(Texte.Geld(seitAufladung, waehrung), Texte.Geld(aufladung, waehrung),
                        Texte.Zeitpunkt(aufladetag)),
                restGuthaben <= 0 ? "red" : Anteil(seitAufladung, aufladung) >= kritisch ? "orange" : null));
        }
        else
        {
            // Without a complete top-up record an empty value with an explanatory note is shown,
            // never zero, which would read as exhausted credit.
            Werte.Add(new(Texte.WertGuthaben, string.Empty, Texte.GuthabenNichtErfasst));
        }

        // Factor may return null when there is no usable daily history; a day is then never
        // flagged.
        var faktor = CostAnomaly.Factor(stand.Daily, (double)stand.Costs.Today);
        var auffaelligerTag = faktor is { } ausreisser
            && ausreisser >= AusreisserSchwelle;
        Werte.Add(new(Texte.WertHeute, Texte.Geld(stand.Costs.Today, waehrung),
            auffaelligerTag ? Texte.Ausreisser(faktor.Value) : null,
            auffaelligerTag ? "orange" : null));
        Werte.Add(new(Texte.WertMonat, Texte.Geld(stand.Costs.Month, waehrung)));
        Werte.Add(new(Texte.WertGesamt, Texte.Geld(stand.Costs.Total, waehrung),
            stand.Costs.Since is { } seit ? Texte.WertSeit(Texte.Zeitpunkt(seit)) : null,
            verlauf: Sparkline(Series.OpenAiTotal)));

        // Der vom Konto festgelegte Ausgabendeckel ist die wirkliche Grenze; fehlt er,
        // greift das in den Einstellungen gesetzte Budget.
        if (stand.SpendLimit is > 0 and var deckel)
        {
            Zeilen.Add(Balken(
                Texte.FensterAusgabendeckel, stand.Costs.Month, deckel, warn, kritisch));
        }
        else if (Monatsbudget is { } budget)
        {
            Zeilen.Add(Balken(
                Texte.FensterMonatsbudget, stand.Costs.Month, budget, warn, kritisch));
        }

        // The token row is shown only when both counts are present and at least one is non-zero.
        if (stand.InputTokens is { } ein && stand.OutputTokens is { } aus && (ein > 0 || aus > 0))
        {
            Werte.Add(new(Texte.WertTokenMonat, Texte.TokenEinAus(Texte.Kompakt(ein), Texte.Kompakt(aus))));
        }

        Modellliste(stand.Models, waehrung);
        Projektliste(stand.Projects, waehrung);

        // Partial errors only set a message when no other error is already shown, so a hard
        // failure is not overwritten. Translated partial errors are preferred over the raw texts.
        if (stand.PartialErrors.Count > 0 && Fehler is null)
        {
            Fehlschlag(stand.Teilfehler.Count > 0
                ? string.Join(" ", stand.Teilfehler.Select(Texte.Teilfehlertext))
                : string.Join(" ", stand.PartialErrors));
        }

        // The summary is built last so it sees the same snapshot and anomaly flag as the card.
        Kurzfassungbauen(stand, waehrung, auffaelligerTag);
    }

    /// <summary>
    /// Guthabenrest aus dem erfassten Aufladebetrag abzüglich der seit dem erfassten Tag
    /// aufgelaufenen Kosten. Ohne erfassten Betrag, ohne Angabe aus OpenAI oder wenn diese
    /// zu einem anderen Tag gehört, gibt es keinen Wert.
    /// </summary>
    private decimal? Guthabenrest(OpenAIUsageClient.Snapshot stand)
    {
        // A credit figure from OpenAI that belongs to a different top-up day than the one now set
        // is ignored; otherwise changing the day in the settings would subtract spending counted
        // from the old day.
        if (Aufladebetrag is not { } aufladung || stand.SpentSinceCredit is not { } seitAufladung
            || stand.CreditDay != OpenAIUsageClient.CreditDayOf(Aufladetag))
        {
            return null;
        }

        // The result may be negative when spending exceeds the top-up; callers treat zero or less
        // as used up, e.g. 50 − 62.40 = −12.40.
        return aufladung - seitAufladung;
    }

    /// <summary>
    /// Report commands exist only while a snapshot is held.
    /// </summary>
    protected override IReadOnlyList<Kartenbefehl> EigeneBefehle => _stand is null
        ? []
        :
        [
            new(Texte.BerichtHtml, () => Bericht(
                CostReport.Html, "html", Texte.BerichtFilterHtml)),
            new(Texte.BerichtCsv, () => Bericht(
                CostReport.Csv, "csv", Texte.BerichtFilterCsv))
        ];

    private void Bericht(Func<CostReport.Input, string> bauen, string endung, string filter)
    {
        // Der Bericht ist ein vorläufiger Monatsstand, der Monat ist noch nicht abgelaufen.
        var jetzt = DateTimeOffset.Now;
        if (Berichtseingabe(jetzt) is not { } eingabe) return;

        // The file name suggestion uses the same time stamp and language as the report content.
        Berichtsexport.Sichern(bauen(eingabe), CostReport.SuggestedFilename(jetzt, eingabe.Sprache), endung, filter);
    }

    /// <summary>Die Eingabe der Berichte aus dem gehaltenen Stand; ohne Stand keine.</summary>
    internal CostReport.Input? Berichtseingabe(DateTimeOffset jetzt)
    {
        // The snapshot is read into a local once, so a concurrent refresh cannot mix two states
        // into one report.
        var stand = _stand;
        if (stand is null) return null;

        // The month is the current one even if the snapshot was fetched earlier, since the report
        // covers the running month.
        return new CostReport.Input
        {
            GeneratedAt = jetzt,
            Month = jetzt,
            Currency = stand.Costs.Currency,
            Today = stand.Costs.Today,
            MonthTotal = stand.Costs.Month,
            GrandTotal = stand.Costs.Total,
            // Alle vom Anbieter gelieferten Zeilen, keine davon gekürzt.
            Projects = [.. stand.Projects.Select(p => new CostLine(p.Id, p.Name, p.Month, p.Total))],
            Models = stand.Models,
            Daily = stand.Daily,
            // Der Bericht erscheint in der Sprache der Oberfläche.
            Sprache = Sprache.IstDeutsch ? BerichtSprache.De : BerichtSprache.En
        };
    }

    /// <summary>
    /// Kurzfassung: Guthaben, heute und Monat; warnt bei einem auffälligen Tag, aufgebrauchtem
    /// Guthaben oder kritisch ausgeschöpftem Monatsbudget.
    /// </summary>
    private void Kurzfassungbauen(OpenAIUsageClient.Snapshot stand, string waehrung, bool auffaellig)
    {
        var zeilen = new List<string>();
        var warnt = auffaellig;

        if (Guthabenrest(stand) is { } rest)
        {
            zeilen.Add(Texte.KurzWert(Texte.WertGuthaben, Texte.Geld(rest, waehrung)));
            warnt |= rest <= 0;
        }

        zeilen.Add(Texte.KurzWert(Texte.WertHeute, Texte.Geld(stand.Costs.Today, waehrung)));
        zeilen.Add(Texte.KurzWert(Texte.WertMonat, Texte.Geld(stand.Costs.Month, waehrung)));

        // A non-positive or missing limit never triggers the warning.
        if (Wirkgrenze(stand) is > 0 and var grenze)
        {
            warnt |= Anteil(stand.Costs.Month, grenze) >= Einstellungen.CriticalThreshold;
        }

        Kurzfassung = Texte.Kurzfassung(zeilen);
        KurzfassungWarnt = warnt;
    }

    /// <summary>
    /// Das wirkende Monatsbudget: Ausgabendeckel des Kontos, sonst das
    /// in den Einstellungen erfasste Monatsbudget.
    /// </summary>
    private decimal? Wirkgrenze(OpenAIUsageClient.Snapshot stand) => stand.SpendLimit is > 0 and var deckel
        ? deckel
        : Monatsbudget;

    /// <summary>Der erfasste Aufladebetrag.</summary>
    private decimal? Aufladebetrag => Geldbetrag(Einstellungen.OpenAICreditTopUp);

    /// <summary>Das erfasste Monatsbudget.</summary>
    private decimal? Monatsbudget => Geldbetrag(Einstellungen.OpenAIBudget);

    /// <summary>
    /// The upper bound keeps the cast below decimal's maximum of about 7.9e28, where the conversion
    /// would throw; NaN, infinities, zero and negatives all mean "not set".
    /// </summary>
    private static decimal? Geldbetrag(double wert) => double.IsFinite(wert) && wert is > 0 and < 7.9e28
        ? (decimal)wert
        : null;

    /// <summary>
    /// Der erfasste Tag der letzten Aufladung; ein Zeitpunkt in der Zukunft zählt nicht.
    /// </summary>
    private DateTimeOffset? Aufladetag => Einstellungen.OpenAICreditSinceZeitpunkt is { } erfasst
        && erfasst <= DateTimeOffset.UtcNow
            ? erfasst
            : null;

    public override IEnumerable<Kennzahl> Kennzahlen
    {
        get
        {
            var stand = _stand;
            // With no snapshot no metrics are produced at all, not zero values.
            if (stand is null) yield break;

            var waehrung = stand.Costs.Currency;

            // Monatskosten, mit Hinweis bei einem auffälligen Tag.
            var auffaellig = CostAnomaly.Factor(
                    stand.Daily, (double)stand.Costs.Today) is { } ausreisser
                && ausreisser >= AusreisserSchwelle;
            yield return new(
                Kennung + "-monat",
                Texte.KennzahlMonat(Texte.KennzahlOpenAi),
                Texte.Geld(stand.Costs.Month, waehrung),
                Farbschluessel,
                auffaellig);

            // Das Restguthaben als eigene Kennzahl, nur mit erfasstem Aufladebetrag.
            if (Guthabenrest(stand) is { } rest)
            {
                yield return new(
                    Kennung + "-guthaben",
                    Texte.KennzahlGuthaben(Texte.KennzahlOpenAi),
                    Texte.Geld(rest, waehrung),
                    Farbschluessel,
                    rest <= 0);
            }
        }
    }

    /// <summary>Modelle: höchstens sechs Zeilen, der Rest als Sammelzeile.</summary>
    private void Modellliste(IReadOnlyList<CostLine> modelle, string waehrung)
    {
        foreach (var zeile in modelle.Take(Listendeckel))
        {
            // Vom Kern gelieferte Namen gehen durch die Übersetzung.
            Werte.Add(new(Sprache.AusDemKern(zeile.Name), Texte.Geld(zeile.Month, waehrung),
                Texte.GesamtNebentext(Texte.Geld(zeile.Total, waehrung))));
        }

        Restzeile(modelle.Count);
    }

    private void Projektliste(IReadOnlyList<OpenAIUsageClient.Project> projekte, string waehrung)
    {
        foreach (var zeile in projekte.Take(Listendeckel))
        {
            var nebentext = Texte.GesamtNebentext(Texte.Geld(zeile.Total, waehrung));
            // The key count is appended only when the project has at least one key.
            if (zeile.KeyCount > 0)
            {
                nebentext = Texte.Verbunden(nebentext, Texte.SchluesselAnzahl(zeile.KeyCount));
            }

            Werte.Add(new(Sprache.AusDemKern(zeile.Name), Texte.Geld(zeile.Month, waehrung), nebentext));
        }

        Restzeile(projekte.Count);
    }

    private void Restzeile(int gesamt)
    {
        // Exactly six rows need no summary row; only a longer list gets one.
        if (gesamt > Listendeckel)
        {
            Werte.Add(new(Texte.WeitereZeilen(gesamt - Listendeckel), string.Empty));
        }
    }

    private Limitzeile Balken(string titel, decimal wert, decimal bezug, double warn, double kritisch) => new(
        titel,
        new(titel, Anteil(wert, bezug), null),
        warn, kritisch, Anzeige);

    /// <summary>Anteil in Prozent; ohne positiven Bezug 0.</summary>
    private static double Anteil(decimal wert, decimal bezug) => bezug <= 0
        ? 0
        : (double)wert / (double)bezug * 100.0;

    // ---- Demo --------------------------------------

    public override void DemowerteZeigen()
    {
        // Demo values replace the snapshot and clear any error so the card renders as a normal
        // success.
        _stand = DemoWerte.OpenAiSchnappschuss();
        Fehler = null;
        Uebernommen();
    }

    internal decimal? ApiMonat => _stand?.Costs.Month;

    /// <summary>
    /// The fetch time travels with the month value so consumers can tell how current it is.
    /// </summary>
    internal Monatswert? Budgetwert => _stand is { } stand
        ? new Monatswert(stand.Costs.Month, stand.Costs.FetchedAt)
        : null;

}
