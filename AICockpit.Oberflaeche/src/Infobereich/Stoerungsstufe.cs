namespace AICockpit.Oberflaeche.Infobereich;

/// Die Stufe einer Störung.
internal enum Stoerungsstufe
{
    /// <summary>
    /// Ordered by severity, from none to critical.
    /// </summary>
    Keine,
    Stoerung,
    Kritisch,
}
