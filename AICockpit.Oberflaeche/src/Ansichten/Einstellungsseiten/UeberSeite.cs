/*
 * Builds the About page, which mostly shows text: the version, connections, where settings are
 * stored and their origin. Its one control is the update-check switch. That switch writes
 * CheckForUpdates into Werte and applies it under the Anzeige area.
 */
using System.Windows;
using AICockpit.Oberflaeche.Modell;

namespace AICockpit.Oberflaeche.Ansichten.Einstellungsseiten;

/// Die Seite „Über“: Fassung, Meldung neuer Fassungen, Verbindungen, Ablage
/// und Herkunft.
internal static class UeberSeite
{
    internal static FrameworkElement Bauen(EinstellungenModell modell)
    {
        ArgumentNullException.ThrowIfNull(modell);
        var seite = Bausteine.Seite();

        seite.Children.Add(Bausteine.Abschnitt(Texte.AppName));
        seite.Children.Add(Bausteine.Erlaeuterung(Texte.UeberFassung(Fassung())));

        seite.Children.Add(Bausteine.Abschnitt(Texte.AbschnittNeueFassung));
        seite.Children.Add(Bausteine.Schalter(Texte.NeueFassungSchalter, modell.Werte.CheckForUpdates, wert =>
        {
            modell.Werte.CheckForUpdates = wert;
            modell.Uebernehmen(Einstellungsbereich.Anzeige);
        }));
        seite.Children.Add(Bausteine.Erlaeuterung(Texte.NeueFassungErlaeuterung));

        seite.Children.Add(Bausteine.Abschnitt(Texte.AbschnittVerbindungen));
        seite.Children.Add(Bausteine.Erlaeuterung(Texte.UeberVerbindungen));

        seite.Children.Add(Bausteine.Abschnitt(Texte.AbschnittAblage));
        seite.Children.Add(Bausteine.Erlaeuterung(Texte.UeberAblage(
            Path.GetDirectoryName(modell.Einstellungspfad) ?? modell.Einstellungspfad)));

        seite.Children.Add(Bausteine.Abschnitt(Texte.AbschnittHerkunft));
        seite.Children.Add(Bausteine.Erlaeuterung(Texte.UeberHerkunft));

        return seite;
    }

    private static string Fassung()
    {
        // The version is read from the assembly that contains this page.
        var fassung = AICockpit.Core.Fassung.AusBaugruppe(typeof(UeberSeite).Assembly);
        // Shows "?" when no version can be read from the assembly.
        return fassung?.ToString() ?? "?";
    }
}
