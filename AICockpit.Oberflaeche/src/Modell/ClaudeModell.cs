using AICockpit.Core;
using AICockpit.Core.Abstractions;
using AICockpit.Platform;
using ClaudeAuth = AICockpit.Core.ClaudeAuth;
using TokenLookup = AICockpit.Core.TokenLookup;

namespace AICockpit.Oberflaeche.Modell;

/// <summary>Hält Auth- und Abrufdienst und erzeugt das Anzeigemodell einer Claude-Karte.</summary>
public sealed class ClaudeModell : Kartenmodell
{
    private readonly ICredentialStore _zugangsdaten;
    private readonly ClaudeUsageClient _abfrage = new();
    private readonly ClaudeAuth _anmeldedienst = new();
    private readonly CancellationTokenSource _anmeldeabbruch = new();
    private int _abmeldung;
    private ClaudeLimits? _limits;
    private readonly KontoKennung _konto;
    private readonly string _zugang;
    private string? _zugangsproblem;
    private bool _angemeldet;

    /// <inheritdoc cref="Kartenmodell(string, string, string, Einstellungen)"
    ///     path="/param[@name='kennung']|/param[@name='titel']|/param[@name='tastenname']|/param[@name='einstellungen']"/>
    /// <param name="konto">Welches der Claude-Konten diese Karte meint.</param>
    public ClaudeModell(ICredentialStore zugangsdaten, Einstellungen einstellungen, KontoKennung konto = KontoKennung.Eins)
        : base(Konto.Kennung(konto), Konto.Anzeigename(konto, Name(einstellungen, konto)), Konto.Kennung(konto), einstellungen)
    {
        ArgumentNullException.ThrowIfNull(zugangsdaten);
        _zugangsdaten = zugangsdaten;
        _konto = konto;
        _zugang = Konto.Zugang(konto);
        ZugangszustandLesen();
    }

    private static string Name(Einstellungen einstellungen, KontoKennung konto)
    {
        ArgumentNullException.ThrowIfNull(einstellungen);
        return konto == KontoKennung.Eins ? einstellungen.ClaudeName : einstellungen.Claude2Name;
    }

    protected override double TaktSekunden => Einstellungen.ClaudeInterval;

    /// <summary>Warum sich kein Konto anmelden lässt; <c>null</c>, wenn die Anmeldung in Ordnung ist.</summary>
    /// <remarks>
    /// Den Grund nennt der Credential-Store.
    /// </remarks>
    public string? Zugangsproblem
    {
        get => _zugangsproblem;
        private set => Setzen(ref _zugangsproblem, value);
    }

    /// <summary>Ob unter dem konfigurierten Schlüssel schon Tokens liegen.</summary>
    public bool Angemeldet
    {
        get => _angemeldet;
        private set
        {
            if (Setzen(ref _angemeldet, value)) Melden(nameof(Aktionstext));
        }
    }

    /// <summary>Der Anmelde-Knopf und der erneute-Versuch-Knopf sind dieselbe Schaltfläche.</summary>
    public override string Aktionstext => Angemeldet ? Texte.ErneutVersuchen : Texte.Anmelden;

    /// <summary>Der Anmelde-Knopf: bei Bedarf die Anmeldung, sonst ein erneuter Abruf.</summary>
    public override void Aktion()
    {
        if (Angemeldet) JetztAbrufen();
        else _ = AnmeldenAsync();
    }

    /// <summary>Benutzter Anteil des Fensters von 5 Stunden in Prozent, für das Symbol des Tabletts.</summary>
    public double? RingProzent => _limits?.FiveHour?.UsedPercent;

    /// <summary>Das letzte Abrufergebnis.</summary>
    public ClaudeLimits? Limits => _limits;

    /// <summary>Das Fenster von 5 Stunden und das Wochenfenster als Ringwerte.</summary>
    public override IEnumerable<Ringwert> Ringwerte
    {
        get
        {
            if (_limits is not { } limits) yield break;
            if (limits.FiveHour is { } fuenf)
                yield return new Ringwert(Kennung + "-5h", Texte.KennzahlFenster(Titel, Texte.KurzFuenfStunden), fuenf.UsedPercent);
            if (limits.Weekly is { } week)
                yield return new Ringwert(Kennung + "-7d", Texte.KennzahlFenster(Titel, Texte.KurzSiebenTage), week.UsedPercent);
        }
    }

    /// <summary>
    /// Mehrzeilige Kurzinfo des Symbols im Infobereich.
    /// </summary>
    /// <remarks>
    /// Mit eingeschalteter Zeitmarke steht die Planlage mit in den Zeilen. Überschreitet der
    /// Text damit 127 Zeichen, fällt er auf die Fassung ohne die Zeitmarke zurück.
    /// </remarks>
    public string Kurzinfo
    {
        get
        {
            if (!ZeigtZeitmarke) return KurzinfoBauen(mitPlan: false);
            var mitPlan = KurzinfoBauen(mitPlan: true);
            // 127 is the tooltip length limit used here; when the plan text pushes past it, the
            // whole tooltip drops the plan rather than being cut mid-line.
            return mitPlan.Length <= 127 ? mitPlan : KurzinfoBauen(mitPlan: false);
        }
    }

    private string KurzinfoBauen(bool mitPlan)
    {
        // Eine Zeitmarke gehört auf die Prozentzeile des Fensters, nicht in die eigene
        // Zurücksetzungs-Zeile — und bezieht sich damit nie auf das falsche Kontingent.
        var jetzt = DateTimeOffset.UtcNow;
        string Zeile(string bezeichnung, LimitWindow fenster)
        {
            var grundform = Texte.KurzinfoZeile(bezeichnung, fenster.UsedPercent, Anzeige);
            if (!mitPlan) return grundform;
            var marke = Zeitmarke.Berechnen(fenster, jetzt);
            return marke is null ? grundform : grundform + " · " + Texte.Planlage(marke);
        }

        var zeilen = new System.Text.StringBuilder(Texte.AppName);

        // Order matters: a storage problem outranks "not signed in", which outranks "loading", so
        // the most fundamental reason is shown first and alone.
        if (Zugangsproblem is { Length: > 0 } problem) return zeilen.Append('\n').Append(problem).ToString();
        if (!Angemeldet) return zeilen.Append('\n').Append(Texte.KurzinfoNichtAngemeldet).ToString();
        // Before the first result, a pending error is shown in place of the loading text.
        if (_limits is not { } limits) return zeilen.Append('\n').Append(Fehler ?? Texte.KurzinfoWirdGeladen).ToString();
        if (limits.IsEmpty) return zeilen.Append('\n').Append(Texte.KurzinfoKeineKontingente).ToString();

        if (limits.FiveHour is { } fuenf) zeilen.Append('\n').Append(Zeile(Texte.FensterFuenfStunden, fuenf));
        if (limits.Weekly is { } week) zeilen.Append('\n').Append(Zeile(Texte.FensterSiebenTage, week));
        foreach (var scoped in limits.WeeklyScoped)
            zeilen.Append('\n').Append(Zeile(Texte.FensterSiebenTageModell(scoped.Label), scoped));
        // The reset line only ever refers to the five-hour window, even when weekly lines are
        // present.
        if (limits.FiveHour?.ResetsAt is { } reset)
            zeilen.Append('\n').Append(Texte.KurzinfoZuruecksetzung(Texte.Zeitpunkt(reset)));

        return zeilen.ToString();
    }

    /// <summary>Holt Tokens, erneuert sie bei Bedarf und ruft die Kontingente ab.</summary>
    protected override async Task HolenAsync(CancellationToken abbruch)
    {
        ZugangszustandLesen();

        // Re-read each tick so tokens added or removed outside this card are noticed; without
        // tokens the card is cleared and no request is made.
        if (_zugangsdaten.InspectTokens(_zugang) is not TokenLookup.Tokens found)
        {
            _limits = null;
            InhaltLeeren();
            KennzahlZugang = false;
            Fehlschlag(Zugangsproblem ?? Texte.NichtAngemeldet);
            return;
        }

        // Snapshot of the sign-out counter. Abmelden increments it, so any await below that finds
        // a different value knows the tokens were deleted meanwhile and must not write tokens or
        // results back.
        var stand = _abmeldung;
        var token = found.Value;

        try
        {
            // Refresh ahead of the request when the stored expiry has passed, saving a round trip
            // that would fail with AuthExpired.
            if (token.IsExpired)
            {
                token = await _anmeldedienst.RefreshAsync(token, abbruch).ConfigureAwait(true);
                // Writing the refreshed token here after a sign-out would recreate the credentials
                // the user just deleted.
                if (stand != _abmeldung) return; // Per Hand abgemeldet, während der Erneuerung lief.
                _zugangsdaten.WriteTokens(token, _zugang);
            }
            var limits = await _abfrage.FetchAsync(token.AccessToken, ct: abbruch).ConfigureAwait(true);
            // A fetch that finishes after sign-out must not repopulate the card with the old
            // account's limits.
            if (stand != _abmeldung) return;
            Uebernehmen(limits);

            await AbostufeNachholenAsync(token, stand, abbruch).ConfigureAwait(true);
        }
        catch (ProviderError ex) when (ex.Kind == ProviderErrorKind.Unauthorized)
        {
            // Das Token wurde verworfen: einmal erneuern und noch einmal abrufen.
            try
            {
                // Only one retry: a second AuthExpired is not caught by the outer handler again,
                // so the card shows the sign-in hint instead of looping.
                token = await _anmeldedienst.RefreshAsync(token, abbruch).ConfigureAwait(true);
                if (stand != _abmeldung) return;
                _zugangsdaten.WriteTokens(token, _zugang);
                var limits = await _abfrage.FetchAsync(token.AccessToken, ct: abbruch).ConfigureAwait(true);
                if (stand != _abmeldung) return;
                Uebernehmen(limits);
            }
            // Ein Abbruch ist kein Anmeldeproblem.
            catch (ProviderError retry) when (!Quellenzustand.IstAbbruch(retry))
            {
                // A rejected refreshed token means the stored credentials are no longer usable;
                // the user is pointed to sign in rather than shown a generic error.
                if (retry.Kind == ProviderErrorKind.Unauthorized) ZugangshinweisSetzen(Texte.ZugangClaude);
                else Fehlschlag(retry);
            }
        }
    }

    /// <summary>
    /// Holt die Abostufe nach, sofern das Etikett fehlt.
    /// </summary>
    private async Task AbostufeNachholenAsync(OAuthTokens token, int stand, CancellationToken abbruch)
    {
        if (Etikett is { Length: > 0 }) return;

        var stufe = await _abfrage.FetchTierAsync(token.AccessToken, abbruch).ConfigureAwait(true);
        // The tier request can outlive a sign-out too; an empty answer leaves the label unset so
        // the next fetch tries again.
        if (stufe is not { Length: > 0 } || stand != _abmeldung) return;

        Etikett = stufe;

        // In den Tokens festgehalten, damit die Stufe beim nächsten Start schon bekannt ist.
        // Zu große Zugangsdaten verhindern nur das Festhalten.
        try
        {
            // This mutates the token object that was just used for the fetch and writes it back,
            // so the stored credentials carry the tier from now on.
            token.SubscriptionType = stufe;
            _zugangsdaten.WriteTokens(token, _zugang);
        }
        catch (ZugangsdatenZuGrossException) { }
    }

    private void Uebernehmen(ClaudeLimits limits)
    {
        _limits = limits;
        KennzahlZugang = true;
        VerlaufFesthalten(limits);
        Uebernommen();
    }

    /// <summary>
    /// Hält jedes abgerufene Fenster mit seinem Anteil im Verlauf fest.
    /// </summary>
    private void VerlaufFesthalten(ClaudeLimits limits)
    {
        if (limits.FiveHour is { } fuenf)
            Aufzeichnen(UsageHistory.Series.ClaudeFuenfStunden(_konto), fuenf.UsedPercent);
        if (limits.Weekly is { } woche)
            Aufzeichnen(UsageHistory.Series.ClaudeWoche(_konto), woche.UsedPercent);
        foreach (var modell in limits.WeeklyScoped)
            if (Modellreihe(modell) is { } reihe) Aufzeichnen(reihe, modell.UsedPercent);
    }

    /// <summary>Die eigene Reihe des Modellfensters, sofern es eine gibt.</summary>
    private UsageHistory.Series? Modellreihe(LimitWindow fenster) => UsageHistory.Series.Modellwoche(_konto, fenster.Label);

    protected override void InhaltNeuBauen()
    {
        Zeilen.Clear();
        Werte.Clear();
        if (_limits is not { } limits) return;

        var warn = Einstellungen.WarnThreshold;
        var kritisch = Einstellungen.CriticalThreshold;

        if (limits.FiveHour is { } fuenf)
        {
            var reihe = UsageHistory.Series.ClaudeFuenfStunden(_konto);
            Zeilen.Add(new Limitzeile(Texte.FensterFuenfStunden, fuenf, warn, kritisch, Anzeige, null, Sparkline(reihe), Hochrechnung(reihe, fuenf), ZeigtZeitmarke));
        }
        if (limits.Weekly is { } woche)
        {
            var reihe = UsageHistory.Series.ClaudeWoche(_konto);
            Zeilen.Add(new Limitzeile(Texte.FensterSiebenTage, woche, warn, kritisch, Anzeige, null, Sparkline(reihe), Hochrechnung(reihe, woche), ZeigtZeitmarke));
        }

        foreach (var scoped in limits.WeeklyScoped)
        {
            // Null when the model label has no series; the row then has neither sparkline nor
            // projection.
            var reihe = Modellreihe(scoped);
            Zeilen.Add(new Limitzeile(
                Texte.FensterSiebenTageModell(scoped.Label),
                scoped, warn, kritisch, Anzeige,
                verlauf: reihe is { } r ? Sparkline(r) : null,
                hochrechnung: reihe is { } s ? Hochrechnung(s, scoped) : null,
                zeitmarke: ZeigtZeitmarke));
        }

        Kurzfassungbauen(limits, warn);

        // An account that answers with no windows at all would otherwise show an empty card with
        // no explanation.
        if (Zeilen.Count == 0 && Fehler is null) Fehlschlag(Texte.KeineKontingente);
    }

    /// <summary>Baut die eingeklappte Kurzfassung aus dem Anteil jedes Fensters und merkt sich, ob sie warnt.</summary>
    private void Kurzfassungbauen(ClaudeLimits limits, double warn)
    {
        var werte = new List<string>();
        var warnt = false;

        if (limits.FiveHour is { } fuenf)
        {
            werte.Add(Texte.KurzWert(Texte.KurzFuenfStunden, Texte.Anteil(fuenf.UsedPercent, Anzeige)));
            // The collapsed summary warns at the warn threshold already; the critical threshold
            // only affects the full rows.
            warnt |= fuenf.UsedPercent >= warn;
        }
        if (limits.Weekly is { } woche)
        {
            werte.Add(Texte.KurzWert(Texte.KurzSiebenTage, Texte.Anteil(woche.UsedPercent, Anzeige)));
            warnt |= woche.UsedPercent >= warn;
        }
        // Die Modellfenster stehen nur dann mit dran, wenn sie die Warnschwelle erreichen.
        foreach (var modell in limits.WeeklyScoped.Where(x => x.UsedPercent >= warn))
        {
            werte.Add(Texte.KurzWert(Sprache.AusDemKern(modell.Label), Texte.Anteil(modell.UsedPercent, Anzeige)));
            warnt = true;
        }

        Kurzfassung = werte.Count > 0 ? Texte.Kurzfassung(werte) : null;
        KurzfassungWarnt = warnt;
    }

    /// <summary>Je Fenster eine Kennzahl.</summary>
    public override System.Collections.Generic.IEnumerable<Kennzahl> Kennzahlen
    {
        get
        {
            if (_limits is not { } limits) yield break;
            var warn = Einstellungen.WarnThreshold;
            if (limits.FiveHour is { } fuenf)
                yield return new Kennzahl(Kennung + "-5h", Texte.KennzahlFenster(Titel, Texte.KurzFuenfStunden), Texte.Anteil(fuenf.UsedPercent, Anzeige), Farbschluessel, Warnt: fuenf.UsedPercent >= warn);
            if (limits.Weekly is { } woche)
                yield return new Kennzahl(Kennung + "-7d", Texte.KennzahlFenster(Titel, Texte.KurzSiebenTage), Texte.Anteil(woche.UsedPercent, Anzeige), Farbschluessel, Warnt: woche.UsedPercent >= warn);
            // The key includes the model label, so two model windows with the same label would
            // give duplicate keys.
            foreach (var scoped in limits.WeeklyScoped)
                yield return new Kennzahl(Kennung + "-7d-" + scoped.Label, Texte.KennzahlFenster(Titel, Sprache.AusDemKern(scoped.Label)), Texte.Anteil(scoped.UsedPercent, Anzeige), Farbschluessel, Warnt: scoped.UsedPercent >= warn);
        }
    }

    /// <summary>Öffnet den Browser zur Anmeldung an Claude und hinterlegt die Tokens.</summary>
    public async Task AnmeldenAsync()
    {
        // The status text doubles as a progress note while the browser sign-in is open.
        Fehlschlag(Texte.AnmeldungLaeuft);
        Melden();
        try
        {
            var tokens = await _anmeldedienst.SignInAsync(uri => UrlOeffner.Oeffnen(uri), _anmeldeabbruch.Token).ConfigureAwait(true);
            _zugangsdaten.WriteTokens(tokens, _zugang);
            ZugangszustandLesen();
            // Passing an empty string and then clearing Fehler resets the failure state set at the
            // start of sign-in.
            Fehlschlag(string.Empty);
            Fehler = null;
            JetztAbrufen();
        }
        // Abgebrochen: kein Hinweis.
        catch (Exception ex) when (Quellenzustand.IstAbbruch(ex)) { Fehler = null; }
        catch (ProviderError ex) { Fehlschlag(Texte.AnmeldungFehlgeschlagen(Texte.Fehlertext(ex))); }
        catch (Exception ex) { Fehlschlag(Texte.AnmeldungFehlgeschlagen(ex.Message)); }
        finally { Melden(); }
    }

    /// <summary>Vergisst die hinterlegten Tokens.</summary>
    public void Abmelden()
    {
        // Incremented first so fetches already in flight see the change before the tokens
        // disappear.
        _abmeldung++;
        _zugangsdaten.Delete(_zugang);
        _limits = null;
        InhaltLeeren();
        KennzahlZugang = false;
        ZugangszustandLesen();
        Fehlschlag(Texte.NichtAngemeldet);
        Melden();
    }

    /// <summary>Prüft, ob unter dem konfigurierten Schlüssel Tokens hinterlegt sind.</summary>
    /// <remarks>
    /// Ohne Erneuerung der Tokens.
    /// </remarks>
    private void ZugangszustandLesen()
    {
        switch (_zugangsdaten.InspectTokens(_zugang))
        {
            case TokenLookup.Tokens tokens:
                // The main account may derive its tier from local files as well as the token; the
                // second account must not, since those files belong to the main account.
                Angemeldet = true;
                Zugangsproblem = null;

                // Das Zweitkonto nennt seine Stufe nur aus den Tokens.
                Etikett = _konto == KontoKennung.Zwei
                    ? (tokens.Value.SubscriptionType is { Length: > 0 } stufe ? ClaudeAccount.Describe(stufe) : null)
                    : ClaudeAccount.Subscription(tokens.Value.SubscriptionType, null, new PathProvider(null, null));
                break;

            // Die Ablage verweigert den Zugriff.
            case TokenLookup.Denied { Reason: var grund }:
                Angemeldet = false;
                Zugangsproblem = Texte.Ablagegrund(grund);
                Etikett = null;
                break;

            // Die Zugangsdaten sind nicht lesbar.
            case TokenLookup.Unreadable:
                Angemeldet = false;
                Zugangsproblem = Texte.ZugangsdatenUnlesbar;
                Etikett = null;
                break;

            // No tokens at all: plainly signed out, with no problem to report.
            default:
                Angemeldet = false;
                Zugangsproblem = null;
                Etikett = null;
                break;
        }
    }

    protected override void Melden()
    {
        // Der Ring folgt dem Fenster von 5 Stunden, die Kurzinfo beiden.
        Melden(nameof(RingProzent));
        // The ring follows only the five-hour window, while the tooltip covers every window, so
        // both are raised on each change.
        Melden(nameof(Kurzinfo));
        base.Melden();
    }

    /// <summary>Bricht eine noch laufende Browser-Anmeldung ab.</summary>
    public override void Dispose()
    {
        // Ends a browser sign-in still waiting in SignInAsync, so it does not write tokens after
        // the card is gone.
        _anmeldeabbruch.Cancel();
        base.Dispose();
    }

    public override void DemowerteZeigen()
    {
        // The demo values bypass history recording and tokens; only the display state is set.
        _limits = _konto == KontoKennung.Eins ? DemoWerte.Claude() : DemoWerte.Claude2();
        Etikett = _konto == KontoKennung.Eins ? "Max 5×" : "Pro";
        Angemeldet = true;
        Zugangsproblem = null;
        Fehler = null;
        Uebernommen();
    }

    public override void ZugangszustandNeuLesen()
    {
        _limits = null;
        InhaltLeeren();
        ZugangszustandLesen();
    }
}
