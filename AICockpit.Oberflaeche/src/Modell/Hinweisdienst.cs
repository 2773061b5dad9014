using System.Globalization;
using AICockpit.Core;
using AICockpit.Platform;

namespace AICockpit.Oberflaeche.Modell;

/// <summary>
/// Die Mitteilungen am Symbol: Ein Limit überschreitet die Warn- oder die kritische Schwelle,
/// ein Limit läuft vor dem Zurücksetzen voll, eine Sitzung wartet auf den Nutzer, das
/// Kontextfenster einer Sitzung füllt sich über seine Schwelle. Je Überschreitung eine Mitteilung,
/// nach den Schaltern der Hinweise-Seite.
/// </summary>
/// <remarks>
/// Stufen, Anstiege, Zyklen und Abklingzeit entscheidet das <see cref="NotificationGate"/> des Core;
/// hier liegen die Schlüssel, die Einstellungen und der Weg zum <see cref="IMelder"/>.
/// </remarks>
internal sealed class Hinweisdienst : IDisposable
{
    private readonly Einstellungen _einstellungen;
    private readonly IMelder _melder;
    private readonly Func<DateTimeOffset> _jetzt;
    private readonly NotificationGate _gate = new();
    private readonly List<Kartenmodell> _karten = [];

    /// <summary>Karten, deren erster Stand schon still übernommen wurde.</summary>
    private readonly HashSet<Kartenmodell> _vermessen = [];

    private bool _entsorgt;

    /// <param name="einstellungen">Schwellen und Schalter der Hinweise.</param>
    /// <param name="melder">Zustellung der Mitteilungen.</param>
    /// <param name="jetzt">Die Uhr; ohne sie die Systemzeit.</param>
    public Hinweisdienst(Einstellungen einstellungen, IMelder melder, Func<DateTimeOffset>? jetzt = null)
    {
        ArgumentNullException.ThrowIfNull(einstellungen);
        ArgumentNullException.ThrowIfNull(melder);
        _einstellungen = einstellungen;
        _melder = melder;
        _jetzt = jetzt ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>Vermisst die Karte nach jeder ihrer Änderungen.</summary>
    public void Beobachten(Kartenmodell karte)
    {
        ArgumentNullException.ThrowIfNull(karte);
        _karten.Add(karte);
        karte.Geaendert += AufGeaendert;
    }

    /// <summary>Vermisst alle Karten gleich, etwa nach geänderten Schwellen.</summary>
    public void Neuvermessen()
    {
        foreach (var karte in _karten)
        {
            Vermessen(karte);
        }
    }

    public void Dispose()
    {
        if (_entsorgt)
        {
            return;
        }

        _entsorgt = true;
        foreach (var karte in _karten)
        {
            karte.Geaendert -= AufGeaendert;
        }
        _karten.Clear();
    }

    private void AufGeaendert(object? sender, EventArgs e)
    {
        if (sender is Kartenmodell karte)
        {
            Vermessen(karte);
        }
    }

    private void Vermessen(Kartenmodell karte)
    {
        // Demo figures are made up: like the budget alert, they neither notify nor touch the gate.
        if (_entsorgt || _einstellungen.DemoMode)
        {
            return;
        }

        var jetzt = _jetzt();
        // The first state a card shows is taken silently, so a limit that already stood high does
        // not announce itself again on every start.
        var basis = !_vermessen.Contains(karte);
        if (karte is SitzungenModell sitzungen)
        {
            SitzungenVermessen(sitzungen, jetzt, basis);
        }
        else
        {
            ZeilenVermessen(karte, jetzt, basis);
        }
        if (karte.HatInhalt)
        {
            _vermessen.Add(karte);
        }
    }

    /// <summary>Schwellen und Vorwarnung je Limitzeile einer Anbieterkarte.</summary>
    private void ZeilenVermessen(Kartenmodell karte, DateTimeOffset jetzt, bool basis)
    {
        var warn = _einstellungen.WarnThreshold;
        var kritisch = _einstellungen.CriticalThreshold;
        foreach (var zeile in karte.Zeilen)
        {
            var schluessel = karte.Kennung + "|" + zeile.Titel;
            // Like the row's colour, the thresholds compare the unrounded used share, whatever the display.
            var stufe = NotificationGate.LevelFor(zeile.Verbraucht, warn, kritisch);
            // The gate is asked even with notifications off, so switching them on later does not
            // bring up an old crossing.
            if (_gate.Rise("stufe|" + schluessel, stufe, jetzt, basis) && _einstellungen.NotifyEnabled)
            {
                var dringend = stufe == NotificationGate.Level.Critical;
                _melder.Melden(
                    karte.Titel,
                    zeile.Titel + ": " + zeile.ProzentText + " · "
                        + (dringend ? Texte.SchwelleKritisch(kritisch) : Texte.SchwelleWarnung(warn)),
                    dringend);
            }

            var vorwarnung = zeile.Vorwarnung(jetzt);
            var vorstufe = vorwarnung is null ? NotificationGate.Level.Normal : NotificationGate.Level.Warning;
            if (_gate.Rise("vorwarnung|" + schluessel, vorstufe, jetzt, basis)
                && _einstellungen.NotifyEnabled && _einstellungen.NotifyForecast)
            {
                _melder.Melden(karte.Titel, zeile.Titel + ": " + vorwarnung, false);
            }
        }
    }

    /// <summary>Wartende Sitzungen und volle Kontextfenster der Sitzungskarte.</summary>
    private void SitzungenVermessen(SitzungenModell karte, DateTimeOffset jetzt, bool basis)
    {
        foreach (var sitzung in karte.Sitzungen)
        {
            var name = SitzungenModell.Sitzungstitel(sitzung);
            // Each wait is a cycle of its own, marked by the last activity it follows.
            if (sitzung.State == SessionState.Waiting
                && _gate.Cycle("wartet|" + sitzung.Id,
                    sitzung.LastActivity.ToString("O", CultureInfo.InvariantCulture), jetzt, basis)
                && _einstellungen.NotifyEnabled && _einstellungen.NotifySessionWaiting)
            {
                _melder.Melden(karte.Titel, name + ": " + Texte.SitzungZustand(SessionState.Waiting), false);
            }

            if (sitzung.ContextShare is not { } anteil)
            {
                continue;
            }

            var prozent = anteil * 100;
            var stufe = prozent >= _einstellungen.ContextWarnThreshold
                ? NotificationGate.Level.Warning
                : NotificationGate.Level.Normal;
            if (_gate.Rise("kontext|" + sitzung.Id, stufe, jetzt, basis)
                && _einstellungen.NotifyEnabled && _einstellungen.ContextWarnEnabled)
            {
                _melder.Melden(
                    Texte.AbschnittKontextfenster,
                    name + ": " + Texte.AnteilMitWort(prozent, ProzentAnzeige.Verbraucht),
                    false);
            }
        }
    }
}
