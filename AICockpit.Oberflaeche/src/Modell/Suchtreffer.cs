namespace AICockpit.Oberflaeche.Modell;

/// <summary>
/// Ein Eintrag im Ergebnis der Sucheingabe: die Seite und gegebenenfalls der Dienst.
/// </summary>
public sealed record Suchtreffer(Einstellungsseite Seite, KontoDienst? Dienst = null);
