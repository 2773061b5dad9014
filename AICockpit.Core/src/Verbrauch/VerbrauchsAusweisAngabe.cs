namespace AICockpit.Core.Verbrauch;

public enum Gewicht { Gegenwert, RohTokens }

public enum BerichtSprache { De, En }

/// <summary>Der Zeitraum eines Berichts.</summary>
public enum Zeitraum
{
    /// <summary>
    /// Members are numbered by position; inserting a period shifts every stored value after it.
    /// </summary>
    Heute,
    Tage7,
    Tage30,
    Tage90,
    Tage180,
    Tage365,
    Alles,
    /// <summary>Das laufende Jahr bis heute, ab dem 1. Januar.</summary>
    JahrBisher
}
