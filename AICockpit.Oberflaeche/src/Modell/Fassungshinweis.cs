using AICockpit.Core;

namespace AICockpit.Oberflaeche.Modell;

/// <summary>
/// Das Angebot einer neueren Fassung, wie Panel und Symbol es zeigen.
/// </summary>
/// <param name="Fassung">Die angebotene Fassung.</param>
/// <param name="Seite">Ihre Veröffentlichungsseite, geprüft mit <see cref="Fassungspruefung.SeiteErlaubt"/>.</param>
/// <param name="ImPanel">Ob das Panel das Band zeigt; nach „Später“ bleibt nur die Marke am Symbol.</param>
internal sealed record Fassungshinweis(Fassung Fassung, Uri Seite, bool ImPanel);
