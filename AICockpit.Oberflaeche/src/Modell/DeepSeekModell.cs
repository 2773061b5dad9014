/*
 * Shows the account balances for a key read from the credential store: each tick fetches the
 * state, records the first balance's total into the usage history and builds three rows per
 * balance. A missing key clears the content with a message, and Unauthorized clears it with an
 * access hint; other errors leave this method with the previous state kept.
 */
using AICockpit.Core;
using AICockpit.Core.Abstractions;
using AICockpit.Platform;

namespace AICockpit.Oberflaeche.Modell;
// Was die DeepSeek-Karte anzeigt.
public sealed class DeepSeekModell : Kartenmodell
{
    private readonly ICredentialStore _zugangsdaten;
    private readonly DeepSeekClient _abfrage;
    private DeepSeekClient.Stand? _stand;
    public DeepSeekModell(
        ICredentialStore zugangsdaten,
        AICockpit.Platform.Einstellungen einstellungen,
        System.Net.Http.HttpClient? netz = null)
        : base("deepseek", Texte.AnbieterDeepSeek, "deepSeek", einstellungen)
    {
        ArgumentNullException.ThrowIfNull(zugangsdaten);
        _zugangsdaten = zugangsdaten;
        _abfrage = new DeepSeekClient(netz);
    }
    protected override double TaktSekunden => Einstellungen.DeepSeekInterval;
    protected override async Task HolenAsync(CancellationToken abbruch)
    {
        var token = _zugangsdaten.ReadString("deepseek-api-key");
        if (string.IsNullOrWhiteSpace(token))
        {
            _stand = null;
            InhaltLeeren();
            Fehlschlag(Texte.KeinSchluesselDeepSeek);
            return;
        }
        DeepSeekClient.Stand stand;
        try
        {
            stand = await _abfrage.StandAsync(token, ct: abbruch)
                .ConfigureAwait(true);
        }
        catch (ProviderError e) when (e.Kind == ProviderErrorKind.Unauthorized)
        {
            _stand = null;
            InhaltLeeren();
            ZugangshinweisSetzen(Texte.ZugangDeepSeek);
            return;
        }
        _stand = stand;
        // Only the first balance is recorded, so with several currencies the history follows the
        // first one.
        if (stand.Guthaben.Count > 0)
            Aufzeichnen(UsageHistory.Series.DeepSeekBalance,
                (double)stand.Guthaben[0].Gesamt);
        Uebernommen();
    }
    protected override void InhaltNeuBauen()
    {
        Zeilen.Clear();
        Werte.Clear();
        if (_stand is not { } stand) return;
        // A blocked account gets a red row ahead of the balances and makes the summary warn.
        if (!stand.Verfuegbar)
            Werte.Add(new Wertzeile(Texte.DeepSeekAufrufe, Texte.DeepSeekGesperrt, null, "red"));
        for (var i = 0; i < stand.Guthaben.Count; i++)
        {
            var b = stand.Guthaben[i];
            // Only the first balance carries the card colour and the sparkline.
            var erster = i == 0;
            Werte.Add(new Wertzeile(Texte.WertGuthaben, Texte.Geld(b.Gesamt, b.Waehrung),
                null, erster ? Farbschluessel : null,
                erster ? Sparkline(UsageHistory.Series.DeepSeekBalance) : null));
            Werte.Add(new Wertzeile(Texte.WertGutschein, Texte.Geld(b.Geschenkt, b.Waehrung)));
            Werte.Add(new Wertzeile(Texte.WertBarguthaben, Texte.Geld(b.Aufgeladen, b.Waehrung)));
        }
        // The summary shows the first balance only, or nothing when the list is empty.
        Kurzfassung = stand.Guthaben.Count > 0
            ? Texte.Geld(stand.Guthaben[0].Gesamt, stand.Guthaben[0].Waehrung) : null;
        KurzfassungWarnt = !stand.Verfuegbar;
    }
    public override void DemowerteZeigen()
    {
        _stand = DemoWerte.DeepSeek();
        Fehler = null;
        Uebernommen();
    }
}
