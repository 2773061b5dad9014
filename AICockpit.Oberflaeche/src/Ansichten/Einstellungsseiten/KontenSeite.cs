using AICockpit.Oberflaeche.Modell;

namespace AICockpit.Oberflaeche.Ansichten.Einstellungsseiten;

/// <summary>
/// Der Benutzerkonten-Bereich; den Inhalt liefert die Kontenansicht.
/// </summary>
internal static class KontenSeite
{
    /// <summary>Baut den Bereich als Kontenansicht über dem Modell.</summary>
    internal static System.Windows.FrameworkElement Bauen(EinstellungenModell modell)
        => new Kontenansicht(modell);
}
