using AICockpit.Core;
using AICockpit.Platform;

namespace AICockpit.Oberflaeche.Modell;

/// <summary>
/// Die Prüfung auf eine neuere Fassung mit ihrem Gedächtnis in den Einstellungen: wann zuletzt
/// geprüft wurde, welche Fassung zuletzt die neueste war, und was der Nutzer mit ihr getan hat
/// („Später“ blendet das Band aus, „Überspringen“ das ganze Angebot dieser Fassung).
/// </summary>
/// <remarks>Ob geprüft und ob angeboten wird, entscheidet die <see cref="Fassungspruefung"/> des Core.</remarks>
internal sealed class Fassungsdienst
{
    private readonly Einstellungen _einstellungen;
    private readonly Fassung _eigene;
    private readonly Fassungspruefung _pruefung;

    /// <param name="einstellungen">Schalter und Gedächtnis der Prüfung.</param>
    /// <param name="eigene">Die laufende Fassung.</param>
    /// <param name="netz">Ohne eigenen Client der der <see cref="Fassungspruefung"/>.</param>
    public Fassungsdienst(Einstellungen einstellungen, Fassung eigene, HttpClient? netz = null)
    {
        ArgumentNullException.ThrowIfNull(einstellungen);
        ArgumentNullException.ThrowIfNull(eigene);
        _einstellungen = einstellungen;
        _eigene = eigene;
        _pruefung = new Fassungspruefung(netz);
    }

    /// <summary>
    /// Das Angebot der zuletzt gemeldeten Fassung; <c>null</c>, wenn sie nicht neuer ist, übersprungen
    /// wurde oder die Prüfung abgeschaltet ist.
    /// </summary>
    public Fassungshinweis? Hinweis
    {
        get
        {
            if (!_einstellungen.CheckForUpdates
                || Gemerkt() is not { } neueste
                || !Fassungspruefung.Anbieten(_eigene, neueste, _einstellungen.UpdateSkippedTag))
            {
                return null;
            }

            // "Later" only keeps this tag out of the panel; a newer tag shows the band again.
            return new Fassungshinweis(
                neueste.Fassung,
                neueste.Seite,
                Fassungspruefung.Anbieten(_eigene, neueste, _einstellungen.UpdateDismissedTag));
        }
    }

    /// <summary>
    /// Fragt nach der neuesten Fassung, wenn die Prüfung eingeschaltet und fällig ist.
    /// </summary>
    /// <returns>Ob sich die Einstellungen geändert haben und zu sichern sind.</returns>
    public async Task<bool> PruefenWennFaelligAsync(DateTimeOffset jetzt, CancellationToken abbruch)
    {
        if (!_einstellungen.CheckForUpdates
            || !Fassungspruefung.Faellig(_einstellungen.UpdateLastCheckZeitpunkt, jetzt))
        {
            return false;
        }

        var ergebnis = await _pruefung.AbfragenAsync(abbruch).ConfigureAwait(true);
        // Without a connection nothing was learned, so the check stays due and the hourly loop
        // tries again.
        if (ergebnis.Ausgang == Fassungspruefung.Ausgang.KeineVerbindung)
        {
            return false;
        }

        _einstellungen.UpdateLastCheckZeitpunkt = jetzt;
        // An answer without a release (none yet, or a refusal such as a rate limit) keeps the
        // release learned before.
        if (ergebnis.Neueste is { } neueste)
        {
            _einstellungen.UpdateLatestTag = neueste.Tag;
            _einstellungen.UpdateLatestUrl = neueste.Seite.AbsoluteUri;
        }
        return true;
    }

    /// <summary>„Später“: das Band dieser Fassung verschwindet, die Marke am Symbol bleibt.</summary>
    public void Spaeter() => _einstellungen.UpdateDismissedTag = _einstellungen.UpdateLatestTag;

    /// <summary>„Überspringen“: diese Fassung wird nicht mehr angeboten.</summary>
    public void Ueberspringen() => _einstellungen.UpdateSkippedTag = _einstellungen.UpdateLatestTag;

    /// <summary>
    /// Die gemerkte neueste Fassung. Die Seite wird wie eine Antwort des Anschlusses geprüft: Die
    /// Einstellungsdatei verdient nicht mehr Vertrauen als das Netz.
    /// </summary>
    private Fassungspruefung.Veroeffentlichung? Gemerkt()
    {
        var tag = _einstellungen.UpdateLatestTag;
        return Fassung.Lesen(tag) is { } fassung
            && Uri.TryCreate(_einstellungen.UpdateLatestUrl, UriKind.Absolute, out var seite)
            && Fassungspruefung.SeiteErlaubt(seite)
            ? new Fassungspruefung.Veroeffentlichung(fassung, tag.Trim(), seite)
            : null;
    }
}
