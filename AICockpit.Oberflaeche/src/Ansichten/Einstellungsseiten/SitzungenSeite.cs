/*
 * Builds the Sessions page from two slider rows, each with an explanation below. Every change
 * writes the new value into the shared modell.Werte and applies the Sitzungen area at once, so the
 * page has no separate save step.
 */
using System.Windows;
using AICockpit.Oberflaeche.Modell;

namespace AICockpit.Oberflaeche.Ansichten.Einstellungsseiten;

/// Die Seite „Sitzungen“: wie viele Claude-Code-Sitzungen in der Leiste stehen
/// und wie lange eine Sitzung ohne neue Meldung noch dort steht.
internal static class SitzungenSeite
{
    internal static FrameworkElement Bauen(EinstellungenModell modell)
    {
        ArgumentNullException.ThrowIfNull(modell);
        var seite = Bausteine.Seite();
        // Both callbacks capture this same object, so each one changes the live settings directly.
        var werte = modell.Werte;

        // The slider row receives 1, 12 and 1, then the current MaxSessions as its starting value.
        seite.Children.Add(Bausteine.Reglerzeile(
            Texte.SitzungenHoechstens, 1, 12, 1, werte.MaxSessions,
            wert =>
            {
                werte.MaxSessions = wert;
                modell.Uebernehmen(Einstellungsbereich.Sitzungen);
            }));
        seite.Children.Add(Bausteine.Erlaeuterung(Texte.SitzungenHoechstensErlaeuterung));

        // The same pattern with 60, 1800 and 60 for ActivityWindow.
        seite.Children.Add(Bausteine.Reglerzeile(
            Texte.SitzungenAktivFenster, 60, 1800, 60, werte.ActivityWindow,
            wert =>
            {
                werte.ActivityWindow = wert;
                modell.Uebernehmen(Einstellungsbereich.Sitzungen);
            }));
        seite.Children.Add(Bausteine.Erlaeuterung(Texte.SitzungenAktivErlaeuterung));

        return seite;
    }
}
