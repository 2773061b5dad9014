/*
 * Builds the settings page for the Codex command-line path: a text box with a browse button, a
 * warning shown while the path is empty, and two explanations. Edits are committed through
 * Uebernehmen when the box loses focus, when Enter is pressed, or after a file is chosen in the
 * dialog. Uebernehmen trims the text, writes it into modell.Werte and calls modell.Uebernehmen for
 * the Codex area only when the value differs from the stored one.
 */
using AICockpit.Oberflaeche.Modell;
using Microsoft.Win32;

namespace AICockpit.Oberflaeche.Ansichten.Einstellungsseiten;

/// <summary>
/// Der Bereich für den Pfad der Codex-Befehlszeile: ein Eingabefeld mit Dateiwahl und ein
/// Hinweis, solange kein Pfad gesetzt ist.
/// </summary>
internal static class CodexSeite
{
    /// <summary>Baut den Bereich; jede Änderung wird sofort übernommen.</summary>
    internal static System.Windows.FrameworkElement Bauen(EinstellungenModell modell)
    {
        ArgumentNullException.ThrowIfNull(modell);

        var seite = Bausteine.Seite();
        var werte = modell.Werte;

        seite.Children.Add(Bausteine.Abschnitt(Texte.CodexPfadTitel));

        var feld = Bausteine.Eingabefeld(werte.CodexBinaryPath, 300);
        var warnung = Bausteine.Warnung(Texte.CodexPfadLeer);

        // Committing on focus loss and on Enter covers both ways of finishing an edit. The
        // comparison in Uebernehmen stops a second commit of the same text from applying the
        // settings again.
        feld.LostFocus += (_, _) => Uebernehmen(modell, feld, warnung);
        feld.KeyDown += (_, ereignis) =>
        {
            if (ereignis.Key == System.Windows.Input.Key.Enter)
            {
                Uebernehmen(modell, feld, warnung);
            }
        };

        var durchsuchen = Bausteine.Knopf(Texte.KnopfWaehlen, () =>
        {
            // The dialog starts from the last committed path in werte, not from uncommitted text
            // in the box.
            var gewaehlt = Dateiwahl(werte.CodexBinaryPath);
            if (gewaehlt is not null)
            {
                // The chosen path is written into the box first because Uebernehmen reads the
                // value from there.
                feld.Text = gewaehlt;
                Uebernehmen(modell, feld, warnung);
            }
        });
        durchsuchen.Margin = new System.Windows.Thickness(8, 0, 0, 0);

        var raster = new System.Windows.Controls.Grid();
        raster.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
        {
            Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star),
        });
        raster.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
        {
            Width = System.Windows.GridLength.Auto,
        });
        System.Windows.Controls.Grid.SetColumn(feld, 0);
        System.Windows.Controls.Grid.SetColumn(durchsuchen, 1);
        raster.Children.Add(feld);
        raster.Children.Add(durchsuchen);
        seite.Children.Add(raster);

        // The warning's initial state comes from the stored path, and a path of only whitespace
        // counts as empty.
        warnung.Visibility = werte.CodexBinaryPath.Trim().Length == 0
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;
        seite.Children.Add(warnung);

        seite.Children.Add(Bausteine.Erlaeuterung(Texte.CodexPfadErlaeuterung));
        seite.Children.Add(Bausteine.Erlaeuterung(Texte.CodexPfadShim));

        return seite;
    }

    private static void Uebernehmen(
        EinstellungenModell modell,
        System.Windows.Controls.TextBox feld,
        System.Windows.UIElement warnung)
    {
        var neu = feld.Text.Trim();
        // When nothing has changed, only the warning is refreshed, so repeated focus loss does not
        // apply the settings again. The trimmed value is not written back into the box, so any
        // spaces the user typed around the path stay visible there.
        if (string.Equals(neu, modell.Werte.CodexBinaryPath, StringComparison.Ordinal))
        {
            warnung.Visibility = neu.Length == 0
                ? System.Windows.Visibility.Visible
                : System.Windows.Visibility.Collapsed;
            return;
        }

        modell.Werte.CodexBinaryPath = neu;
        warnung.Visibility = neu.Length == 0
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;
        // The new path is stored in the model before Uebernehmen is called for the Codex area, so
        // that call sees it.
        modell.Uebernehmen(Einstellungsbereich.Codex);
    }

    private static string? Dateiwahl(string bisher)
    {
        var dialog = new OpenFileDialog
        {
            Title = Texte.CodexDateiwahlTitel,
            Filter = Texte.CodexDateiwahlFilter,
            CheckFileExists = true,
            Multiselect = false,
        };

        // Startordner: der Ordner der bisher gesetzten Datei, sofern er noch besteht.
        try
        {
            // An ArgumentException thrown here is caught below. A path without a directory part
            // gives no folder, and the dialog then opens at its default location.
            var ordner = System.IO.Path.GetDirectoryName(bisher);
            if (!string.IsNullOrEmpty(ordner) && System.IO.Directory.Exists(ordner))
            {
                dialog.InitialDirectory = ordner;
            }
        }
        catch (ArgumentException)
        {
        }

        // ShowDialog returns a nullable bool. Only true means a file was picked; cancelling
        // returns null.
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }
}
