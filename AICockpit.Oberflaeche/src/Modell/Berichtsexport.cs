using Microsoft.Win32;
using System.IO;

namespace AICockpit.Oberflaeche.Modell;

/// <summary>
/// Übernahme der Berichtsfassungen: Speicherdialog, eine Kopie am gewählten Ort, im Fehlerfall ein Meldefenster.
/// </summary>
internal static class Berichtsexport
{
    /// <summary>
    /// Lässt die Nutzerin den Zielordner und Zieldateinamen wählen und schreibt die Fassung dorthin.
    /// </summary>
    /// <param name="inhalt">Die gebaute Fassung; wird ohne Bytereihenfolge-Marke geschrieben.</param>
    /// <param name="vorschlag">Dateiname ohne Endung, als Vorschlag im Dialog.</param>
    /// <param name="endung">Dateiendung ohne Punkt.</param>
    /// <param name="filter">Anzeigename des Dateityps.</param>
    /// <returns>Der Zielpfad bei Erfolg; sonst <c>null</c>, bei Abbruch oder Schreibfehler.</returns>
    internal static string? Sichern(string inhalt, string vorschlag, string endung, string filter)
    {
        SaveFileDialog dialog = new()
        {
            FileName = vorschlag + "." + endung,
            DefaultExt = endung,
            Filter = filter + "|*." + endung,
            AddExtension = true,
            OverwritePrompt = true,
        };
        // ShowDialog returns a nullable bool. Both false and null count as a cancel.
        if (dialog.ShowDialog() != true)
        {
            return null;
        }
        try
        {
            // UTF8Encoding(false) writes without a byte order mark, as the parameter documentation
            // promises.
            File.WriteAllText(dialog.FileName, inhalt, new System.Text.UTF8Encoding(false));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            System.Windows.MessageBox.Show(ex.Message, Texte.VerbrauchExportFehler, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            return null;
        }
        return dialog.FileName;
    }
}
