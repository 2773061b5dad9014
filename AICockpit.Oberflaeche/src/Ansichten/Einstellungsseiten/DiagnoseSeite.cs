/*
 * Builds the diagnostics page: a button row above a read-only text box in a fixed-width font,
 * followed by a privacy note. The generate button fills the box from modell.Diagnosetext using the
 * current UTC time, and the copy button puts that text on the clipboard.
 */
using AICockpit.Oberflaeche.Modell;

namespace AICockpit.Oberflaeche.Ansichten.Einstellungsseiten;

/// <summary>
/// Der Diagnose-Bereich: erzeugt den Diagnosebericht aus
/// <see cref="EinstellungenModell.Diagnosetext"/> in einer schreibgeschützten Ausgabefläche und
/// kopiert ihn auf Wunsch in die Zwischenablage; darunter steht der Datenschutzhinweis.
/// </summary>
internal static class DiagnoseSeite
{
    internal static System.Windows.FrameworkElement Bauen(EinstellungenModell modell)
    {
        ArgumentNullException.ThrowIfNull(modell);

        var seite = Bausteine.Seite();
        seite.Children.Add(Bausteine.Abschnitt(Texte.AbschnittDiagnose));
        seite.Children.Add(Bausteine.Erlaeuterung(Texte.DiagnoseErlaeuterung));

        // With wrapping off and both scroll bars on, each report line stays on one row in the
        // fixed-width font.
        var ausgabe = new System.Windows.Controls.TextBox
        {
            IsReadOnly = true,
            TextWrapping = System.Windows.TextWrapping.NoWrap,
            AcceptsReturn = true,
            VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
            MinHeight = 220,
            FontFamily = new System.Windows.Media.FontFamily("Consolas, Courier New, monospace"),
            FontSize = 12,
            Margin = new System.Windows.Thickness(0, 6, 0, 6),
        };

        var schalterleiste = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
        };
        // Each press rebuilds the report with a new UtcNow timestamp and replaces the previous
        // text.
        schalterleiste.Children.Add(Bausteine.Knopf(Texte.DiagnoseErzeugen, () =>
            ausgabe.Text = modell.Diagnosetext(DateTimeOffset.UtcNow)));

        var kopieren = Bausteine.Knopf(Texte.DiagnoseKopieren, () =>
        {
            // The box is empty until the first report is generated, so copying before that does
            // nothing.
            if (ausgabe.Text.Length == 0)
            {
                return;
            }

            try
            {
                System.Windows.Clipboard.SetText(ausgabe.Text);
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                // Die Zwischenablage ist vorübergehend belegt; der Knopf darf keinen Sturz auslösen.
            }
        });
        kopieren.Margin = new System.Windows.Thickness(6, 0, 0, 0);
        schalterleiste.Children.Add(kopieren);

        seite.Children.Add(schalterleiste);
        seite.Children.Add(ausgabe);
        seite.Children.Add(Bausteine.Erlaeuterung(Texte.DiagnoseDatenschutz));
        return seite;
    }
}
