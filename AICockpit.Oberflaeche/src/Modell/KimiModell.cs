/*
 * Polls Kimi for two independent halves, the account balance through the API key and the coding
 * quota through the coding token, and keeps each half in its own field between polls. HolenAsync
 * reads both credentials, queries only the present ones, and clears a half whose credential has
 * gone or was rejected. It then reports the outcome through the base card's success, rebuild, hint
 * or failure calls. InhaltNeuBauen turns whatever the two fields hold into rows, and Ringwerte
 * exposes the quota as a ring.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using AICockpit.Core;
using AICockpit.Core.Abstractions;
using AICockpit.Platform;

namespace AICockpit.Oberflaeche.Modell;

/// <summary>
/// Das Kimi-Modell — der Quellen-Abfrager neben allen anderen Anbietern
/// (<see cref="Kartenmodell"/>). Zwei Zugänge, zwei Abfragen: der
/// API-Schlüssel liefert den Kontostand, der Coding-Token das
/// Coding-Kontingent — jede Hälfte steht für sich (Schema in
/// <see cref="KimiClient"/>). Ohne jeden Zugang steht der Hinweis auf den
/// fehlenden Schlüssel; ein abgelehnter Zugang räumt seine Hälfte und zeigt
/// einen Zugangshinweis, ein anderer Abfragefehler zeigt den Fehlertext,
/// der letzte Stand bleibt dabei stehen.
/// </summary>
public sealed class KimiModell : Kartenmodell
{
    private readonly ICredentialStore _zugangsdaten;
    private readonly KimiClient _abfrage;
    /// <summary>
    /// Null means that half is not shown; on a non-rejection error the field keeps its last value,
    /// so the previous state stays on screen.
    /// </summary>
    private KimiClient.Balance? _kontostand;
    private KimiClient.CodingQuota? _kontingent;

    public KimiModell(ICredentialStore zugangsdaten, Einstellungen einstellungen, HttpClient? netz = null)
        : base(
            "kimi",
            Texte.AnbieterKimi,
            "kimi",
            einstellungen)
    {
        ArgumentNullException.ThrowIfNull(zugangsdaten);
        _zugangsdaten = zugangsdaten;
        _abfrage = new KimiClient(netz);
        // Called here as well as in each poll, so the region label is right before the first
        // fetch.
        EtikettNachziehen();
    }

    protected override double TaktSekunden => Einstellungen.KimiInterval;

    /// <summary>
    /// Unknown or empty region text falls back to International; parsing ignores case.
    /// </summary>
    private KimiClient.Region Region =>
        Enum.TryParse(Einstellungen.KimiRegion, ignoreCase: true, out KimiClient.Region gewaehlt)
            ? gewaehlt
            : KimiClient.Region.International;

    private void EtikettNachziehen() => Etikett =
        Region == KimiClient.Region.China
            ? Texte.EtikettKimiChina
            : Texte.EtikettKimiInternational;

    protected override async Task HolenAsync(CancellationToken abbruch)
    {
        // The region setting may change between polls, so the label is recomputed on every fetch.
        EtikettNachziehen();
        var api = Hinterlegt("kimi-api-key");
        var token = Hinterlegt("kimi-coding-token");
        // With neither credential there is nothing to query: both halves and the content are
        // cleared and only the missing-key failure is reported.
        if (api is null && token is null)
        {
            _kontostand = null;
            _kontingent = null;
            InhaltLeeren();
            Fehlschlag(Texte.KeinSchluesselKimi);
            return;
        }
        var meldungen = new List<string>(2);
        var hinweise = new List<string>(2);
        // Set when at least one query succeeds; geraeumt records that a half was dropped, and
        // together they decide how the display is refreshed below.
        var geglueckt = false;
        var geraeumt = false;
        // den API-Kontostand
        if (api is null)
        {
            // The key was removed since an earlier poll, so its stale balance is dropped and
            // counts as a cleared half.
            if (_kontostand is not null)
            {
                _kontostand = null;
                geraeumt = true;
            }
        }
        else
        {
            try
            {
                var kontostand = await _abfrage.BalanceAsync(api, Region, ct: abbruch).ConfigureAwait(true);
                _kontostand = kontostand;
                geglueckt = true;
                // The available amount is stored in a history series, which InhaltNeuBauen reads
                // back as the balance sparkline.
                Aufzeichnen(UsageHistory.Series.KimiBalance, (double)kontostand.Available);
            }
            catch (ProviderError fehler) when (!Quellenzustand.IstAbbruch(fehler))
            {
                // Only a rejected credential clears the half and adds an access hint; other
                // provider errors add a message and keep the last balance. Cancellation is
                // excluded by the filter and propagates.
                if (fehler.Kind == ProviderErrorKind.Unauthorized)
                {
                    _kontostand = null;
                    geraeumt = true;
                    hinweise.Add(Texte.ZugangKimi);
                }
                else
                {
                    meldungen.Add(Texte.Fehlertext(fehler));
                }
            }
            catch (HttpRequestException fehler)
            {
                meldungen.Add(fehler.Message);
            }
        }
        // das Coding-Kontingent
        if (token is null)
        {
            if (_kontingent is not null)
            {
                _kontingent = null;
                geraeumt = true;
            }
        }
        else
        {
            try
            {
                // Unlike the balance, the coding quota query takes no region argument.
                _kontingent = await _abfrage.CodingQuotaAsync(token, abbruch).ConfigureAwait(true);
                geglueckt = true;
            }
            catch (ProviderError fehler) when (!Quellenzustand.IstAbbruch(fehler))
            {
                if (fehler.Kind == ProviderErrorKind.Unauthorized)
                {
                    _kontingent = null;
                    geraeumt = true;
                    hinweise.Add(Texte.ZugangKimiCoding);
                }
                else
                {
                    meldungen.Add(Texte.Fehlertext(fehler));
                }
            }
            catch (HttpRequestException fehler)
            {
                meldungen.Add(fehler.Message);
            }
        }
        // A success in either half takes precedence; if nothing succeeded but a half was dropped,
        // the rows are only rebuilt so the dropped half disappears.
        if (geglueckt)
            Uebernommen();
        else if (geraeumt)
            ZeilenNeuBauen(); // die weggefallene Hälfte verschwindet aus der Anzeige
        // Hints come before messages in the joined text. Example: token rejected and balance
        // failing with a network error gives "coding hint · error text", shown as an access hint
        // rather than a failure.
        if (hinweise.Count > 0)
            ZugangshinweisSetzen(string.Join(" · ", hinweise.Concat(meldungen)), null);
        else if (meldungen.Count > 0)
            Fehlschlag(string.Join(" · ", meldungen));
    }

    /// <summary>
    /// Ein hinterlegter Schlüssel oder Token — leer oder nur Leerzeichen zählt
    /// nicht als Hinterlegung.
    /// </summary>
    private string? Hinterlegt(string konto)
    {
        var roh = _zugangsdaten.ReadString(konto);
        // Whitespace-only entries count as absent, so such a credential behaves as if it were
        // never stored.
        return string.IsNullOrWhiteSpace(roh) ? null : roh;
    }

    protected override void InhaltNeuBauen()
    {
        // Both collections are rebuilt from the two fields alone, so a cleared half leaves no row
        // behind.
        Zeilen.Clear();
        Werte.Clear();
        // das Coding-Kontingent als Limitzeile; der Kontostand als Werte
        // darunter, das Guthaben mit eigenem Verlauf
        if (_kontingent is { } kontingent)
        {
            var fenster = new LimitWindow(
                Texte.FensterCodingKontingent,
                kontingent.UsedPercent,
                kontingent.ResetsAt);
            Zeilen.Add(new Limitzeile(
                Texte.FensterCodingKontingent,
                fenster,
                Einstellungen.WarnThreshold,
                Einstellungen.CriticalThreshold,
                Anzeige,
                zeitmarke: ZeigtZeitmarke));
        }
        if (_kontostand is { } kontostand)
        {
            var waehrung = kontostand.Currency;
            Werte.Add(new Wertzeile(
                Texte.WertGuthaben,
                Texte.Geld(kontostand.Available, waehrung),
                farbschluessel: Farbschluessel,
                verlauf: Sparkline(UsageHistory.Series.KimiBalance)));
            Werte.Add(new Wertzeile(Texte.WertGutschein, Texte.Geld(kontostand.Voucher, waehrung)));
            Werte.Add(new Wertzeile(Texte.WertBarguthaben, Texte.Geld(kontostand.Cash, waehrung)));
        }
    }

    public override IEnumerable<Ringwert> Ringwerte
    {
        get
        {
            // Without a coding quota the card contributes no ring at all.
            if (_kontingent is not { } kontingent)
                yield break;
            yield return new Ringwert(Kennung + "-coding", Texte.AnbieterKimi, kontingent.UsedPercent);
        }
    }

    public override void DemowerteZeigen()
    {
        _kontostand = DemoWerte.Kimi();
        _kontingent = DemoWerte.KimiKontingent();
        // Clears any earlier error so the demo values do not appear beside a stale failure text.
        Fehler = null;
        Uebernommen();
    }
}
