/*
 * Puts a UsageHistory store behind the settings object and reads its series back. Ablage creates
 * the store lazily and rebuilds it when the retention setting moves by half a day or more. After
 * the first I/O or access failure, the store is switched off for the rest of the instance's life.
 * Aufzeichnen and Werte both go through Ablage, so once it is switched off they do nothing or
 * return an empty list. Nothing in the class resets _abgeschaltet, not even AllesLoeschen.
 */
using System;
using System.Collections.Generic;
using AICockpit.Core;
using AICockpit.Platform;

namespace AICockpit.Oberflaeche.Modell;

/// <summary>
/// Schreibt Nutzungsschnappschüsse in die kleine Verlaufsablage und liefert sie zurück.
/// </summary>
public sealed class Verlaufsdienst
{
    private readonly Einstellungen _einstellungen;
    private UsageHistory? _ablage;
    private double _aufbewahrungTage;
    /// <summary>
    /// Set on the first I/O or access failure and never cleared. It also makes Aktiv false.
    /// </summary>
    private bool _abgeschaltet;

    public Verlaufsdienst(Einstellungen einstellungen)
    {
        ArgumentNullException.ThrowIfNull(einstellungen);
        _einstellungen = einstellungen;
    }

    /// <summary>Ob aufgezeichnet und durchgeblättert wird.</summary>
    public bool Aktiv => _einstellungen.HistoryEnabled && !_abgeschaltet;

    public bool ZeigtSparklines => Aktiv && _einstellungen.ShowSparklines;

    private UsageHistory? Ablage()
    {
        if (!Aktiv) return null;
        // Die Ablage hängt an der Aufbewahrung. Misslingt sie einmal, bleibt der Dienst
        // stumm aus statt jeden Takt erneut zu versuchen.
        if (_ablage != null && Math.Abs(_aufbewahrungTage - _einstellungen.HistoryRetention) < 0.5) return _ablage;
        try
        {
            // The store is reused while the retention is within half a day. For example, 7 stored
            // and 7.3 set keeps it, while 8 rebuilds it.
            _aufbewahrungTage = _einstellungen.HistoryRetention;
            // Retention below one day is raised to one day, so 0 or a negative setting still keeps
            // a one-day store.
            _ablage = new UsageHistory(aufbewahrung: TimeSpan.FromDays(Math.Max(1.0, _aufbewahrungTage)));
            return _ablage;
        }
        catch (System.IO.IOException) { _abgeschaltet = true; return null; }
        catch (UnauthorizedAccessException) { _abgeschaltet = true; return null; }
    }

    /// <summary>Legt eine Messung ab.</summary>
    public void Aufzeichnen(UsageHistory.Series serie, double wert)
    {
        var ablage = Ablage();
        if (ablage == null) return;
        // NaN and infinite values are dropped before they reach the store.
        if (!double.IsFinite(wert)) return;
        try { ablage.Record(wert, serie); }
        catch (System.IO.IOException) { _abgeschaltet = true; }
        catch (UnauthorizedAccessException) { _abgeschaltet = true; }
    }

    /// <summary>Wertefolge einer Leitung, älteste zuerst.</summary>
    public IReadOnlyList<UsageSample> Werte(UsageHistory.Series serie, double stunden = 6.0)
    {
        var ablage = Ablage();
        if (ablage == null) return Array.Empty<UsageSample>();
        // The window starts the given number of hours before the current UTC time, six by default.
        try { return ablage.Samples(serie, DateTimeOffset.UtcNow - TimeSpan.FromHours(stunden)); }
        catch (System.IO.IOException) { _abgeschaltet = true; return Array.Empty<UsageSample>(); }
        catch (UnauthorizedAccessException) { _abgeschaltet = true; return Array.Empty<UsageSample>(); }
    }

    public void AllesLoeschen()
    {
        try
        {
            // A separate store built only for RemoveAll, so clearing works even while the service
            // is switched off.
            new UsageHistory(aufbewahrung: TimeSpan.FromDays(Math.Max(1.0, _einstellungen.HistoryRetention)))
                .RemoveAll();
        }
        catch (System.IO.IOException) { }
        // Dropping the cached store makes the next Ablage call build a new one.
        _ablage = null;
    }
}
