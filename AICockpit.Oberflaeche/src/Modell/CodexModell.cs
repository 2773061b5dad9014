/*
 * Fetches and shows the usage limits for the card, first by a live request with the stored sign-in
 * token and, when that does not succeed, through a local app server and then the newest limits
 * found in session logs under the tool's root folder. Every source that yields limits goes through
 * Uebernehmen, which stores them in _limits and records the window percentages into the usage
 * history; InhaltNeuBauen later turns _limits into rows. The counter _abmeldung is shared by the
 * fetch and Abmelden: the live path compares it with a snapshot after each await, so a sign-out
 * during a fetch keeps that fetch from saving tokens or taking results. Credit data is fetched at
 * most once per CodexCreditClient.Takt, and that wait is reset after sign-in, sign-out, a
 * credential re-read and demo changes.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using AICockpit.Core;
using AICockpit.Core.Abstractions;
using AICockpit.Platform;

namespace AICockpit.Oberflaeche.Modell;
// Was die chatGPT-Karte anzeigt und was sie tun kann: anmelden, abmelden,
// neu abrufen.
//
// WOHER DIE ZAHLEN KOMMEN
//
//   1. LIVE  - der Live-Abruf ueber chatgpt.com mit dem eigenen Anmelde-
//              Token.
//   2. RUECKFALL - der Codex-App-Server oder die letzten in Codex' eigenen
//              Sitzungsprotokollen festgehaltenen Grenzen.
public sealed class CodexModell : Kartenmodell
{
    private readonly IPathProvider _pfade;
    private readonly ICredentialStore? _zugangsdaten;
    private readonly CodexAuth _anmeldedienst;
    private readonly CodexUsageClient _abfrage;
    private readonly CodexCreditClient _guthabenabfrage;
    /// <summary>
    /// App server reused across ticks while the configured binary path stored in _dienstpfad stays
    /// the same; DienstSicherstellen replaces it otherwise.
    /// </summary>
    private CodexAppServer? _dienst;
    private string? _dienstpfad;
    /// <summary>
    /// Last limits from any source; a failing fallback keeps them on the card, and they are null
    /// before the first result and after sign-out, a credential re-read or leaving demo mode.
    /// </summary>
    private CodexLimits? _limits;
    private CodexCreditClient.Status? _guthaben;
    // Zaehler gegen Abmelden und Anmelden, die mitten im Abruf kommen.
    private int _abmeldung;
    private bool _angemeldet;
    /// <summary>
    /// Access problem text; when set, HolenAsync shows it instead of any error, and ZugangKaputt
    /// reports true.
    /// </summary>
    private string? _zugangshinweis;
    /// <summary>
    /// Error from the live path, kept because the fallback calls Fehlschlag and changes Fehler;
    /// HolenAsync puts it back afterwards, even when the fallback found limits.
    /// </summary>
    private string? _livefehler;
    /// <summary>
    /// Earliest time for the next credit request; MinValue makes the next successful live fetch
    /// request credit data at once.
    /// </summary>
    private DateTimeOffset _guthabenFaellig = DateTimeOffset.MinValue;
    /// <summary>
    /// Without a credential store the live path returns false on every tick and no sign-in commands
    /// appear; reading the state here makes Angemeldet correct before the first fetch.
    /// </summary>
    public CodexModell(
        Einstellungen einstellungen,
        ICredentialStore? zugangsdaten = null,
        IPathProvider? pfade = null,
        HttpClient? netz = null)
        : base("chatgpt", Texte.AnbieterChatGpt, "chatGPT", einstellungen)
    {
        _pfade = pfade ?? new PathProvider();
        _zugangsdaten = zugangsdaten;
        _anmeldedienst = new CodexAuth(netz);
        // Both clients get the same optional HttpClient and user agent string.
        _abfrage = new CodexUsageClient(netz, "AI-Cockpit/1.0 (Windows)");
        _guthabenabfrage = new CodexCreditClient(netz, "AI-Cockpit/1.0 (Windows)");
        ZugangszustandLesen();
    }
    protected override double TaktSekunden => Einstellungen.CodexInterval;
    protected override async Task HolenAsync(CancellationToken abbruch)
    {
        // True means limits were taken live, so the app server and logs are not consulted in this
        // tick.
        if (await LiveAsync(abbruch).ConfigureAwait(true)) return;
        await DienstUndProtokollAsync(abbruch).ConfigureAwait(true);
        // Ohne Anmeldung steht unten der Anmelde-Hinweis - eine Fehlermeldung
        // daneben waere irrefuehrend.
        if (!string.IsNullOrEmpty(_zugangshinweis)) ZugangshinweisSetzen(_zugangshinweis);
        else if (!string.IsNullOrEmpty(_livefehler)) Fehler = _livefehler;
    }
    // ===================== live über chatgpt.com ============================
    private async Task<bool> LiveAsync(CancellationToken abbruch)
    {
        // Cleared at the start of every tick so hints from an earlier tick do not outlive a
        // different outcome.
        _zugangshinweis = null;
        _livefehler = null;
        if (_zugangsdaten is null) return false;
        CodexToken token;
        // Unreadable and Denied still count as signed in, so the sign-out command stays, but they
        // set a hint and fall back; only the default case clears the sign-in flag and drops stale
        // credit data.
        switch (CodexAblage.InspectCodexToken(_zugangsdaten))
        {
            case CodexTokenLookup.Tokens found:
                _angemeldet = true;
                token = found.Value;
                break;
            case CodexTokenLookup.Unreadable:
                _angemeldet = true;
                _zugangshinweis = Texte.ChatGptAnmeldungUnlesbar;
                return false;
            case CodexTokenLookup.Denied:
                // Dieser Rueckgabewert bedeutet NICHT "es gibt keinen Token":
                // der Eintrag besteht, nur die Erlaubnisliste sagt Nein.
                // Anmelden hilft dabei nicht.
                _angemeldet = true;
                _zugangshinweis = Texte.ZugangsdatenVerweigert;
                return false;
            default:
                _angemeldet = false;
                _guthaben = null;
                return false;
        }
        // Stand kurz vor dem Tausch. Ein Abruf, der mitten im Lauf durch
        // Abmelden verworfen wurde, soll die Anmeldedaten nicht wieder
        // einspielen.
        var stand = _abmeldung;
        // Einmal pro Tick hoechstens eine Erneuerung.
        var schonErneuert = false;
        try
        {
            // A token that already reports itself expired is renewed before use, and the renewed
            // token is written back to the store.
            if (token.IsExpired)
            {
                token = await _anmeldedienst.ErneuereAsync(token, abbruch).ConfigureAwait(true);
                // If Abmelden ran during the renewal, the counter no longer matches the snapshot
                // and the renewed token is dropped instead of being saved again.
                if (stand != _abmeldung) return false;
                TokenSichern(token);
                schonErneuert = true;
            }
            CodexLimits limits;
            try
            {
                limits = await _abfrage.FetchAsync(token.AccessToken, token.AccountId, ct: abbruch)
                    .ConfigureAwait(true);
            }
            catch (ProviderError e) when (e.Kind == ProviderErrorKind.Unauthorized && !schonErneuert)
            {
                // Abgelaufener Anmelde-Token: denselben Ruf einmal mit frisch
                // geholtem Token wiederholen.
                token = await _anmeldedienst.ErneuereAsync(token, abbruch).ConfigureAwait(true);
                if (stand != _abmeldung) return false;
                TokenSichern(token);
                limits = await _abfrage.FetchAsync(token.AccessToken, token.AccountId, ct: abbruch)
                    .ConfigureAwait(true);
            }
            // Checked again after the last request so the results of a session that has since been
            // signed out are not shown.
            if (stand != _abmeldung) return false;
            // Credits are loaded before Uebernehmen so the rebuilt rows include them; a
            // ProviderError here also discards the live limits, and the tick falls back.
            await GuthabenNachziehenAsync(token, abbruch).ConfigureAwait(true);
            Uebernehmen(limits);
            return true;
        }
        catch (ProviderError e) when (e.Kind <= ProviderErrorKind.Unauthorized)
        {
            _zugangshinweis = Texte.ZugangCodex;
            return false;
        }
        catch (Exception e) when ((e is ProviderError or HttpRequestException) && !Quellenzustand.IstAbbruch(e))
        {
            // Netzfehler, Antwort ohne Grenzen usw.: der ANDERE Weg (App-Server,
            // Protokoll) darf weiter versucht werden.
            Fehlschlag(e);
            _livefehler = Fehler;
            return false;
        }
    }
    private void TokenSichern(CodexToken token)
    {
        // Without a store the renewed token is used only for the rest of this tick.
        if (_zugangsdaten is null) return;
        CodexAblage.WriteCodexToken(_zugangsdaten, token);
    }
    private async Task GuthabenNachziehenAsync(CodexToken token, CancellationToken abbruch)
    {
        var jetzt = DateTimeOffset.UtcNow;
        // Nicht oefter als einmal pro Takt abrufen.
        if (jetzt < _guthabenFaellig)
        {
            return;
        }
        // The due time moves forward before the await, so a failing credit request is not repeated
        // until the interval has passed.
        _guthabenFaellig = jetzt + CodexCreditClient.Takt;
        _guthaben = await _guthabenabfrage.FetchAsync(token.AccessToken, token.AccountId, ct: abbruch)
            .ConfigureAwait(true);
    }
    // ===================== Dienst + Protokoll (Rueckfall) ===================
    private async Task DienstUndProtokollAsync(CancellationToken abbruch)
    {
        // The fallback picks one message when the app server cannot be used: not signed in, server
        // not found, or the server's error text; it is reported even when the session logs then
        // supply limits.
        var angemeldet = CodexAccount.IsSignedIn(_pfade);
        var dienst = DienstSicherstellen();
        string? meldung;
        if (!angemeldet)
        {
            meldung = Texte.CodexNichtAngemeldet;
        }
        else if (dienst is null || !dienst.IsAvailable)
        {
            meldung = Texte.CodexNichtGefunden;
        }
        else
        {
            try
            {
                var limits = await dienst.ReadLimitsAsync(abbruch).ConfigureAwait(true);
                Uebernehmen(limits);
                return;
            }
            catch (ProviderError e) when (!Quellenzustand.IstAbbruch(e))
            {
                meldung = Texte.Fehlertext(e);
            }
        }
        // Logs are searched in the sessions folder under the tool root; a missing folder gives
        // null without calling the parser.
        var wurzel = Path.Combine(_pfade.CodexRoot, "sessions");
        // Dateisystem ausserhalb des UI-Threads.
        var protokoll = await Task.Run(
            () => Directory.Exists(wurzel)
                ? CodexLogParser.LatestLimits(wurzel, 12)
                : null,
            abbruch).ConfigureAwait(true);
        // Log limits are taken but still paired with the message, so the card keeps showing why
        // the app server path failed.
        if (protokoll is not null)
        {
            Uebernehmen(protokoll);
            Fehlschlag(meldung);
            return;
        }
        // When the logs also give nothing, earlier limits stay on the card; the content is cleared
        // only if there were none.
        if (_limits is null) InhaltLeeren();
        Fehlschlag(meldung);
    }
    /// <summary>
    /// Every successful source ends here: the limits become current and each present window's used
    /// percentage goes to its own history series, which later feeds the sparkline and projection
    /// rows.
    /// </summary>
    private void Uebernehmen(CodexLimits limits)
    {
        _limits = limits;
        if (limits.FiveHour is { } fuenf)
            Aufzeichnen(UsageHistory.Series.CodexFiveHour, fuenf.UsedPercent);
        if (limits.Weekly is { } woche)
            Aufzeichnen(UsageHistory.Series.CodexWeekly, woche.UsedPercent);
        Uebernommen();
    }
    /// <summary>
    /// Rows are rebuilt from scratch from _limits; with no limits both lists stay empty and no
    /// summary is built.
    /// </summary>
    protected override void InhaltNeuBauen()
    {
        Zeilen.Clear();
        Werte.Clear();
        if (_limits is not { } limits) return;
        var warn = Einstellungen.WarnThreshold;
        var crit = Einstellungen.CriticalThreshold;
        if (limits.FiveHour is { } fuenf)
        {
            var reihe = UsageHistory.Series.CodexFiveHour;
            Zeilen.Add(new Limitzeile(
                Texte.FensterFuenfStunden, fuenf, warn, crit,
                Anzeige, null, Sparkline(reihe),
                Hochrechnung(reihe, fuenf), ZeigtZeitmarke));
        }
        if (limits.Weekly is { } woche)
        {
            var reihe = UsageHistory.Series.CodexWeekly;
            Zeilen.Add(new Limitzeile(
                Texte.FensterSiebenTage, woche, warn, crit,
                Anzeige, null, Sparkline(reihe),
                Hochrechnung(reihe, woche), ZeigtZeitmarke));
        }
        Kurzfassungbauen(limits, warn);
        // The plan name is shown with its first letter upper-cased; the length pattern keeps empty
        // strings away from Grossanfang.
        if (limits.PlanType is { Length: > 0 } tarif)
        {
            Werte.Add(new Wertzeile(Texte.WertTarif, Grossanfang(tarif)));
        }
        GuthabenzeileBauen(limits);
        if (limits.Source == CodexSource.SessionLog)
        {
            // Der ehrliche Hinweis, wenn die Zahl aus einem Sitzungsprotokoll
            // kommt und nicht aus dem eigenen Abruf.
            Werte.Add(new Wertzeile(
                Texte.WertQuelle, Texte.QuelleSitzungsprotokoll,
                Texte.StandVom(Texte.Zeitpunkt(limits.ObservedAt))));
        }
        // With neither window present and no error set, the card reports that no limits were found
        // instead of showing an empty body.
        if (Zeilen.Count == 0 && Fehler is null)
        {
            Fehlschlag(Texte.CodexKeineLimits);
        }
    }
    /// <summary>
    /// The balance from the limits response is shown even without separate credit data; monthly
    /// spending appears only when above zero, and reset credits only when there is at least one,
    /// with their expiry date or the other text when no expiry is given.
    /// </summary>
    private void GuthabenzeileBauen(CodexLimits limits)
    {
        var satz = Guthabentext(limits);
        if (satz is not null)
        {
            Werte.Add(new Wertzeile(Texte.WertGuthabenCodex, satz));
        }
        if (_guthaben is not { } abgerufen)
        {
            return;
        }
        if (abgerufen.SpentThisMonth is { } verbraucht && verbraucht > 0m)
        {
            Werte.Add(new Wertzeile(
                Texte.WertVerbraucht, Texte.Credits(verbraucht),
                Texte.SeitMonatsbeginn));
        }
        if (abgerufen.AvailableResetCredits > 0)
        {
            Werte.Add(new Wertzeile(
                Texte.WertFensterReset, Texte.Anzahl(abgerufen.AvailableResetCredits),
                abgerufen.NextResetCreditExpiry is { } faellt
                    ? Texte.FensterResetVerfaellt(Texte.Datum(faellt))
                    : Texte.FensterResetKostenlos));
        }
    }
    /// <summary>
    /// Null or empty input gives null, and a value that does not parse is returned unchanged;
    /// NumberStyles.Number with the invariant culture accepts thousands separators, so "1,234.50"
    /// becomes 1234.50 before formatting.
    /// </summary>
    private static string? Guthabentext(CodexLimits limits)
    {
        var roh = limits.CreditBalance;
        if (roh is not { Length: > 0 }) return null;
        // Eine Zahl wird als Zahl gezeigt, sonst der Text wie geliefert.
        if (!decimal.TryParse(
                roh, NumberStyles.Number, CultureInfo.InvariantCulture, out var zahl)) return roh;
        return Texte.Credits(zahl);
    }
    /// <summary>
    /// Same balance text as in the rows and summary; null until limits exist.
    /// </summary>
    public string? Guthaben => _limits is { } limits ? Guthabentext(limits) : null;
    private static string Grossanfang(string wert)
    {
        // Needs at least one character; the only caller checks the length first.
        return wert[..1].ToUpperInvariant() + wert[1..];
    }
    // ----------------------------- Codex-Dienst -----------------------------
    private CodexAppServer? DienstSicherstellen()
    {
        var eingestellt = Einstellungen.CodexBinaryPath;
        if (_dienst is not null && string.Equals(_dienstpfad, eingestellt, StringComparison.Ordinal))
        {
            return _dienst;
        }
        _dienst?.Dispose();
        _dienst = new CodexAppServer(Suchpfad(eingestellt));
        _dienstpfad = eingestellt;
        return _dienst;
    }
    // Nur ein Wert mit Pfadtrenner gilt als Pfad, ein blosser Programmname nicht.
    private static string? Suchpfad(string? eingestellt)
    {
        if (string.IsNullOrWhiteSpace(eingestellt)) return null;
        var wert = eingestellt.Trim();
        var trennt = wert.Contains(Path.DirectorySeparatorChar, StringComparison.Ordinal)
            || wert.Contains(Path.AltDirectorySeparatorChar, StringComparison.Ordinal);
        return trennt ? wert : null;
    }
    public override void Dispose()
    {
        _dienst?.Dispose();
        _dienst = null;
        base.Dispose();
    }
    /// <summary>
    /// The summary joins each present window's percentage and, only when there is at least one
    /// window, the balance text; it warns when any window reaches the warning threshold, e.g. 82
    /// against 80. With no window the summary is null.
    /// </summary>
    private void Kurzfassungbauen(CodexLimits limits, double warn)
    {
        List<string> teile = [];
        var warnt = false;
        if (limits.FiveHour is { } fuenf)
        {
            teile.Add(Texte.KurzWert(Texte.KurzFuenfStunden, Texte.Anteil(fuenf.UsedPercent, Anzeige)));
            warnt |= fuenf.UsedPercent >= warn;
        }
        if (limits.Weekly is { } woche)
        {
            teile.Add(Texte.KurzWert(Texte.KurzSiebenTage, Texte.Anteil(woche.UsedPercent, Anzeige)));
            warnt |= woche.UsedPercent >= warn;
        }
        if (teile.Count > 0)
        {
            var guthaben = Guthabentext(limits);
            if (guthaben is not null) teile.Add(guthaben);
        }
        Kurzfassung = teile.Count > 0 ? Texte.Kurzfassung(teile) : null;
        KurzfassungWarnt = warnt;
    }
    /// <summary>
    /// Yields at most one figure, for the five-hour window; a weekly window alone yields nothing.
    /// </summary>
    public override IEnumerable<Kennzahl> Kennzahlen
    {
        get
        {
            if (_limits?.FiveHour is not { } fenster)
            {
                yield break;
            }
            yield return new Kennzahl(
                $"{Kennung}-5h",
                Texte.KennzahlFenster(Texte.AnbieterChatGpt, Texte.KurzFuenfStunden),
                Texte.Anteil(fenster.UsedPercent, Anzeige), Farbschluessel,
                fenster.UsedPercent >= Einstellungen.WarnThreshold);
        }
    }
    /// <summary>
    /// Up to two ring values, with ids ending in -5h and -7d.
    /// </summary>
    public override IEnumerable<Ringwert> Ringwerte
    {
        get
        {
            if (_limits is not { } limits) yield break;
            if (limits.FiveHour is { } fuenf)
                yield return new Ringwert($"{Kennung}-5h",
                    Texte.KennzahlFenster(Texte.AnbieterChatGpt, Texte.KurzFuenfStunden), fuenf.UsedPercent);
            if (limits.Weekly is { } woche)
                yield return new Ringwert($"{Kennung}-7d",
                    Texte.KennzahlFenster(Texte.AnbieterChatGpt, Texte.KurzSiebenTage), woche.UsedPercent);
        }
    }
    // =========================== Zugang Anmeldung ===========================
    public bool Angemeldet => _angemeldet;
    public bool ZugangKaputt => !string.IsNullOrEmpty(_zugangshinweis);
    public event EventHandler? AnmeldungGewuenscht;
    public void AnmeldungAnfordern() => AnmeldungGewuenscht?.Invoke(this, EventArgs.Empty);
    /// <summary>
    /// No commands without a credential store or in demo mode; signed out offers only sign-in,
    /// signed in offers sign-out, plus sign-in again while an access hint is present.
    /// </summary>
    protected override IReadOnlyList<Kartenbefehl> EigeneBefehle
    {
        get
        {
            if (_zugangsdaten is null || DemoLaeuft)
            {
                return [];
            }
            var anmelden = new Kartenbefehl(Texte.ChatGptAnmelden, () => AnmeldungGewuenscht?.Invoke(this, EventArgs.Empty));
            if (!_angemeldet)
            {
                return [anmelden];
            }
            var abmelden = new Kartenbefehl(Texte.Abmelden, Abmelden);
            return ZugangKaputt ? [anmelden, abmelden] : [abmelden];
        }
    }
    /// <summary>
    /// Die App hat die Anmeldung beim Anbieter erledigt: den Zustand lesen, eine
    /// mitgebrachte Fehlermeldung nicht weiter anzeigen und holen.
    /// </summary>
    public void NachAnmeldung()
    {
        // Resetting the credit due time makes the next successful fetch load credit data at once.
        ZugangszustandLesen();
        _livefehler = null;
        _guthabenFaellig = DateTimeOffset.MinValue;
        Fehler = null;
        Melden();
        JetztAbrufen();
    }
    public void Abmelden()
    {
        // Vor der Arbeit: ein laufender Abruf soll die eben geloeschte
        // Anmeldung nicht noch einmal festhalten.
        _abmeldung++;
        // After the token is deleted, all cached limits and credit data are dropped so the card
        // shows no old numbers while the refetch runs.
        if (_zugangsdaten is not null) CodexAblage.DeleteCodexToken(_zugangsdaten);
        _angemeldet = false;
        KennzahlZugang = false;
        _zugangshinweis = null;
        _livefehler = null;
        _limits = null;
        _guthaben = null;
        _guthabenFaellig = DateTimeOffset.MinValue;
        InhaltLeeren();
        Fehlschlag(Texte.NichtAngemeldet);
        Melden();
        JetztAbrufen();
    }
    /// <summary>
    /// Mirrors the switch in LiveAsync without fetching; KennzahlZugang follows the sign-in flag,
    /// so Unreadable and Denied count as access as well.
    /// </summary>
    private void ZugangszustandLesen()
    {
        if (_zugangsdaten is null)
        {
            _angemeldet = false;
            _zugangshinweis = null;
            return;
        }
        switch (CodexAblage.InspectCodexToken(_zugangsdaten))
        {
            case CodexTokenLookup.Tokens: _angemeldet = true; _zugangshinweis = null; break;
            case CodexTokenLookup.Unreadable:
                _angemeldet = true;
                _zugangshinweis = Texte.ChatGptAnmeldungUnlesbar;
                break;
            case CodexTokenLookup.Denied:
                _angemeldet = true;
                _zugangshinweis = Texte.ZugangsdatenVerweigert;
                break;
            default:
                _angemeldet = false;
                _zugangshinweis = null;
                break;
        }
        KennzahlZugang = _angemeldet;
    }
    /// <summary>
    /// Drops all cached data before re-reading, so the card starts empty for whatever credential
    /// state is found; no fetch is started here.
    /// </summary>
    public override void ZugangszustandNeuLesen()
    {
        _limits = null;
        _guthaben = null;
        _guthabenFaellig = DateTimeOffset.MinValue;
        _livefehler = null;
        InhaltLeeren();
        ZugangszustandLesen();
    }
    /// <summary>
    /// Raises change notices for the sign-in and command properties before the base notifications.
    /// </summary>
    protected override void Melden()
    {
        Melden(nameof(Angemeldet));
        Melden(nameof(ZugangKaputt));
        Melden(nameof(Befehle));
        Melden(nameof(ZeigtBefehle));
        base.Melden();
    }

    /// <summary>
    /// Demo data bypasses Uebernehmen, so nothing is written to the usage history.
    /// </summary>
    public override void DemowerteZeigen()
    {
        _limits = DemoWerte.Codex();
        _guthaben = DemoWerte.CodexGuthaben();
        _guthabenFaellig = DateTimeOffset.MinValue;
        Fehler = null;
        Uebernommen();
    }
    public override void DemowerteVerlassen()
    {
        // Clears the demo limits and credits before the base class leaves demo mode.
        _limits = null;
        _guthaben = null;
        _guthabenFaellig = DateTimeOffset.MinValue;
        base.DemowerteVerlassen();
    }
}
