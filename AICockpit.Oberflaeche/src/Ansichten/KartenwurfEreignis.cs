namespace AICockpit.Oberflaeche.Ansichten;

/// <summary>
/// Der Wurf einer Anbieterkarte: welche Karte gezogen wurde und vor welche Karte sie fällt.
/// <paramref name="Ziel"/> ist <c>null</c>, wenn unter dem Wurf keine Karte liegt.
/// </summary>
internal sealed record KartenwurfEreignis(string Gezogen, string? Ziel, bool NachLinks);
