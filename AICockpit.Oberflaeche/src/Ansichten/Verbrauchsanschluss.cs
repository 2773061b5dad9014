using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using AICockpit.Core;
using AICockpit.Core.Verbrauch;
using AICockpit.Oberflaeche.Infobereich;
using AICockpit.Oberflaeche.Modell;
using AICockpit.Platform;

namespace AICockpit.Oberflaeche.Ansichten;

/// <summary>
/// Hängt den Verbrauchsmesser an das Programm: sein Fenster am
/// Infobereichssymbol und in der Karte, und die Messung, die mit der Ablesung mitläuft.
/// </summary>
internal static class Verbrauchsanschluss
{
    private static VerbrauchsSammler? _sammler;
    private static VerbrauchFenster? _fenster;

    internal static void Einhaengen(Infobereichssymbol symbol, PanelFenster panel,
        ClaudeModell claude, Verlaufsdienst? verlauf)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        ArgumentNullException.ThrowIfNull(panel);
        ArgumentNullException.ThrowIfNull(claude);
        // A second call returns here, so handlers are never attached twice and only one collector
        // exists.
        if (_sammler != null) return;

        var wege = new AICockpit.Core.Abstractions.PathProvider();
        var sammler = new VerbrauchsSammler(
            VerbrauchsArchiv.StandardOrdner,
            VerbrauchsOptionen.StandardPfad,
            wege.Home, wege.ClaudeProjects, wege.CodexRoot,
            demo: () => Kartenmodell.DemoLaeuft);
        _sammler = sammler;

        symbol.VerbrauchGewuenscht += (_, _) => Zeigen();
        panel.VerbrauchGewuenscht += (_, _) => Zeigen();

        // Ein Wert mehr kommt aus derselben Ablesung, die die Karte schon hat –
        // sie holt nichts Zusätzliches von Anthropic und teilt den Takt der Karte.
        claude.Geaendert += (_, _) => sammler.NimmMessung(claude.Limits);

        // ToList runs the lazy query once, so the collector gets the same fixed list each time it
        // asks instead of re-reading the history.
        IEnumerable<(MessReihe, AICockpit.Core.UsageSample)>? punkte = verlauf == null
            ? null
            : Verlaufspunkte(verlauf).ToList();
        // Der Verlauf wird nur einmal gezogen.
        sammler.Starte(punkte == null ? null : () => punkte);

        var app = Application.Current;
        if (app != null)
        {
            // The collector is disposed when the application exits; without a running application
            // it is never disposed here.
            app.Exit += (_, _) => sammler.Dispose();
        }
    }

    internal static void Zeigen()
    {
        if (_sammler == null) return;
        var offen = _fenster;
        // An open window is brought back to the front instead of opening a second one.
        if (offen != null)
        {
            if (offen.WindowState == WindowState.Minimized) offen.WindowState = WindowState.Normal;
            offen.Activate();
            return;
        }
        var neu = new VerbrauchFenster(_sammler);
        // Clearing the field on close lets the next call build a new window.
        neu.Closed += (_, _) => _fenster = null;
        _fenster = neu;
        neu.Show();
        neu.Activate();
    }

    internal static void DemoGewechselt() => _sammler?.Nachziehen();

    /// <summary>Setzt den Verbrauchsmesser zurück: Einstellungen und Aufzeichnung.</summary>
    internal static void Zuruecksetzen()
    {
        // The options file is deleted first and even when no collector exists; a missing or locked
        // file is ignored.
        try { System.IO.File.Delete(VerbrauchsOptionen.StandardPfad); }
        catch (System.IO.IOException) { }
        catch (UnauthorizedAccessException) { }
        var sammler = _sammler;
        if (sammler == null) return;
        // The collector keeps its options in memory, so they are set again here or the deleted
        // file would be written back with the old values.
        sammler.Optionen.Sichern = true;
        sammler.Optionen.HinweisGesehen = false;
        sammler.SetzeFrist(VerbrauchsArchiv.StandardFrist);
        sammler.LoescheAllesAsync();
    }

    /// <summary>Die Werte, die das Programm sich in der Anzeigezeit gemerkt hat.</summary>
    private static IEnumerable<(MessReihe reihe, AICockpit.Core.UsageSample punkt)> Verlaufspunkte(Verlaufsdienst verlauf)
    {
        // History from the last 9600 seconds, about 2 hours 40 minutes, for both series.
        const double rueckblickSekunden = 9600d;
        foreach (var w in verlauf.Werte(UsageHistory.Series.ClaudeFiveHour, rueckblickSekunden / 3600d))
            yield return (MessReihe.Claude5h, w);
        foreach (var w in verlauf.Werte(UsageHistory.Series.ClaudeWeekly, rueckblickSekunden / 3600d))
            yield return (MessReihe.Claude7d, w);
    }
}
