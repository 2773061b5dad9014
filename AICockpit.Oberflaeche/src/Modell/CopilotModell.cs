/*
 * Shows the month's billed request counts: each tick reads a token from the credential store,
 * resolves the account name once and caches it, then fetches the current state and records the
 * request count into the usage history. A missing token, a missing account name or an Unauthorized
 * error clears the shown content; Unauthorized also drops the cached name so the next tick asks
 * again. ApiMonat and Budgetwert expose the fetched amount, Budgetwert with its fetch time, for
 * code that compares monthly costs.
 */
using AICockpit.Core;
using AICockpit.Core.Abstractions;
using AICockpit.Platform;

namespace AICockpit.Oberflaeche.Modell;
// Was die GitHub-Copilot-Karte anzeigt: die abgerechneten Requests des Monats.
public sealed class CopilotModell : Kartenmodell
{
    private readonly ICredentialStore _zugangsdaten;
    private readonly CopilotClient _abfrage;
    private CopilotClient.Stand? _stand;
    private string? _nutzer;
    /// <summary>
    /// At most this many per-model rows are shown, taken in the order the client returns them.
    /// </summary>
    private const int Postendeckel = 3;
    internal decimal? ApiMonat => _stand?.Betrag;
    internal Kostenbremse.Monatswert? Budgetwert =>
        _stand is { } stand ? new Kostenbremse.Monatswert(stand.Betrag, stand.FetchedAt) : null;
    public CopilotModell(
        ICredentialStore zugangsdaten,
        AICockpit.Platform.Einstellungen einstellungen,
        System.Net.Http.HttpClient? verbindung = null)
        : base("copilot", Texte.AnbieterCopilot, "copilot", einstellungen)
    {
        ArgumentNullException.ThrowIfNull(zugangsdaten);
        _zugangsdaten = zugangsdaten;
        _abfrage = new CopilotClient(verbindung);
    }
    protected override double TaktSekunden => Einstellungen.CopilotInterval;
    protected override async Task HolenAsync(CancellationToken abbruch)
    {
        var token = _zugangsdaten.ReadString("github-token");
        if (string.IsNullOrWhiteSpace(token))
        {
            _stand = null;
            _nutzer = null;
            InhaltLeeren();
            Fehlschlag(Texte.CopilotKeinToken);
            return;
        }
        try
        {
            // Den Anmeldenamen nur einmal holen und danach wiederverwenden.
            var nutzer = _nutzer;
            if (string.IsNullOrWhiteSpace(nutzer))
            {
                nutzer = await _abfrage.NutzernameAsync(token, abbruch).ConfigureAwait(true);
                if (string.IsNullOrWhiteSpace(nutzer))
                {
                    _stand = null;
                    InhaltLeeren();
                    Fehlschlag(Texte.CopilotOhneAnmeldename);
                    return;
                }
                _nutzer = nutzer;
            }
            var stand = await _abfrage.StandAsync(token, nutzer, ct: abbruch).ConfigureAwait(true);
            _stand = stand;
            Aufzeichnen(UsageHistory.Series.CopilotAnfragen, stand.Anfragen);
        }
        catch (ProviderError e) when ((e.Kind is ProviderErrorKind.Unauthorized) && !Quellenzustand.IstAbbruch(e))
        {
            _nutzer = null;
            _stand = null;
            InhaltLeeren();
            ZugangshinweisSetzen(Texte.CopilotZugangPruefen);
            return;
        }
        // Reached only after a successful fetch.
        Uebernommen();
    }
    protected override void InhaltNeuBauen()
    {
        Zeilen.Clear();
        Werte.Clear();
        if (_stand is not { } stand) return;
        var anfragen = Texte.CopilotAnfragenzahl(stand.Anfragen);
        Werte.Add(new Wertzeile(Texte.CopilotZaehler(stand.Weg), anfragen,
            null, Farbschluessel,
            Sparkline(UsageHistory.Series.CopilotAnfragen)));
        // Included and extra-billed counts get rows only when above zero; the dollar amount
        // appears only together with billed requests.
        if (stand.Inbegriffen > 0) Werte.Add(new Wertzeile(Texte.CopilotVomAboGedeckt, Texte.CopilotAnfragenzahl(stand.Inbegriffen)));
        if (stand.Berechnet > 0)
        {
            Werte.Add(new Wertzeile(Texte.CopilotZusaetzlichBerechnet, Texte.CopilotAnfragenzahl(stand.Berechnet)));
            Werte.Add(new Wertzeile(Texte.CopilotMehrverbrauch, Texte.Geld(stand.Betrag, "USD")));
        }
        foreach (var posten in stand.Modelle.Take(Postendeckel))
        {
            Werte.Add(new Wertzeile(Sprache.AusDemKern(posten.Modell),
                Texte.CopilotAnfragenzahl(posten.Anfragen)));
        }
        if (stand.Zuruecksetzung is { } stichtag)
            Werte.Add(new Wertzeile(Texte.CopilotZaehlerBeginntNeu(Texte.CopilotStichtag(stichtag)), string.Empty));
        Werte.Add(new Wertzeile(Texte.CopilotNurPrivateAbos, string.Empty));
        // The amount joins the summary only when above zero, and the summary never warns.
        Kurzfassung = stand.Betrag > 0m
            ? Texte.Kurzfassung([Texte.CopilotKurz(anfragen, stand.Weg), Texte.Geld(stand.Betrag, "USD")])
            : Texte.CopilotKurz(anfragen, stand.Weg);
        KurzfassungWarnt = false;
    }
    public override IEnumerable<Kennzahl> Kennzahlen
    {
        get
        {
            // At most one figure, and only once a state has been fetched.
            if (_stand is not { } stand) yield break;
            yield return new Kennzahl(
                $"{Kennung}-anfragen", Texte.KennzahlCopilot,
                Texte.CopilotAnfragenzahl(stand.Anfragen), Farbschluessel,
                false);
        }
    }
    public override void DemowerteZeigen()
    {
        _stand = DemoWerte.Copilot();
        Fehler = null;
        Uebernommen();
    }
}
