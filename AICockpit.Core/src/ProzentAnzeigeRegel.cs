namespace AICockpit.Core;

/// <summary>
/// Die reine Regel der wählbaren Anzeige — für Karte, Anzeigeblock und Lauferkennung gleich.
/// </summary>
public static class ProzentAnzeigeRegel
{
    /// <summary>Rohwert im Anzeigeschema, 1.2 — das Standardverhalten.</summary>
    public const string RohwertVerbraucht = "verbraucht";

    /// <summary>Rohwert im Anzeigeschema, 1.2 — der verbleibende Anteil.</summary>
    public const string RohwertVerbleibend = "verbleibend";

    /// <summary>
    /// Deutet den Rohwert aus der Anzeigeschemadatei: <c>verbleibend</c> wählt den verbleibenden Anteil,
    /// <em>alles andere</em> gilt als Standardverhalten.
    /// </summary>
    public static ProzentAnzeige AusRohwert(string rohwert) =>
        string.Equals(rohwert, RohwertVerbleibend, StringComparison.Ordinal)
            ? ProzentAnzeige.Verbleibend
            : ProzentAnzeige.Verbraucht;

    /// <summary>Der Rohwert, den die Anzeigeschemadatei führt — der deutenden Regel Gegenstück.</summary>
    public static string Rohwert(this ProzentAnzeige anzeige) =>
        anzeige == ProzentAnzeige.Verbleibend ? RohwertVerbleibend : RohwertVerbraucht;

    /// <summary>
    /// Der angezeigte Wert: die verbrauchte Quote oder ihr Gegenteil — den verbleibenden Anteil.
    /// </summary>
    /// <remarks>
    /// Die Auslastung wird auf 0 bis 100 begrenzt, <c>NaN</c> zählt als 0. Der verbleibende Anteil wird
    /// aus der auf ganze Zahlen gerundeten Quote gebildet.
    /// </remarks>
    public static double Wert(this ProzentAnzeige anzeige, double auslastung)
    {
        // NaN would pass through Clamp unchanged, so it is mapped to 0 first; 130 becomes 100, −5
        // becomes 0.
        double begrenzt = double.IsNaN(auslastung) ? 0 : Math.Clamp(auslastung, 0, 100);
        // Only the remaining share is rounded before subtracting: 37.5 used shows 37.5, remaining
        // shows 100 − 38 = 62, so both views need not add up to 100.
        return anzeige == ProzentAnzeige.Verbleibend ? 100 - Gerundet(begrenzt) : begrenzt;
    }

    /// <summary>
    /// Die kaufmännisch gerundete ganze Zahl einer Quote.
    /// </summary>
    public static double Gerundet(double prozent) => Math.Round(prozent, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Der angezeigte Wert als Anteil zwischen 0 und 1.
    /// </summary>
    public static double Fuellung(this ProzentAnzeige anzeige, double auslastung) => Wert(anzeige, auslastung) / 100;
}
