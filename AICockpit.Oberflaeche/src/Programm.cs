using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using AICockpit.Core;
using AICockpit.Oberflaeche.Design;
using AICockpit.Oberflaeche.Infobereich;
using AICockpit.Oberflaeche.Modell;
using AICockpit.Oberflaeche.Ansichten;
using AICockpit.Platform;
using Microsoft.Win32;

namespace AICockpit.Oberflaeche;

/// <summary>
/// Die Programmhülle: Einzelstart per Mutex, ein Infobereichssymbol,
/// das Wurzelfenster als Panel. Das Programm lebt ohne Fenster am
/// Infobereich.
/// </summary>
public partial class Programm : Application
{
    /// <summary>
    /// The store is built before the settings it loads, so field order matters here.
    /// </summary>
    private readonly EinstellungsSpeicher _einstellungsspeicher = new();
    private readonly Einstellungen _einstellungen;
    private Designumschalter? _design;

    /// <summary>
    /// Ein fester Name für die ganze Anmeldung: Das Cockpit ist eine Sitzung
    /// dieser Benutzerkennung. Ein zweiter Start klopft nur an (deshalb der
    /// Weckruf unten); er belegt weder Speicher noch einen zweiten
    /// Abfragetakt.
    /// </summary>
    private const string InstanzName = "Local\\AI-Cockpit";
    /// <summary>
    /// Der Weckruf für den zweiten Start: "Hole das laufende Cockpit nach
    /// vorn". Die zweite Instanz kennt das Fenster nicht (das lebt nur im
    /// ersten Prozess); ohne diesen Anklopfer tat ein erneuter Doppelklick
    /// einfach gar nichts, und das Fenster schien verschwunden.
    /// </summary>
    private const string WeckName = "Local\\AI-Cockpit-Panel";
    private Mutex? _instanz;
    private EventWaitHandle? _weckruf;
    private RegisteredWaitHandle? _weckwarten;
    private Infobereichssymbol? _symbol;
    private PanelFenster? _panel;
    private EinstellungenFenster? _einstellungenfenster;
    private EinrichtungsFenster? _einrichtung;
    private ClaudeModell? _claude;
    private ClaudeModell? _claude2;
    private SitzungenModell? _sitzungen;
    private WindowsCredentialStore? _ablage;
    private GlobalesTastenkuerzel? _tastenkuerzel;
    private Verlaufsdienst? _verlauf;
    private Hinweisdienst? _hinweise;
    private Fassungsdienst? _fassungen;
    private readonly List<Kartenmodell> _karten = [];
    private readonly CancellationTokenSource _stoerungsabbruch = new();
    private readonly CancellationTokenSource _fassungsabbruch = new();
    private readonly DispatcherTimer _minutentakt = new() { Interval = TimeSpan.FromMinutes(1) };
    private bool _nurAngeklopft;

    public Programm()
    {
        // Settings load in the constructor, before OnStartup, so language and callback page are
        // set before any window exists.
        _einstellungen = _einstellungsspeicher.Laden();
        Sprache.Setzen(_einstellungen.AppLanguage);
        LoopbackCallbackServer.Seite = Texte.Rueckkanalseite;
    }

    /// <summary>
    /// Einzelstart: Die erste Instanz hält den Mutex der laufenden Sitzung,
    /// jeder zweite Start klopft nur noch an und beendet sich.
    /// </summary>
    private bool AlsEinzigeInstanzAnmelden()
    {
        // Taking initial ownership means the first process holds the session mutex from the moment
        // it is created; "neu" is false when another process already made it.
        var instanzSperre = new Mutex(initiallyOwned: true, InstanzName, out var neu);
        if (!neu)
        {
            // A second process never owns this handle, so it only disposes it and never releases
            // it.
            instanzSperre.Dispose();
            // Nur der laufende Prozess trägt die Ereignis-Kennung; eine fehlende
            // Kennung ist das Zeichen, dass es ihn nicht mehr gibt.
            try
            {
                // If the first process is gone or the event cannot be opened, the knock is
                // silently dropped and this start still ends.
                using var vorhandenerWeckruf = EventWaitHandle.OpenExisting(WeckName);
                vorhandenerWeckruf.Set();
            }
            catch (Exception ex) when (ex is WaitHandleCannotBeOpenedException or UnauthorizedAccessException)
            {
            }
            return false;
        }
        // Kept in a field so the mutex stays alive; OnExit releases it on the same UI thread that
        // created it, as a mutex must be released by its owning thread.
        _instanz = instanzSperre; // bis Programmende gehalten
        // Der Anklopfer der zweiten Instanz: Das Ereignis holt das laufende
        // Panel nach vorn.
        var weckruf = new EventWaitHandle(false, EventResetMode.AutoReset, WeckName);
        _weckruf = weckruf;
        // The wait callback runs on a thread-pool thread, so the panel is only touched via the
        // dispatcher; executeOnlyOnce false keeps listening for every later start.
        _weckwarten = ThreadPool.RegisterWaitForSingleObject(
            weckruf,
            (_, _) => Dispatcher.InvokeAsync(() => _panel?.Aufklappen()),
            null,
            Timeout.Infinite,
            executeOnlyOnce: false);
        return true;
    }

    /// <summary>
    /// Unbehandelte Ausnahmen des Oberflächenfadens und unbeobachtete
    /// Aufgabenfehler werden protokolliert, statt das Programm zu beenden.
    /// </summary>
    private void AusnahmenAbfangen()
    {
        DispatcherUnhandledException += (_, e) =>
        {
            Trace.TraceError("AI-Cockpit: unbehandelter Fehler auf dem Oberflaechenfaden: {0}", e.Exception);
            // Marking the exception handled keeps the tray app running after a UI-thread fault
            // instead of ending the process.
            e.Handled = true;
        };
        TaskScheduler.UnobservedTaskException += AufUnbeobachteteAufgabe;
    }

    private static void AufUnbeobachteteAufgabe(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        Trace.TraceError("AI-Cockpit: unbeobachteter Aufgabenfehler: {0}", e.Exception);
        // SetObserved stops a faulted, unawaited task from escalating the process policy on
        // finalization.
        e.SetObserved();
    }

    private void AufEnergiewechsel(object sender, PowerModeChangedEventArgs args)
    {
        // Only resume from standby triggers a refresh; suspend and status changes are ignored.
        if (args.Mode != PowerModes.Resume)
        {
            return;
        }
        _ = Dispatcher.InvokeAsync(async () =>
        {
            // Der Rechner braucht nach dem Erwachen einen Moment, bis das Netz
            // steht; dann holt jeder Anbieter frisch.
            try
            {
                // Cancelling during the delay, or a token source already disposed at exit, ends
                // this quietly through the catches below.
                await Task.Delay(TimeSpan.FromSeconds(8), _stoerungsabbruch.Token);
                AlleAbrufen();
                await Task.WhenAll(
                    StoerungenNachziehenAsync(_stoerungsabbruch.Token),
                    FassungJetztPruefenAsync(_fassungsabbruch.Token));
            }
            catch (OperationCanceledException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        });
    }
}
