using AICockpit.Core;
using AICockpit.Core.Abstractions;
using AICockpit.Platform;

namespace AICockpit.Oberflaeche.Modell;

/// <summary>
/// xAI: das Guthaben eines Teams und, wo einer gesetzt ist, der Ausgabendeckel — über den
/// Management-Schlüssel (<see cref="XAIClient"/>). Das Team kommt aus den Einstellungen, sonst
/// ist es das erste, das der Schlüssel sehen darf.
/// </summary>
public sealed class XaiModell : Kartenmodell
{
    private readonly ICredentialStore _zugangsdaten;
    private readonly XAIClient _abfrage;
    private XAIClient.Stand? _stand;
    private string? _mannschaft;

    public XaiModell(ICredentialStore zugangsdaten, Einstellungen einstellungen, HttpClient? netz = null)
        : base("xai", Texte.AnbieterXai, "xai", einstellungen)
    {
        ArgumentNullException.ThrowIfNull(zugangsdaten);
        _zugangsdaten = zugangsdaten;
        _abfrage = new XAIClient(netz);
    }

    protected override double TaktSekunden => Einstellungen.XaiInterval;

    protected override async Task HolenAsync(CancellationToken abbruch)
    {
        // Read every tick, so a newly entered key takes effect on the next refresh.
        var schluessel = _zugangsdaten.ReadString(CredentialAccount.XaiManagementKey);
        if (string.IsNullOrWhiteSpace(schluessel))
        {
            _stand = null;
            _mannschaft = null;
            InhaltLeeren();
            Fehlschlag(Texte.KeinSchluesselXai);
            return;
        }
        XAIClient.Stand stand;
        try
        {
            // Die Mannschaft aus den Einstellungen; sonst die erste, die der Schlüssel sieht,
            // einmal geholt und danach wiederverwendet.
            var mannschaft = string.IsNullOrWhiteSpace(Einstellungen.XaiTeamId)
                ? _mannschaft
                : Einstellungen.XaiTeamId.Trim();
            if (mannschaft is null)
            {
                var mannschaften = await _abfrage.MannschaftenAsync(schluessel, abbruch).ConfigureAwait(true);
                if (mannschaften.Count == 0)
                {
                    _stand = null;
                    InhaltLeeren();
                    Fehlschlag(Texte.XaiKeineMannschaft);
                    return;
                }
                mannschaft = _mannschaft = mannschaften[0].Kennung;
            }
            stand = await _abfrage.StandAsync(schluessel, mannschaft, ct: abbruch).ConfigureAwait(true);
        }
        catch (ProviderError e) when (e.Kind == ProviderErrorKind.Unauthorized)
        {
            // The team is dropped as well, since a new key may see other teams.
            _mannschaft = null;
            _stand = null;
            InhaltLeeren();
            ZugangshinweisSetzen(Texte.ZugangXai);
            return;
        }
        _stand = stand;
        Aufzeichnen(UsageHistory.Series.XaiBalance, (double)stand.Guthaben);
        Uebernommen();
    }

    protected override void InhaltNeuBauen()
    {
        Zeilen.Clear();
        Werte.Clear();
        if (_stand is not { } stand) return;
        // xAI rechnet in US-Cent; die Beträge kommen ohne Währung.
        if (stand.Fenster is { } fenster)
        {
            Zeilen.Add(new Limitzeile(
                Texte.FensterAusgabendeckel, fenster,
                Einstellungen.WarnThreshold, Einstellungen.CriticalThreshold, Anzeige));
        }
        Werte.Add(new Wertzeile(Texte.WertGuthaben, Texte.Geld(stand.Guthaben, "USD"),
            farbschluessel: Farbschluessel,
            verlauf: Sparkline(UsageHistory.Series.XaiBalance)));
        // Without a cap set, the automatic one stands; without either (also when the cap could not
        // be read) there is no row rather than a guessed one.
        if ((stand.Deckel ?? stand.DeckelAutomatisch) is { } deckel)
            Werte.Add(new Wertzeile(Texte.FensterAusgabendeckel, Texte.Geld(deckel, "USD")));
        Kurzfassung = Texte.Geld(stand.Guthaben, "USD");
    }

    public override IEnumerable<Ringwert> Ringwerte
    {
        get
        {
            // Only a set cap fills a ring; the balance alone gives none.
            if (_stand?.Fenster is not { } fenster) yield break;
            yield return new Ringwert(Kennung + "-deckel", Texte.AnbieterXai, fenster.UsedPercent);
        }
    }

    public override void DemowerteZeigen()
    {
        _stand = DemoWerte.Xai();
        Fehler = null;
        Uebernommen();
    }
}
