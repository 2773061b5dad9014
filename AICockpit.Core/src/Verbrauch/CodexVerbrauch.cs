namespace AICockpit.Core.Verbrauch;

/// <summary>Wie weit ein Nutzungsfenster belegt ist.</summary>
public sealed record CodexFensterStand
{
    /// <param name="belegtProzent">0 bis 100; <c>NaN</c> wird zu 0, alles darüber oder darunter wird begrenzt.</param>
    /// <param name="fensterMinuten">Wie lang das Fenster ist. <see langword="null"/>, wenn es nicht gemeldet wurde.</param>
    /// <param name="zuruecksetzung">Wann das Fenster zurückgesetzt wird.</param>
    public CodexFensterStand(double belegtProzent, int? fensterMinuten, DateTimeOffset? zuruecksetzung)
    {
        // NaN would slip past Clamp unchanged, so it is mapped to 0 first; 130 becomes 100 and -5
        // becomes 0.
        BelegtProzent = double.IsNaN(belegtProzent) ? 0 : Math.Clamp(belegtProzent, 0, 100);
        FensterMinuten = fensterMinuten;
        Zuruecksetzung = zuruecksetzung;
    }

    /// <summary>
    /// Always between 0 and 100, never NaN.
    /// </summary>
    public double BelegtProzent { get; }

    /// <summary>
    /// Stays null when the log did not report the window length.
    /// </summary>
    public int? FensterMinuten { get; }

    /// <summary>
    /// Null when no reset time was reported.
    /// </summary>
    public DateTimeOffset? Zuruecksetzung { get; }
}

/// <summary>Ein Zugwechsel einer Sitzung mit seinem Verbrauch und dem Stand der Fenster.</summary>
/// <param name="Zeit">Wann der Zugwechsel stattfand.</param>
/// <param name="Verbrauch">Der Unterschied der Summe zur vorherigen — also das, was dieser Zug gekostet hat.</param>
/// <param name="SitzungsSumme">Die Summe der Sitzung nach diesem Zug.</param>
/// <param name="FuenfStunden">Das 5-Stunden-Fenster.</param>
/// <param name="SiebenTage">Das 7-Tage-Fenster.</param>
/// <param name="Plan">Das Abo-Paket, falls bekannt.</param>
/// <param name="Schluessel">Der Schlüssel des Ereignisses.</param>
public sealed record CodexZugEreignis(
    DateTimeOffset Zeit,
    string? SitzungId,
    string? Projekt,
    string? Modell,
    string? Aufwand,
    CodexTokenVerbrauch Verbrauch,
    CodexTokenVerbrauch SitzungsSumme,
    CodexFensterStand FuenfStunden,
    CodexFensterStand SiebenTage,
    string? Plan,
    string Schluessel);
