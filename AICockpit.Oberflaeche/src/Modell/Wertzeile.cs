/*
 * A finished, read-only display row. The constructor sets the colour key to "primary" when none is
 * given and stores a history only if it has at least two values.
 */
using System.Collections.Generic;

namespace AICockpit.Oberflaeche.Modell;

// Eine schon aufgelöste Anzeigezeile mit Titel, Wert und optionalem Verlauf.
public sealed class Wertzeile
{
    internal Wertzeile(string titel, string wert, string? nebentext = null,
                       string? farbschluessel = null, IReadOnlyList<double>? verlauf = null)
    {
        Titel = titel; Wert = wert; Nebentext = nebentext;
        Farbschluessel = farbschluessel ?? "primary";
        // An empty or single-value list becomes null, so readers only need to test for null.
        Verlauf = verlauf is { Count: >= 2 } ? verlauf : null;
    }

    public string Titel { get; }
    public string Wert { get; }
    public string? Nebentext { get; }
    public string Farbschluessel { get; }
    public IReadOnlyList<double>? Verlauf { get; }
}
