/*
 * Builds the notifications page from checkboxes and slider rows bound to fields of modell.Werte.
 * Every callback takes the same two steps: it writes the new value into its field, then calls
 * modell.Uebernehmen for the Hinweise area so the change takes effect at once. Slider labels come
 * from Texte delegates that format the current value.
 */
using AICockpit.Oberflaeche.Modell;

namespace AICockpit.Oberflaeche.Ansichten.Einstellungsseiten;

/// <summary>
/// Die Hinweise-Seite: Systemhinweise an/aus, die Nutzungsschwellen (Warnschwelle 50–95 % in
/// Schritten von 5, kritische Schwelle 60–99 % in Schritten von 1), die Kontextfenster-Warnung
/// mit ihrer Schwelle (10–95 % in Schritten von 5) sowie die weiteren Hinweise "Sitzung wartet"
/// und "Hochrechnung". Jede Änderung wird über <see cref="EinstellungenModell.Uebernehmen"/> für
/// <see cref="Einstellungsbereich.Hinweise"/> übernommen.
/// </summary>
internal static class HinweiseSeite
{
    internal static System.Windows.FrameworkElement Bauen(EinstellungenModell modell)
    {
        ArgumentNullException.ThrowIfNull(modell);

        var seite = Bausteine.Seite();
        var werte = modell.Werte;

        // Initial states are read from werte once, when the page is built; later changes made to
        // werte elsewhere do not show up here.
        seite.Children.Add(Bausteine.Schalter(Texte.HinweiseSenden, werte.NotifyEnabled, wert =>
        {
            werte.NotifyEnabled = wert;
            modell.Uebernehmen(Einstellungsbereich.Hinweise);
        }));
        seite.Children.Add(Bausteine.Erlaeuterung(Texte.HinweiseErlaeuterung));

        seite.Children.Add(Bausteine.Abschnitt(Texte.AbschnittSchwellen));
        // The range is 50–95 in steps of 5. A stored value outside it is shown clamped but is
        // written back only after the slider moves.
        seite.Children.Add(Bausteine.Reglerzeile(
            Texte.SchwelleWarnung,
            50,
            95,
            5,
            werte.WarnThreshold,
            wert =>
            {
                werte.WarnThreshold = wert;
                modell.Uebernehmen(Einstellungsbereich.Hinweise);
            }));
        // This slider works independently of the warning slider, and nothing on this page relates
        // the two thresholds.
        seite.Children.Add(Bausteine.Reglerzeile(
            Texte.SchwelleKritisch,
            60,
            99,
            1,
            werte.CriticalThreshold,
            wert =>
            {
                werte.CriticalThreshold = wert;
                modell.Uebernehmen(Einstellungsbereich.Hinweise);
            }));
        seite.Children.Add(Bausteine.Erlaeuterung(Texte.SchwellenErlaeuterung));

        seite.Children.Add(Bausteine.Abschnitt(Texte.AbschnittKontextfenster));
        seite.Children.Add(Bausteine.Schalter(Texte.KontextWarnen, werte.ContextWarnEnabled, wert =>
        {
            werte.ContextWarnEnabled = wert;
            modell.Uebernehmen(Einstellungsbereich.Hinweise);
        }));
        // This threshold slider stays usable whether or not the context warning checkbox is
        // ticked, and the two values are stored separately.
        seite.Children.Add(Bausteine.Reglerzeile(
            Texte.KontextSchwelle,
            10,
            95,
            5,
            werte.ContextWarnThreshold,
            wert =>
            {
                werte.ContextWarnThreshold = wert;
                modell.Uebernehmen(Einstellungsbereich.Hinweise);
            }));
        seite.Children.Add(Bausteine.Erlaeuterung(Texte.KontextErlaeuterung));

        seite.Children.Add(Bausteine.Abschnitt(Texte.AbschnittWeitereHinweise));
        // Each remaining checkbox is followed by its own explanation line and commits to the same
        // Hinweise area.
        seite.Children.Add(Bausteine.Schalter(Texte.HinweisSitzungWartet, werte.NotifySessionWaiting, wert =>
        {
            werte.NotifySessionWaiting = wert;
            modell.Uebernehmen(Einstellungsbereich.Hinweise);
        }));
        seite.Children.Add(Bausteine.Erlaeuterung(Texte.HinweisSitzungWartetErlaeuterung));

        seite.Children.Add(Bausteine.Schalter(Texte.HinweisHochrechnung, werte.NotifyForecast, wert =>
        {
            werte.NotifyForecast = wert;
            modell.Uebernehmen(Einstellungsbereich.Hinweise);
        }));
        seite.Children.Add(Bausteine.Erlaeuterung(Texte.HinweisHochrechnungErlaeuterung));

        return seite;
    }
}
