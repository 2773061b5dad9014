using AICockpit.Core;
using AICockpit.Core.Verbrauch;

namespace AICockpit.Oberflaeche;

/// <summary>
/// Die Sprache der Oberfläche: einmal beim Start aus der Einstellung gesetzt, vor dem ersten Fenster.
/// Dazu die deutschen Wörter, die der Kern in Namen und Beschriftungen mitgibt, in der gewählten Sprache.
/// </summary>
public static class Sprache
{
    /// <summary>Ob die Oberfläche deutsch spricht; sonst spricht sie englisch.</summary>
    public static bool IstDeutsch { get; private set; }

    /// <summary>Setzt die Sprache aus <c>AppLanguage</c>: «de» wählt Deutsch, jeder andere Code Englisch.</summary>
    public static void Setzen(string code) =>
        IstDeutsch = string.Equals(code, "de", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Ein Wort des Kerns in der gewählten Sprache. Was der Kern nicht selbst geprägt hat — Modell- und
    /// Projektnamen der Anbieter —, bleibt, wie es ist.
    /// </summary>
    public static string AusDemKern(string wort)
    {
        if (IstDeutsch || string.IsNullOrEmpty(wort))
        {
            return wort;
        }
        // The cost report's own table covers "übrige" and "ohne Projekt"; it returns the word
        // unchanged when it has no entry.
        return Kernwoerter.TryGetValue(wort, out var englisch)
            ? englisch
            : CostReport.In(wort, BerichtSprache.En);
    }

    /// <summary>Die übrigen Wörter des Kerns, die als Namen oder Beschriftungen in die Oberfläche gelangen.</summary>
    private static readonly IReadOnlyDictionary<string, string> Kernwoerter =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [CoreTexte.ModellUnbenannt] = "Unnamed",
            [CoreTexte.FensterModell] = "Model",
            [CoreTexte.FensterFuenfStunden] = "5 hours",
            [CoreTexte.FensterSiebenTage] = "7 days",
            [CoreTexte.FensterOhneNamen] = "Window",
            [CoreTexte.FensterGuthabenDesSchluessels] = "Key credit",
            [CoreTexte.FensterAusgabendeckel] = "Spending cap",
            [CoreTexte.RhythmusMonatlich] = "monthly",
            [CoreTexte.RhythmusWoechentlich] = "weekly",
            [CoreTexte.RhythmusTaeglich] = "daily",
            [CoreTexte.ArbeitetLabel] = "working",
            [CoreTexte.WartetAufDichLabel] = "waiting for you",
            [CoreTexte.RuhtLabel] = "idle",
        };
}
