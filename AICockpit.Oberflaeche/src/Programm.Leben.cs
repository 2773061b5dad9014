/*
 * Builds the whole program in OnStartup and tears it down in OnExit. Once the single-instance
 * check passes, it creates appearance, credential store, card models, history, panel, tray symbol,
 * hotkey and notice service, wiring each object's events as it goes. Fetches, the outage loop, the
 * minute timer and the version loop start only after all handlers are in place. OnExit reverses
 * this: a second start that only knocked skips cleanup. Otherwise it removes the static handlers,
 * saves settings, cancels the loops, disposes the objects and releases the mutex.
 */
using System.Windows;
using AICockpit.Core;
using AICockpit.Oberflaeche.Design;
using AICockpit.Oberflaeche.Infobereich;
using AICockpit.Oberflaeche.Modell;
using AICockpit.Oberflaeche.Ansichten;
using AICockpit.Platform;
using Microsoft.Win32;

namespace AICockpit.Oberflaeche;

public partial class Programm
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // A second start knocks and shuts down; the flag tells OnExit there is nothing of its own
        // to release.
        if (!AlsEinzigeInstanzAnmelden())
        {
            _nurAngeklopft = true;
            Shutdown();
            return;
        }
        AusnahmenAbfangen();
        Ablageorte.AltablageUmziehen();
        _design = new Designumschalter(this);
        _design.Anwenden(_einstellungen.AppearanceMode);
        var ablage = new WindowsCredentialStore();
        _ablage = ablage;
        // Both Claude models share one store and one settings object and differ only by account
        // slot.
        var claude = new ClaudeModell(ablage, _einstellungen, KontoKennung.Eins);
        _claude = claude;
        var claude2 = new ClaudeModell(ablage, _einstellungen, KontoKennung.Zwei);
        _claude2 = claude2;
        var sitzungen = new SitzungenModell(_einstellungen);
        _sitzungen = sitzungen;
        // This list order drives every loop over _karten and decides which ring the symbol falls
        // back to first; sessions is added last.
        _karten.Add(claude);
        _karten.Add(claude2);
        var codex = new CodexModell(_einstellungen, ablage);
        codex.AnmeldungGewuenscht += (_, _) => CodexAnmeldungZeigen(codex);
        _karten.Add(codex);
        _karten.Add(new OpenAiModell(ablage, _einstellungen));
        _karten.Add(new AnthropicModell(ablage, _einstellungen));
        _karten.Add(new KimiModell(ablage, _einstellungen));
        _karten.Add(new OpenRouterModell(ablage, _einstellungen));
        _karten.Add(new XaiModell(ablage, _einstellungen));
        _karten.Add(new CopilotModell(ablage, _einstellungen));
        _karten.Add(new DeepSeekModell(ablage, _einstellungen));
        _karten.Add(sitzungen);
        // All cards share one history service.
        _verlauf = new Verlaufsdienst(_einstellungen);
        foreach (var karte in _karten)
        {
            karte.Verlauf = _verlauf;
        }
        var panel = new PanelFenster();
        _panel = panel;
        panel.KlapptAuf += (_, _) =>
        {
            foreach (var karte in _karten)
            {
                karte.ZeilenNeuBauen();
            }
            StandNachziehen();
            KennzahlenNachziehen();
            GesamtkostenNachziehen();
        };
        panel.KarteGeworfen += (_, wurf) => KarteVerschieben(wurf);
        panel.SegmentGewaehlt += (_, rohwert) =>
        {
            _einstellungen.DashboardFilter = rohwert;
            _einstellungsspeicher.Speichern(_einstellungen);
        };
        panel.SegmentSetzen(_einstellungen.DashboardFilter);
        panel.FassungLadenGewuenscht += (_, _) => FassungsseiteOeffnen();
        panel.FassungSpaeterGewuenscht += (_, _) =>
        {
            _fassungen?.Spaeter();
            _einstellungsspeicher.Speichern(_einstellungen);
            FassungshinweisNachziehen();
        };
        panel.FassungUeberspringenGewuenscht += (_, _) =>
        {
            _fassungen?.Ueberspringen();
            _einstellungsspeicher.Speichern(_einstellungen);
            FassungshinweisNachziehen();
        };
        KartenNeuAufbauen();
        var symbol = new Infobereichssymbol();
        _symbol = symbol;
        symbol.PanelGewuenscht += (_, _) => panel.Umschalten();
        symbol.AktualisierenGewuenscht += (_, _) => AlleAbrufen();
        symbol.EinstellungenGewuenscht += (_, _) => EinstellungenZeigen();
        symbol.BeendenGewuenscht += (_, _) => Beenden();
        symbol.FassungGewuenscht += (_, _) => FassungsseiteOeffnen();
        Verbrauchsanschluss.Einhaengen(symbol, panel, claude, _verlauf);
        claude.Geaendert += (_, _) => SymbolNachziehen();
        foreach (var karte in _karten)
        {
            karte.Geaendert += (_, _) =>
            {
                KennzahlenNachziehen();
                GesamtkostenNachziehen();
                SymbolNachziehen();
            };
        }
        // The second account's visibility is checked on every change of that model and once now
        // for the current state.
        claude2.Geaendert += (_, _) => Claude2SichtbarkeitNachziehen();
        Claude2SichtbarkeitNachziehen();
        _design.Gewechselt += (_, _) =>
        {
            foreach (var karte in _karten)
            {
                karte.ZeilenNeuBauen(); // Zeilenfarben hängen am Erscheinungsbild
            }
            SymbolNachziehen();
        };
        var kuerzel = new GlobalesTastenkuerzel();
        _tastenkuerzel = kuerzel;
        kuerzel.Ausgeloest += (_, _) => panel.Umschalten();
        TastenkuerzelNachziehen();
        SymbolNachziehen();
        symbol.Anmelden();
        var hinweise = new Hinweisdienst(_einstellungen, symbol);
        _hinweise = hinweise;
        foreach (var karte in _karten)
        {
            hinweise.Beobachten(karte);
        }
        // Das Antippen der Zugangszeile öffnet die Einstellungen auf dem Konto
        // der Karte.
        Kartenmodell.ZugangOeffnen = kennung => EinstellungenZeigen(kennung);
        // Der Demomodus steht vor dem ersten Abruf, sonst ginge jede Karte einmal ins Netz.
        if (_einstellungen.DemoMode)
        {
            DemomodusAnwenden();
        }
        foreach (var karte in _karten)
        {
            karte.Starten();
        }
        _ = StoerungsschleifeAsync(_stoerungsabbruch.Token);
        MinutentaktStarten();
        // Nach dem Standby holen die Karten gleich nach, ohne auf den
        // nächsten Takt zu warten.
        SystemEvents.PowerModeChanged += AufEnergiewechsel;
        // The version service exists only when a version can be read from the assembly; otherwise
        // no version loop runs.
        var fassung = Fassung.AusBaugruppe(typeof(Programm).Assembly);
        if (fassung is not null)
        {
            _fassungen = new Fassungsdienst(_einstellungen, fassung);
            FassungshinweisNachziehen();
            _ = FassungsschleifeAsync(_fassungsabbruch.Token);
        }
        // Until setup has been marked as seen, every start opens the welcome window.
        if (!_einstellungen.OnboardingSeen)
        {
            EinrichtungZeigen();
        }
    }

    private void Beenden()
    {
        if (_panel is not null)
        {
            // The panel's close permission is set before Shutdown.
            _panel.DarfSchliessen = true;
        }
        Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // A start that only knocked owns no handlers, services or mutex, so it goes straight to
        // the base call.
        if (_nurAngeklopft)
        {
            base.OnExit(e);
            return;
        }
        // The static events would otherwise keep a reference to this instance, so their handlers
        // are removed first.
        SystemEvents.PowerModeChanged -= AufEnergiewechsel;
        TaskScheduler.UnobservedTaskException -= AufUnbeobachteteAufgabe;
        _einstellungsspeicher.Speichern(_einstellungen);
        _hinweise?.Dispose();
        // Cancelling ends both loops through OperationCanceledException before their token sources
        // are disposed.
        _stoerungsabbruch.Cancel();
        _stoerungsabbruch.Dispose();
        _fassungsabbruch.Cancel();
        _fassungsabbruch.Dispose();
        _minutentakt.Stop();
        foreach (var karte in _karten)
        {
            karte.Dispose();
        }
        _tastenkuerzel?.Dispose();
        _symbol?.Dispose();
        _design?.Dispose();
        // The thread-pool wait is unregistered before its event handle is disposed.
        _weckwarten?.Unregister(null);
        _weckruf?.Dispose();
        if (_instanz is { } instanz)
        {
            // ReleaseMutex has to run on the thread that owns the mutex; it was acquired with
            // initiallyOwned during startup.
            instanz.ReleaseMutex();
            instanz.Dispose();
        }
        base.OnExit(e);
    }
}
