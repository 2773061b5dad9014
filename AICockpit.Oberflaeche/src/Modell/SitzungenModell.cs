/*
 * Drives the sessions tile: it reads a local snapshot of running Codex sessions through an
 * AgentActivityReader, keeps the latest list and turns it into rows, a short summary and a key
 * figure. HolenAsync does the reading on every cycle: first it drops any demo data, then it
 * rebuilds the reader if the configured activity window has changed, and only after that does it
 * read the sessions on a background task and store them. DemowerteZeigen puts sample sessions in
 * place of the real ones, and leaving demo mode or the next fetch clears them. InhaltNeuBauen and
 * Kennzahlen both read from the stored list.
 */
using System.Globalization;
using AICockpit.Core;
using AICockpit.Core.Abstractions;
using AICockpit.Platform;

namespace AICockpit.Oberflaeche.Modell;

/// <summary>
/// Die Kachel <c>sessions</c>: ablaufende Codex-Sitzungen.
///
/// Der <see cref="AgentActivityReader"/> ist eine lokale Momentaufnahme, eine Live-Verbrauchsquote liefert er nicht.
/// </summary>
public sealed class SitzungenModell : Kartenmodell
{
    private AgentActivityReader _leser;
    private double _fensterSekunden;
    private bool _ausDemo;
    private readonly IPathProvider _pfade;

    /// <summary>Die zuletzt ermittelten Sitzungen.</summary>
    public IReadOnlyList<SessionActivity> Sitzungen => _sitzungen;
    /// <summary>
    /// Starts as an empty array, so Count checks work before the first fetch.
    /// </summary>
    private IReadOnlyList<SessionActivity> _sitzungen = Array.Empty<SessionActivity>();

    /// <summary>Ohne <paramref name="pfade"/> löst der PathProvider den Ablageort selbst auf.</summary>
    public SitzungenModell(Einstellungen einstellungen, IPathProvider pfade = null)
        : base("sitzungen", Texte.AnbieterSitzungen, "sessions", einstellungen)
    {
        ArgumentNullException.ThrowIfNull(einstellungen);
        _pfade = pfade ?? new PathProvider();
        _fensterSekunden = einstellungen.ActivityWindow;
        _leser = LeserBauen(_fensterSekunden);
    }

    protected override double TaktSekunden => Einstellungen.SessionInterval;
    protected override double TaktUntergrenze => 1.0;

    // Lokale Datei — der Aktualitätszeitpunkt misst das Einholen, nicht den Inhalt.
    protected override bool Versetzt => false;

    /// <summary>
    /// The window is never shorter than 30 seconds, so a setting of 10 still yields 30 s. The tail
    /// cap works out to 262144 bytes (256 KiB).
    /// </summary>
    private AgentActivityReader LeserBauen(double fensterSekunden) => new(
        codexHome: null,
        window: TimeSpan.FromSeconds(Math.Max(30, fensterSekunden)),
        tailCapBytes: 1024L * 1024L / 4,
        pfade: _pfade);

    protected override async Task HolenAsync(CancellationToken abbruch)
    {
        // The first real fetch after demo mode discards the sample sessions and rebuilds the rows
        // before any reading starts.
        if (_ausDemo) { _ausDemo = false; _sitzungen = Array.Empty<SessionActivity>(); ZeilenNeuBauen(); }
        // The 0.5 s tolerance keeps tiny floating-point differences from rebuilding the reader.
        if (Math.Abs(_fensterSekunden - Einstellungen.ActivityWindow) > 0.5) // die Einstellungen greifen am nächsten Umlauf
        {
            _fensterSekunden = Einstellungen.ActivityWindow;
            _leser = LeserBauen(_fensterSekunden);
        }
        // A local copy makes the background task use the reader chosen in this cycle, even if
        // _leser is replaced in the meantime.
        var leser = _leser;
        var neu = await Task.Run(() => leser.CurrentSessions(), abbruch).ConfigureAwait(true); // Dateiarbeit vom Oberflächenfaden
        // If cancellation arrives during the read, the result is dropped and the previous sessions
        // stay in place.
        abbruch.ThrowIfCancellationRequested();
        _sitzungen = neu;
        Uebernommen();
    }

    public override void DemowerteZeigen()
    {
        _sitzungen = DemoWerte.Sitzungen();
        _ausDemo = true;
        Fehler = null;
        Uebernommen();
    }

    public override void DemowerteVerlassen()
    {
        _ausDemo = false;
        _sitzungen = Array.Empty<SessionActivity>();
        base.DemowerteVerlassen();
    }

    protected override void InhaltNeuBauen()
    {
        Zeilen.Clear();
        Werte.Clear();

        if (_sitzungen.Count == 0)
        {
            Fehlschlag(Texte.SitzungenKeine);
            return;
        }
        // Only the "no sessions" message is cleared here, and any other error is left showing.
        if (Fehler == Texte.SitzungenKeine) Fehler = null; // ein Sitzungszufluss holt die Kachel aus der Fehlanzeige

        // MaxSessions is rounded, raised to at least 1 and capped by the count. For example, 2.6
        // with five sessions shows 3, and 0.2 shows 1.
        int anzahl = Math.Min((int)Math.Max(1, Math.Round(Einstellungen.MaxSessions)), _sitzungen.Count);
        Werte.Add(new Wertzeile(Texte.AnbieterSitzungen, Texte.VonInsgesamt(anzahl, _sitzungen.Count), null, "sessions", null));

        Kurzfassung = Texte.VonInsgesamt(anzahl, _sitzungen.Count);
        // Eine ablaufende Sitzung lässt die Kurzfassung warnen.
        KurzfassungWarnt = _sitzungen.Any(x => x.State == SessionState.Working);

        double schwelle = Einstellungen.ContextWarnThreshold;
        for (int k = 0; k < anzahl; k++)
        {
            var sitzung = _sitzungen[k];
            string neben = Nebentext(sitzung);
            // A session with a context share gets a limit bar, where a share of 0.42 becomes 42
            // out of 100 against the warn threshold. A session without one gets a plain state row.
            if (sitzung.ContextShare is double anteil)
            {
                // Ein Limitbalken je Sitzung: Belegung über die Spanne, Alarm bei weitem Kontext.
                var fenster = new LimitWindow(sitzung.Title, anteil * 100, null, null);
                Zeilen.Add(new Limitzeile(Sitzungstitel(sitzung), fenster, schwelle, 100, ProzentAnzeige.Verbraucht, neben));
            }
            else
            {
                Werte.Add(new Wertzeile(Sitzungstitel(sitzung), Texte.SitzungZustand(sitzung.State), neben));
            }
        }
        // A row with an empty label reports the hidden rest, for example 5 − 3 = 2 more.
        if (_sitzungen.Count > anzahl)
            Werte.Add(new Wertzeile("", "", Texte.SitzungenWeitere(_sitzungen.Count - anzahl)));
    }

    /// <summary>
    /// Falls back from Title to ProjectName and then to at most the first eight characters of Id.
    /// </summary>
    internal static string Sitzungstitel(SessionActivity sitzung)
    {
        if (!string.IsNullOrWhiteSpace(sitzung.Title)) return sitzung.Title;
        if (!string.IsNullOrWhiteSpace(sitzung.ProjectName)) return sitzung.ProjectName;
        return sitzung.Id.Length <= 8 ? sitzung.Id : sitzung.Id[..8];
    }

    private static string Nebentext(SessionActivity sitzung)
    {
        // The state is always included, while project and model appear only when they are
        // non-blank. The parts are joined with " · ".
        var teile = new List<string>(3);
        if (!string.IsNullOrWhiteSpace(sitzung.ProjectName)) teile.Add(sitzung.ProjectName);
        if (!string.IsNullOrWhiteSpace(sitzung.Model)) teile.Add(sitzung.Model);
        teile.Add(Texte.SitzungZustand(sitzung.State));
        return string.Join(" · ", teile);
    }

    public override IEnumerable<Kennzahl> Kennzahlen
    {
        get
        {
            // With no sessions no figure is produced. Otherwise the figure warns as soon as any
            // session is Working.
            if (_sitzungen.Count == 0) yield break;
            yield return new Kennzahl(Kennung, Texte.KennzahlSitzungen,
                _sitzungen.Count.ToString(CultureInfo.InvariantCulture), Farbschluessel,
                Warnt: _sitzungen.Any(x => x.State == SessionState.Working));
        }
    }
}
