namespace AICockpit.Oberflaeche.Modell;

/// <summary>
/// Eine Schaltflaeche unterhalb der Karte — unabhaengig vom Aktionsknopf.
/// </summary>
public sealed record Kartenbefehl(string Beschriftung, Action Ausfuehren);
