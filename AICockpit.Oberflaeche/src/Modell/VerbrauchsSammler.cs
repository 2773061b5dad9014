using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AICockpit.Core;
using AICockpit.Core.Verbrauch;

namespace AICockpit.Oberflaeche.Modell;

// Hält das Archiv aktuell. Messpunkte kommen von der Abfrage der Ausnutzung und gehen
// über eine Warteschlange ein; ein fester Takt liest die Protokolle nach.
//
// Das Einlesen läuft im Hintergrund und einzeln abgesetzt; wer währenddessen fragt,
// bekommt den laufenden Auftrag.
public sealed class VerbrauchsSammler : IDisposable
{
    // Grobkörnig genug, um kaum etwas zu tun, klein genug, dass auch Sitzungen
    // mitlaufen, die das Cockpit nie fragt.
    public static readonly TimeSpan Takt = TimeSpan.FromMinutes(5);

    // Pfadbestandteile, deren Sitzungen nicht ins Archiv gehen.
    public static readonly IReadOnlyList<string> Ausgeschlossen = ["HighSensitive"];
    public static bool IstAusgeschlossen(string pfad) =>
        Ausgeschlossen.Any(a => pfad.Contains(a, StringComparison.OrdinalIgnoreCase));

    private readonly VerbrauchsArchiv _archiv;
    private readonly VerbrauchsOptionen _optionen;
    private readonly string _optionenPfad;
    private readonly Func<bool> _demo;
    private readonly string _claudeWurzel;
    private readonly string _codexWurzel;
    private readonly Func<DateTimeOffset> _jetzt;
    private readonly object _sperre = new();
    private Task<bool>? _lauf;
    private CancellationTokenSource? _laufAbbruch;
    private CancellationTokenSource? _schleife;
    private DateTimeOffset? _letzteMessung;
    private int _stand;
    private double _letzterFortschrittsschritt = -1;
    // Aus dem Dispatcher übergebene Messpunkte; nur der Hintergrund leert die Schlange,
    // in derselben Reihenfolge, in der sie eingehen.
    private readonly ConcurrentQueue<(MessReihe Reihe, DateTimeOffset Bei, double Prozent, DateTimeOffset? Zuruecksetzung)> _messEingang = new();

    public VerbrauchsSammler(string ordner, string optionenPfad, string home,
                             string claudeWurzel, string codexWurzel, Func<bool> demo,
                             Func<DateTimeOffset>? jetzt = null)
    {
        _optionenPfad = optionenPfad;
        _optionen = VerbrauchsOptionen.Laden(optionenPfad);
        _claudeWurzel = claudeWurzel;
        _codexWurzel = codexWurzel;
        _demo = demo;
        _jetzt = jetzt ?? (() => DateTimeOffset.UtcNow);
        Ordner = ordner;
        // Eine ausgeschlossene Sitzung wird unter „—“ geführt.
        _archiv = new VerbrauchsArchiv(ordner, _optionen.FristTage,
            null,
            home,
            IstAusgeschlossen,
            cwd => IstAusgeschlossen(cwd) ? "—" : ProjektName.AusPfad(cwd, home, true),
            256L * 1024 * 1024,
            _jetzt);
    }

    public string Ordner { get; }
    public VerbrauchsOptionen Optionen => _optionen;
    public VerbrauchsArchiv.Info? Info { get; private set; }
    public VerbrauchsArchiv.Fortschritt? Fortschritt { get; private set; }
    public bool Laeuft { get; private set; }
    public VerbrauchsArchiv.Lauf? LetzterLauf { get; private set; }
    public string? LetzterFehler { get; private set; }

    // Zählt Änderungen der veröffentlichten Zustände.
    public int Stand => Volatile.Read(ref _stand);
    private void StandErhoehen() => Interlocked.Increment(ref _stand);

    // Ob ein Lauf die Protokolle selbst gelesen hat.
    public bool Nachgelesen { get; private set; }

    public event EventHandler? Geaendert;

    public bool Demo => _demo();

    public Zustaende Zustand
    {
        get
        {
            if (Demo) return Zustaende.Demo;
            if (!_optionen.Sichern) return Zustaende.Aus;
            if (!Directory.Exists(_claudeWurzel) && !Directory.Exists(_codexWurzel))
                return Zustaende.KeineOrdner;
            return Zustaende.Bereit;
        }
    }

    // Startet die Hintergrundschleife, die im Takt nachliest.
    public void Starte(Func<IEnumerable<(MessReihe Reihe, UsageSample Messpunkt)>?>? verlauf = null)
    {
        lock (_sperre)
        {
            // The check and the assignment sit under the lock so two concurrent calls cannot both
            // start a loop.
            if (_schleife != null) return;   // zweites Starten lässt die erste Schleife weiterlaufen
            _schleife = new CancellationTokenSource();
        }
        var token = _schleife.Token;
        _ = Task.Run(async () =>
        {
            LadeInfo();
            Melden();
            // Backfill from the history runs only when reading is allowed; an IO error there is
            // ignored so the loop still starts.
            if (verlauf != null && Zustand is Zustaende.Bereit or Zustaende.KeineOrdner)
            {
                // Was das Verlaufsprotokoll an Messpunkten kennt, geht nachträglich ein.
                try
                {
                    foreach (var (reihe, messpunkt) in verlauf())
                        _archiv.NimmMessung(reihe, messpunkt.At, messpunkt.Value, null);
                }
                catch (IOException) { }
            }
            using var takt = new PeriodicTimer(Takt);
            while (true)
            {
                // An exception from one run is recorded and the loop keeps ticking; only
                // cancellation or a stopped timer ends it.
                try { await AktualisiereAsync().ConfigureAwait(false); }
                catch (Exception ex) { LetzterFehler = ex.Message; Melden(); }
                if (token.IsCancellationRequested || !await Weiter(takt, token).ConfigureAwait(false)) break;
            }
        }, token);
    }

    /// <summary>
    /// Turns cancellation into false so the loop exits by break instead of faulting the task.
    /// </summary>
    private static async Task<bool> Weiter(PeriodicTimer takt, CancellationToken token)
    {
        try { return await takt.WaitForNextTickAsync(token).ConfigureAwait(false); }
        catch (OperationCanceledException) { return false; }
    }

    public void Stoppe()
    {
        lock (_sperre)
        {
            _schleife?.Cancel(); _schleife?.Dispose(); _schleife = null;
        }
        Abbrechen();
    }

    // Liefert einen laufenden Lauf oder startet einen neuen (false = nichts zu tun).
    public Task<bool> AktualisiereAsync()
    {
        CancellationTokenSource abbruch;
        lock (_sperre)
        {
            // Concurrent callers share the running task instead of starting a second read.
            if (_lauf is { IsCompleted: false } laufend) return laufend;
            if (Zustand is not (Zustaende.Bereit or Zustaende.KeineOrdner))
                return Task.FromResult(false);
            abbruch = new CancellationTokenSource();
            _laufAbbruch = abbruch;
            Laeuft = true;
            _letzterFortschrittsschritt = -1;
            _lauf = Task.Run(() => Lauf(abbruch));
        }
        Melden();
        return _lauf;
    }

    /// <summary>
    /// Returns true only when the run finished without cancellation; cancelled, discarded-preview
    /// and failed runs return false.
    /// </summary>
    private bool Lauf(CancellationTokenSource abbruch)
    {
        var geaendert = false;
        var faden = Thread.CurrentThread;
        var alt = faden.Priority;
        // Lowered so the background read competes less with the UI; restored in finally because
        // the pool thread is reused.
        faden.Priority = ThreadPriority.BelowNormal;
        try
        {
            // Queued snapshots are drained before reading so they enter the archive in arrival
            // order.
            MesseingangLeeren();
            var claude = Directory.Exists(_claudeWurzel) ? _claudeWurzel : null;
            var codex = Directory.Exists(_codexWurzel) ? _codexWurzel : null;
            // With neither log folder present, only the pending measurements are saved.
            if (claude == null && codex == null)
                _archiv.SichereMessungen();
            else
            {
                LetzterLauf = _archiv.Aktualisiere(claude, codex, MeldeFortschritt, abbruch.Token);
                Nachgelesen = true;
            }
            LetzterFehler = null;
            geaendert = !abbruch.IsCancellationRequested;
        }
        catch (OperationCanceledException) { }
        catch (VerbrauchsArchivFehler f) when (f.Fehlerart == VerbrauchsArchivFehler.Art.LaeuftSchon) { }
        catch (Exception ex)
        {
            LetzterFehler = ex.Message;
        }
        finally
        {
            faden.Priority = alt;
            lock (_sperre)
            {
                Laeuft = false;
                Fortschritt = null;
                // Clears the token only if no newer run has replaced it, so this run never drops a
                // successor's token.
                if (_laufAbbruch == abbruch) _laufAbbruch = null;
            }
            abbruch.Dispose();
            LadeInfo();
            StandErhoehen();
            Melden();
        }
        return geaendert;
    }

    /// <summary>
    /// Example: Anteil 0.4312 gives step 86; further files up to 0.435 stay at 86 and do not fire
    /// Geaendert.
    /// </summary>
    private void MeldeFortschritt(VerbrauchsArchiv.Fortschritt f)
    {
        // Jede Datei löst einen Aufruf aus; gemeldet wird nur, wenn sich der Fortschritt
        // in 200 Stufen sichtbar ändert.
        var schritt = Math.Floor(f.Anteil * 200);
        lock (_sperre)
        {
            // The latest progress is always stored, even when no event is raised.
            Fortschritt = f;
            if (schritt == _letzterFortschrittsschritt) return;
            _letzterFortschrittsschritt = schritt;
        }
        Melden();
    }

    public void Abbrechen()
    {
        lock (_sperre)
        {
            // The source may already be disposed by the finishing run; cancelling it then is
            // ignored.
            try { _laufAbbruch?.Cancel(); }
            catch (ObjectDisposedException) { }
        }
    }

    public void SetzeSichern(bool an)
    {
        if (_optionen.Sichern == an) return;
        _optionen.Sichern = an;
        _optionen.Speichern(_optionenPfad);
        if (!an) Abbrechen();
        else _ = AktualisiereAsync();
        Melden();
    }

    /// <summary>
    /// Saves the snapped step at once; applying it to the archive happens in the background and
    /// reports errors through LetzterFehler.
    /// </summary>
    public void SetzeFrist(int tage)
    {
        var stufe = VerbrauchsArchiv.FristStufe(tage);
        _optionen.FristTage = stufe;
        _optionen.Speichern(_optionenPfad);
        _ = Task.Run(() =>
        {
            try { _archiv.SetzeFrist(stufe); }
            catch (Exception ex) { LetzterFehler = ex.Message; }
            LadeInfo();
            StandErhoehen();
            Melden();
        });
    }

    // Schließt die Erklärung beim ersten Öffnen dauerhaft – sie steht dort genau einmal.
    public void HinweisGesehen()
    {
        if (_optionen.HinweisGesehen) return;
        _optionen.HinweisGesehen = true;
        _optionen.Speichern(_optionenPfad);
        Melden();
    }

    // Der Schnappschuss, der in der Anzeige steht, ist nebenbei ein Messpunkt.
    public void NimmMessung(ClaudeLimits limits)
    {
        if (limits == null || !_optionen.Sichern || Demo) return;
        lock (_sperre)
        {
            // The display can hand over the same snapshot repeatedly; FetchedAt identifies it so
            // each is queued once.
            if (_letzteMessung == limits.FetchedAt) return;   // derselbe Schnappschuss noch einmal
            _letzteMessung = limits.FetchedAt;
        }
        // An den Lauf übergeben: der nimmt sie in der Reihenfolge ihres Eingangs auf.
        var fenster = limits.FiveHour;
        // A missing window produces no entry for that series.
        if (fenster != null)
            _messEingang.Enqueue((MessReihe.Claude5h, limits.FetchedAt, fenster.UsedPercent, fenster.ResetsAt));
        var woche = limits.Weekly;
        if (woche != null)
            _messEingang.Enqueue((MessReihe.Claude7d, limits.FetchedAt, woche.UsedPercent, woche.ResetsAt));
    }

    private void MesseingangLeeren()
    {
        while (_messEingang.TryDequeue(out var m))
            _archiv.NimmMessung(m.Reihe, m.Bei, m.Prozent, m.Zuruecksetzung);
    }

    // Rechnet die Zuordnung im Hintergrund; in der Demo aus den Demodaten.
    public Task<ZuordnungsErgebnis> ZuordnungAsync(Gewicht gewicht, DateTimeOffset? ab) =>
        Task.Run(() =>
        {
            try
            {
                // Demo data is filtered after computing, only by start time.
                if (Demo)
                {
                    var daten = DemoVerbrauch.Daten(_jetzt(), TimeZoneInfo.Local);
                    var ergebnis = Zuordnung.Berechne(daten.Stunden, daten.Messungen, gewicht);
                    return ab is { } seit
                        ? ergebnis.Gefiltert(seit, null) : ergebnis;
                }
                return _archiv.Zuordne(gewicht, ab);
            }
            catch (Exception ex)
            {
                LetzterFehler = ex.Message;
                // On failure an empty result for the same weight is returned, never an exception.
                return new ZuordnungsErgebnis(gewicht);
            }
        });

    // Holt vor der Zuordnung den Stand nach, wenn gelesen werden kann.
    public async Task<ZuordnungsErgebnis?> AnalyseAsync(Gewicht gewicht)
    {
        if (Zustand is Zustaende.Bereit or Zustaende.KeineOrdner)
        {
            // A run with nothing to do or a cancelled run yields null instead of a stale
            // allocation.
            if (!await AktualisiereAsync().ConfigureAwait(false)) return null;
        }
        return await ZuordnungAsync(gewicht, null).ConfigureAwait(false);
    }

    // Was das Archiv von Anfang an kennt: da es nichts rückwirkend einliest, sind das
    // erst die Tage seit der ersten Sicherung.
    public int? RueckwirkendeTage
    {
        get
        {
            // Only shown until the first-open note was seen, and only after a run has read the
            // logs itself.
            if (_optionen.HinweisGesehen || Zustand != Zustaende.Bereit || !Nachgelesen) return null;
            if (Info is not { } info) return null;
            // Example: first backup 2.2 days ago gives 3; no start date gives 0.
            if (info.RueckwirkendAb is not { } ab) return 0;
            return Math.Max(0, (int)Math.Ceiling((_jetzt() - ab).TotalDays));
        }
    }

    public async Task LoescheAllesAsync()
    {
        // Cancels and waits for the current run so deletion does not race a write into the
        // archive.
        Abbrechen();
        Task<bool>? lauf;
        lock (_sperre)
        {
            lauf = _lauf;
        }
        if (lauf != null)
        {
            // A faulted run's other exceptions propagate here; only cancellation is absorbed.
            try { await lauf.ConfigureAwait(false); } catch (OperationCanceledException) { }
        }
        await Task.Run(_archiv.LoescheAlles).ConfigureAwait(false);
        LetzterLauf = null;
        LetzterFehler = null;
        Nachgelesen = false;
        LadeInfo();
        StandErhoehen();
        Melden();
    }

    private void LadeInfo()
    {
        if (Demo)
        {
            Info = DemoVerbrauch.Info(_jetzt());
            return;
        }
        try { Info = _archiv.HoleInfo(); }
        catch (Exception ex) { Info = null; LetzterFehler = ex.Message; }
    }

    // Nach der Rückkehr ins Fenster die Anzeige neu greifen.
    public void Nachziehen()
    {
        _ = Task.Run(() =>
        {
            LadeInfo();
            StandErhoehen();
            Melden();
            // Only from Bereit; KeineOrdner is not refreshed here, unlike the periodic loop.
            if (Zustand == Zustaende.Bereit) _ = AktualisiereAsync();
        });
    }

    /// <summary>
    /// Raised from background threads; handlers must marshal to the UI themselves.
    /// </summary>
    private void Melden() => Geaendert?.Invoke(this, EventArgs.Empty);

    public void Dispose() => Stoppe();

    public enum Zustaende { Aus, Demo, KeineOrdner, Bereit }
}
