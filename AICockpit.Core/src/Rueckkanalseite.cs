namespace AICockpit.Core;

/// <summary>
/// Die Texte der Seite, die im Standardbrowser während und nach einer Anmeldung ausgeliefert wird.
/// </summary>
/// <param name="Sprachcode">Der Sprachcode der Seite.</param>
/// <param name="AngemeldetTitel">Überschrift nach dem Erfolgsruf.</param>
/// <param name="AngemeldetHinweis">Der Hinweis nach dem Erfolgsruf.</param>
/// <param name="FehlgeschlagenTitel">Überschrift nach dem Fehlschlag.</param>
/// <param name="WartenTitel">Überschrift des Warteschirms vor dem Ruf.</param>
/// <param name="WartenHinweis">Der Hinweis, bis der Anbieter ruft.</param>
/// <param name="Fehlertext">Die Fehlermeldung, eine Zeile auf der Seite.</param>
public sealed record Rueckkanalseite(
    string Sprachcode,
    string AngemeldetTitel,
    string AngemeldetHinweis,
    string FehlgeschlagenTitel,
    string WartenTitel,
    string WartenHinweis,
    Func<ProviderError, string> Fehlertext)
{
    /// <summary>Die Seite auf Deutsch.</summary>
    public static Rueckkanalseite Deutsch { get; } = new(
        Sprachcode: "de",
        AngemeldetTitel: "Angemeldet",
        AngemeldetHinweis: "Dieses Fenster kann geschlossen werden.",
        FehlgeschlagenTitel: "Anmeldung fehlgeschlagen",
        WartenTitel: "AI-Cockpit",
        WartenHinweis: "Warte auf die Anmeldung …",
        Fehlertext: fehler => fehler.UserMessage);

    /// <summary>Die Seite auf Englisch.</summary>
    public static Rueckkanalseite Englisch { get; } = new(
        Sprachcode: "en",
        AngemeldetTitel: "Signed in",
        AngemeldetHinweis: "You can close this window.",
        FehlgeschlagenTitel: "Sign-in failed",
        WartenTitel: "AI-Cockpit",
        WartenHinweis: "Waiting for the sign-in …",
        Fehlertext: fehler => fehler.UserMessage);
}
