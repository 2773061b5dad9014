/*
 * Forms the shared base for a card. A subclass supplies the interval in seconds, the fetch in
 * HolenAsync and the row building in InhaltNeuBauen. This class runs the polling loop, keeps the
 * loading, error and access-hint state, and raises change notifications for binding. Starten
 * launches one loop that fetches at once and then waits a computed interval between fetches.
 * JetztAbrufen adds a fetch out of turn that shares the same cancellation token and busy flag. A
 * successful fetch is expected to call Uebernommen, failures go through Fehlschlag, and Dispose
 * cancels the token, which ends both paths.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net.Http;
using System.Runtime.CompilerServices;
using AICockpit.Core;
using AICockpit.Platform;

namespace AICockpit.Oberflaeche.Modell;

/// <summary>
/// Was eine Karte ist: ihre Zeilen, ihr Zustand und die Schleife, die ihre Daten holt.
/// </summary>
public abstract class Kartenmodell : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Shared by the loop and every out-of-turn fetch; only Dispose cancels it, and after that
    /// JetztAbrufen does nothing.
    /// </summary>
    readonly CancellationTokenSource _abbruch = new();
    /// <summary>
    /// Set on the first Starten call; while it is non-null, further calls return, so a card runs at
    /// most one loop.
    /// </summary>
    Task? _schleife;

    /// <summary>Verhindert, dass zwei Abrufe gleichzeitig laufen.</summary>
    bool _laeuftAbruf;

    /// <summary>
    /// Records success and failure of the source: it decides whether a failure is shown, when the
    /// next attempt is due and whether a scheduled round is skipped.
    /// </summary>
    readonly Quellenzustand _zustand = new();
    bool _entsorgt;

    /// <summary>
    /// Adjusts the poll interval; a rate-limit error slows it through Gedrosselt, and
    /// NaechsteWartezeit advances it before each wait.
    /// </summary>
    readonly Abfragetakt _abfragetakt = new();

    string _titel;
    bool _hatInhalt;
    string? _etikett;
    string? _fehler;
    string? _stoerungstext;
    bool _stoerungKritisch;
    bool _laedt;
    string? _standtext;
    bool _eingeklappt;
    string? _kurzfassung;
    bool _kurzfassungWarnt;
    /// <summary>
    /// When non-null, the card shows an access hint, its button is appended last to Befehle, and
    /// the retry action is hidden.
    /// </summary>
    Kartenbefehl? _zugangsbefehl;

    /// <summary>
    /// Only the settings are null-checked; an unknown kennung is accepted and later gives the
    /// letter "?".
    /// </summary>
    protected Kartenmodell(string kennung, string titel, string farbschluessel, Einstellungen einstellungen)
    {
        ArgumentNullException.ThrowIfNull(einstellungen);

        Kennung = kennung;
        _titel = titel;
        Farbschluessel = farbschluessel;
        Einstellungen = einstellungen;
    }

    public ObservableCollection<Limitzeile> Zeilen { get; } = new();

    public ObservableCollection<Wertzeile> Werte { get; } = new();

    public event PropertyChangedEventHandler? PropertyChanged;

    public event EventHandler? Geaendert;
    public string Kennung { get; }

    public string Titel
    {
        get => _titel;
        set => Setzen(ref _titel, value);
    }

    public string Farbschluessel { get; }

    /// <summary>
    /// Das Kuerzel der Karte.
    /// </summary>
    public string Kennbuchstabe => Kennung switch
    {
        "sitzungen" => "S",
        "claude" => "C",
        "claude2" => "C2",
        "chatgpt" => "G",
        "openai" => "O",
        "anthropic" => "A",
        "kimi" => "K",
        "openrouter" => "R",
        "xai" => "X",
        "copilot" => "P",
        "deepseek" => "DS",
        _ => "?"
    };

    protected Einstellungen Einstellungen { get; }

    protected ProzentAnzeige Anzeige => ProzentAnzeigeRegel.AusRohwert(Einstellungen.ProzentAnzeige);

    protected bool ZeigtZeitmarke => Einstellungen.ZeigeZeitmarke;

    public Verlaufsdienst? Verlauf { get; set; }

    protected void Aufzeichnen(UsageHistory.Series serie, double wert) => Verlauf?.Aufzeichnen(serie, wert);

    /// <summary>
    /// Die Werte fuer die Verlaufslinie. Unter zwei Werten gibt es keine Linie.
    /// </summary>
    protected IReadOnlyList<double>? Sparkline(UsageHistory.Series serie)
    {
        // Sparklines need a history service with sparklines switched on; without one the card gets
        // null.
        if (Verlauf is not { ZeigtSparklines: true } verlauf)
        {
            return null;
        }

        // Both sparkline and forecast read the values of the same last six hours; with fewer than
        // two there is no slope, so nothing is shown.
        var werte = verlauf.Werte(serie, 6);
        if (werte.Count < 2)
        {
            return null;
        }

        return [.. werte.Select(w => w.Value)];
    }

    /// <summary>
    /// Wann das Limit bei gleichbleibendem Verbrauch vor dem Zuruecksetzen erreicht wird.
    /// </summary>
    protected string? Hochrechnung(UsageHistory.Series serie, LimitWindow fenster)
    {
        // The forecast only needs the history to be active, whether or not sparklines are drawn.
        if (Verlauf is not { Aktiv: true } verlauf)
        {
            return null;
        }

        var werte = verlauf.Werte(serie, 6);
        if (werte.Count < 2)
        {
            return null;
        }

        var prognose = Forecast.Project(werte, fenster.UsedPercent, fenster.ResetsAt);
        // A projection that does not reach the limit before the reset yields no text.
        if (prognose is not { HitsLimitBeforeReset: true } ergebnis)
        {
            return null;
        }

        var verbleibend = ergebnis.Remaining(DateTimeOffset.UtcNow);
        // A missing remaining time, or one of zero or less, yields no text either.
        if (verbleibend is not { } span || span <= TimeSpan.Zero)
        {
            return null;
        }

        return Texte.VollIn(span);
    }

    public bool HatInhalt
    {
        get => _hatInhalt;
        private set
        {
            // The loading hint depends on HatInhalt as well as on Laedt, so a change here must
            // also notify ZeigtLadehinweis.
            if (Setzen(ref _hatInhalt, value))
            {
                Melden(nameof(ZeigtLadehinweis));
            }
        }
    }

    public string? Etikett
    {
        get => _etikett;
        protected set => Setzen(ref _etikett, value);
    }

    public string? Fehler
    {
        get => _fehler;
        protected set
        {
            Setzen(ref _fehler, value);
        }
    }

    public string? Stoerungstext
    {
        get => _stoerungstext;
        internal set => Setzen(ref _stoerungstext, value);
    }

    public bool StoerungKritisch
    {
        get => _stoerungKritisch;
        internal set => Setzen(ref _stoerungKritisch, value);
    }

    public bool Laedt
    {
        get => _laedt;
        private set
        {
            if (Setzen(ref _laedt, value))
            {
                Melden(nameof(ZeigtLadehinweis));
            }
        }
    }

    /// <summary>
    /// True only while a fetch runs on a card without rows or values; a card with older content
    /// keeps showing it during a refresh.
    /// </summary>
    public bool ZeigtLadehinweis => Laedt && !HatInhalt;

    public string? Standtext
    {
        get => _standtext;
        private set => Setzen(ref _standtext, value);
    }

    protected DateTimeOffset? AbgerufenUm => _abgerufenUm;

    DateTimeOffset? _abgerufenUm;

    public Quellenzustand Zustand => _zustand;

    public Abfragetakt Abfragetakt => _abfragetakt;

    public bool Eingeklappt
    {
        get => _eingeklappt;
        set
        {
            if (!Setzen(ref _eingeklappt, value))
            {
                return;
            }

            // Collapsing swaps the full content for the summary, so both derived flags are raised.
            Melden(nameof(ZeigtInhalt));
            Melden(nameof(ZeigtKurzfassung));
        }
    }

    public bool ZeigtInhalt => !Eingeklappt;

    public string? Kurzfassung
    {
        get => _kurzfassung;
        protected set
        {
            if (Setzen(ref _kurzfassung, value))
            {
                Melden(nameof(ZeigtKurzfassung));
            }
        }
    }

    public bool KurzfassungWarnt
    {
        get => _kurzfassungWarnt;
        protected set => Setzen(ref _kurzfassungWarnt, value);
    }

    public bool ZeigtKurzfassung
    {
        get
        {
            // A null or empty summary leaves a collapsed card without a summary line.
            if (Eingeklappt && Kurzfassung is { Length: > 0 })
            {
                return true;
            }

            return false;
        }
    }

    public virtual IEnumerable<Kennzahl> Kennzahlen => Array.Empty<Kennzahl>();
    bool _kennzahlZugang = true;

    public bool KennzahlZugang
    {
        // Key figures are withheld while the access hint is visible, whatever the subclass set.
        get => _kennzahlZugang && !ZeigtZugangshinweis;
        protected set => Setzen(ref _kennzahlZugang, value);
    }

    public virtual IEnumerable<Ringwert> Ringwerte => Array.Empty<Ringwert>();

    public static bool DemoLaeuft { get; private set; }

    /// <summary>
    /// Static, so demo mode applies to every card at once: AbrufenAsync returns early and failures
    /// are not recorded while it is on.
    /// </summary>
    internal static void DemomodusSetzen(bool an) => DemoLaeuft = an;

    public virtual void DemowerteZeigen()
    {
    }

    public virtual void DemowerteVerlassen()
    {
        // Clearing the timestamp first makes StandNachziehen set Standtext to null instead of an
        // age left from the last real fetch.
        _abgerufenUm = null;
        InhaltLeeren();
        Fehler = null;
        ZugangshinweisLoeschen();
        StandNachziehen();
    }

    public virtual void ZugangszustandNeuLesen()
    {
    }

    protected virtual IReadOnlyList<Kartenbefehl> EigeneBefehle => Array.Empty<Kartenbefehl>();

    public IReadOnlyList<Kartenbefehl> Befehle
    {
        get
        {
            var zugang = _zugangsbefehl;
            // Example: two own commands plus an access hint give three entries, with the access
            // button last.
            return zugang is null
                ? EigeneBefehle
                : [.. EigeneBefehle, zugang];
        }
    }

    public bool ZeigtBefehle => Befehle.Count > 0;

    public static Action<string>? ZugangOeffnen { get; set; }

    public bool ZeigtZugangshinweis => _zugangsbefehl is not null;

    protected void ZugangshinweisSetzen(string text, string? knopftext = null)
    {
        // Fehlschlag clears any earlier access command first, so the new one must be assigned
        // after it or it would be wiped at once.
        Fehlschlag(text);
        _zugangsbefehl = new Kartenbefehl(
            knopftext ?? Texte.KontenOeffnen,
            () => ZugangOeffnen?.Invoke(Kennung));
        BefehleGemeldet();
    }

    void ZugangshinweisLoeschen()
    {
        if (_zugangsbefehl is null)
        {
            return;
        }

        _zugangsbefehl = null;
        BefehleGemeldet();
    }

    void BefehleGemeldet()
    {
        Melden(nameof(Befehle));
        Melden(nameof(ZeigtBefehle));
        Melden(nameof(ZeigtZugangshinweis));
        Melden(nameof(ZeigtAktion));
    }

    public virtual string Aktionstext => Texte.ErneutVersuchen;

    /// <summary>
    /// The retry button appears only for a non-empty error with no access hint; the access button
    /// then takes its place.
    /// </summary>
    public virtual bool ZeigtAktion => !ZeigtZugangshinweis && Fehler is { Length: > 0 };

    public virtual void Aktion() => JetztAbrufen();

    protected virtual double TaktUntergrenze => 15;

    public void Starten()
    {
        if (_schleife is not null)
        {
            return;
        }

        _schleife = SchleifeAsync(_abbruch.Token);
    }

    public void JetztAbrufen()
    {
        if (_abbruch.IsCancellationRequested)
        {
            return;
        }

        // A manual request lifts the waiting period in the source state before fetching; if a
        // fetch is already running, AbrufenAsync returns and this request is dropped.
        _zustand.WartefristAufheben();
        // Not awaited; AusserDerReiheAsync swallows cancellation, and other failures are handled
        // inside AbrufenAsync.
        _ = AusserDerReiheAsync();
    }

    async Task AusserDerReiheAsync()
    {
        try
        {
            await AbrufenAsync(_abbruch.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Example: with the default lower bound of 15, a TaktSekunden of 5 gives 15 seconds and a
    /// TaktSekunden of 60 gives 60 seconds.
    /// </summary>
    protected TimeSpan Takt => TimeSpan.FromSeconds(Math.Max(TaktUntergrenze, TaktSekunden));

    protected TimeSpan WirksamerTakt => _abfragetakt.Wirksam(Takt);

    protected virtual bool Versetzt => true;

    TimeSpan NaechsteWartezeit()
    {
        var jetzt = DateTimeOffset.UtcNow;
        _abfragetakt.Nachfuehren(jetzt);
        // The random offset spreads the fetches of several cards; a subclass that overrides
        // Versetzt to false waits without it.
        var versatz = Versetzt ? Abfragetakt.Versatz(Random.Shared) : TimeSpan.Zero;

        return Abfragetakt.Wartezeit(
            WirksamerTakt,
            _zustand.NaechsterVersuch,
            jetzt,
            versatz);
    }

    async Task SchleifeAsync(CancellationToken abbruch)
    {
        // Nach einem unerwarteten Fehler startet die Schleife nach einer Pause neu.
        while (!abbruch.IsCancellationRequested)
        {
            try
            {
                // A normal return only happens when the inner loop sees cancellation.
                await SchleifenlaufAsync(abbruch).ConfigureAwait(true);
                return;
            }
            catch (OperationCanceledException) when (abbruch.IsCancellationRequested)
            {
                return;
            }
            catch (Exception fehler)
            {
                // Counts loop crashes; an OperationCanceledException thrown while the token is not
                // cancelled also lands here and restarts the loop.
                Neustarts++;

                if (!DemoLaeuft)
                {
                    Fehlschlag(fehler);
                }

                Melden();

                try
                {
                    // Waits NeustartPause, by default one Takt, before starting over with an
                    // immediate fetch.
                    await Task.Delay(NeustartPause, abbruch).ConfigureAwait(true);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
        }
    }

    protected virtual TimeSpan NeustartPause => Takt;

    internal int Neustarts { get; private set; }

    private async Task SchleifenlaufAsync(CancellationToken abbruch)
    {
        await AbrufenAsync(abbruch).ConfigureAwait(true);

        while (!abbruch.IsCancellationRequested)
        {
            // The wait is computed afresh each round, so rate limiting or a retry time from the
            // source state changes the next wait.
            await Task.Delay(NaechsteWartezeit(), abbruch).ConfigureAwait(true);

            var jetzt = DateTimeOffset.UtcNow;
            // When the source state asks to skip this round, the loop waits again without
            // fetching.
            if (!_zustand.SollAussetzen(jetzt))
            {
                await AbrufenAsync(abbruch).ConfigureAwait(true);
            }
        }
    }

    async Task AbrufenAsync(CancellationToken abbruch)
    {
        if (DemoLaeuft)
        {
            return;
        }

        // A second caller that arrives while a fetch is running returns at once without fetching.
        if (_laeuftAbruf)
        {
            return;
        }

        _laeuftAbruf = true;
        Laedt = true;
        try
        {
            await HolenAsync(abbruch).ConfigureAwait(true);

            // If demo mode was switched on while the fetch ran, the demo values replace what was
            // just fetched.
            if (DemoLaeuft)
            {
                DemowerteZeigen();
            }
        }
        catch (OperationCanceledException)
        {
            // Rethrown so the loop can end on cancellation; the out-of-turn path swallows it
            // instead.
            throw;
        }
        catch (Exception fehler) when (fehler
            is ProviderError
            or HttpRequestException)
        {
            if (!DemoLaeuft)
            {
                Fehlschlag(fehler);
            }
        }
        catch (Exception fehler)
        {
            if (!DemoLaeuft)
            {
                Fehlschlag(fehler);
            }
        }
        finally
        {
            // Runs on every exit path, cancellation included, so the busy flag and the loading
            // state are reset.
            _laeuftAbruf = false;
            Laedt = false;
            Melden();
        }
    }

    protected void Uebernommen()
    {
        // Subclasses call this after storing new data; it marks the source as successful and
        // rebuilds the rows, which recomputes HatInhalt.
        _abgerufenUm = DateTimeOffset.UtcNow;
        Fehler = null;
        ZugangshinweisLoeschen();
        _zustand.Geglueckt();
        StandNachziehen();
        ZeilenNeuBauen();
    }

    protected void Fehlschlag(string meldung)
    {
        ZugangshinweisLoeschen();
        Fehler = meldung;
        // Unlike the exception overload, this always shows the message and leaves the poll
        // interval untouched.
        _zustand.Leerlauf();
    }

    protected void Fehlschlag(Exception fehler)
    {
        ArgumentNullException.ThrowIfNull(fehler);

        var jetzt = DateTimeOffset.UtcNow;
        if (fehler is ProviderError warnung
            && warnung.Kind == ProviderErrorKind.RateLimited)
        {
            // Only a rate-limit error slows the interval; other errors leave it as it is.
            _abfragetakt.Gedrosselt(Takt, jetzt);
        }

        // The source state decides whether this failure is shown yet; when it says no, the
        // previous error text and access hint stay as they are.
        if (!_zustand.Gescheitert(fehler, WirksamerTakt, jetzt))
        {
            return;
        }

        ZugangshinweisLoeschen();
        Fehler = Texte.Fehlertext(fehler);
    }

    protected void InhaltLeeren()
    {
        // Setting HatInhalt to false also raises ZeigtLadehinweis.
        Zeilen.Clear();
        Werte.Clear();
        Kurzfassung = null;
        KurzfassungWarnt = false;
        HatInhalt = false;
    }

    /// <summary>
    /// Null when nothing has been fetched; otherwise the text gives the age at the time of the
    /// call, so it must be called again to stay current.
    /// </summary>
    public void StandNachziehen() =>
        Standtext = _abgerufenUm is { } umWann ? Texte.Vor(DateTimeOffset.UtcNow - umWann) : null;

    public void ZeilenNeuBauen()
    {
        InhaltNeuBauen();

        // Content counts as present when either collection has entries after the subclass rebuilt
        // them.
        HatInhalt = Zeilen.Count > 0 || Werte.Count > 0;
    }

    protected abstract double TaktSekunden { get; }

    protected abstract System.Threading.Tasks.Task HolenAsync(CancellationToken abbruch);

    protected abstract void InhaltNeuBauen();

    protected bool Setzen<T>(
        ref T feld,
        T wert,
        [CallerMemberName] string? name = null)
    {
        // Equal values raise nothing and return false, which lets callers raise dependent
        // properties only on real changes.
        if (EqualityComparer<T>.Default.Equals(feld, wert))
        {
            return false;
        }

        feld = wert;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        return true;
    }

    protected void Melden(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// Raises the properties tied to the error, the access hint and the commands, then Geaendert
    /// for listeners outside the binding.
    /// </summary>
    protected virtual void Melden()
    {
        Melden(nameof(Aktionstext));
        Melden(nameof(ZeigtAktion));
        Melden(nameof(Befehle));
        Melden(nameof(ZeigtBefehle));
        Geaendert?.Invoke(this, EventArgs.Empty);
    }

    public virtual void Dispose()
    {
        if (_entsorgt)
        {
            return;
        }

        _entsorgt = true;
        // Cancelling ends the running loop and any wait inside it; a second Dispose returns at the
        // guard.
        _abbruch.Cancel();
        GC.SuppressFinalize(this);
    }
}
