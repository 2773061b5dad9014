namespace AICockpit.Oberflaeche.Modell;

/// <summary>
/// Eine angezeigte Kennzahl — Kennung, Beschriftung, Wert und Farbe; dazu, ob
/// sie warnt und ob sie nur noch ein veralteter, gemerkter Stand ist.
/// </summary>
public sealed record Kennzahl(
    string Id,
    string Beschriftung,
    string Wert,
    string Farbschluessel,
    bool Warnt = false,
    bool Veraltet = false);
