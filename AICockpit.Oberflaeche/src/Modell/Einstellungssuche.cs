using System.Text;
using AICockpit.Core;

namespace AICockpit.Oberflaeche.Modell;

/// <summary>
/// Die Suche des Einstellungsfensters: sie vergleicht die Eingabe mit den Seitennamen, den
/// Abschnitten jeder Seite und den Diensten der Kontenliste, jeweils in der eingestellten Sprache.
/// </summary>
public static class Einstellungssuche
{
    /// <summary>
    /// Die Eingabe in der Form, in der verglichen wird: klein, Umlaute als „ae“, „oe“, „ue“,
    /// „ß“ als „ss“, ohne Akzente und nur aus Buchstaben und Ziffern.
    /// </summary>
    public static string Normalisiert(string text)
    {
        var klein = text.ToLowerInvariant()
            .Replace("ä", "ae", StringComparison.Ordinal)
            .Replace("ö", "oe", StringComparison.Ordinal)
            .Replace("ü", "ue", StringComparison.Ordinal)
            .Replace("ß", "ss", StringComparison.Ordinal);
        var ergebnis = new StringBuilder(klein.Length);
        // Decomposing splits accented letters into base letter and mark; the marks, spaces and
        // punctuation are dropped, so "Neue Fassung" and "neuefassung" compare equal.
        foreach (var zeichen in klein.Normalize(NormalizationForm.FormD))
            if (char.IsLetterOrDigit(zeichen))
                ergebnis.Append(zeichen);
        return ergebnis.ToString();
    }

    /// <summary>
    /// Die Seiten, auf die die Eingabe passt, in der Reihenfolge der Seitenleiste; eine leere
    /// Eingabe passt auf alle.
    /// </summary>
    public static IReadOnlyList<Einstellungsseite> Seiten(string frage)
    {
        var gesucht = Normalisiert(frage);
        if (gesucht.Length == 0)
            return Enum.GetValues<Einstellungsseite>();
        return Eintraege()
            .Where(e => Normalisiert(e.Name).Contains(gesucht, StringComparison.Ordinal))
            .Select(e => e.Seite)
            .Distinct()
            .Order()
            .ToList();
    }

    /// <summary>
    /// Der beste Treffer: ein gleicher Name vor einem, der so anfängt, vor einem, der die
    /// Eingabe nur enthält; bei Gleichstand zählt die Reihenfolge der Seitenleiste. Ein Dienst
    /// der Kontenliste bringt seinen <see cref="KontoDienst"/> mit. Ohne Treffer <c>null</c>.
    /// </summary>
    public static Suchtreffer? Ziel(string frage)
    {
        var gesucht = Normalisiert(frage);
        if (gesucht.Length == 0)
            return null;
        Suchtreffer? bester = null;
        var besterRang = int.MaxValue;
        foreach (var (name, seite, dienst) in Eintraege())
        {
            var vergleich = Normalisiert(name);
            var rang = vergleich == gesucht ? 0
                : vergleich.StartsWith(gesucht, StringComparison.Ordinal) ? 1
                : vergleich.Contains(gesucht, StringComparison.Ordinal) ? 2
                : int.MaxValue;
            // Strictly smaller only, so the earliest entry keeps a tie.
            if (rang < besterRang)
            {
                besterRang = rang;
                bester = new Suchtreffer(seite, dienst);
            }
        }
        return bester;
    }

    /// <summary>
    /// Alle Namen, nach denen gesucht wird, Seite für Seite: der Seitenname, die Abschnitte, die
    /// die Seite baut, und auf der Kontenseite die Dienste. Jedes Mal neu gelesen, damit die
    /// Namen der gerade eingestellten Sprache gelten.
    /// </summary>
    private static IEnumerable<(string Name, Einstellungsseite Seite, KontoDienst? Dienst)> Eintraege()
    {
        yield return (Texte.SeiteKonten, Einstellungsseite.Konten, null);
        yield return (Texte.AbschnittDemo, Einstellungsseite.Konten, null);
        yield return (Texte.KontenGruppeAbo, Einstellungsseite.Konten, null);
        yield return (Texte.KontenGruppeSchluessel, Einstellungsseite.Konten, null);
        foreach (var dienst in Kontenuebersicht.Alle)
            foreach (var name in Dienstnamen(dienst))
                yield return (name, Einstellungsseite.Konten, dienst);

        foreach (var name in new[]
                 {
                     Texte.SeiteAnzeige, Texte.AbschnittErscheinungsbild, Texte.AbschnittProzentwerte,
                     Texte.AbschnittKarten, Texte.AbschnittAufbau, Texte.AbschnittKennzahlen,
                     Texte.AbschnittAbokosten, Texte.AbschnittBudget, Texte.AbschnittSprache, Texte.AbschnittRing,
                 })
            yield return (name, Einstellungsseite.Anzeige, null);

        yield return (Texte.SeiteAktualisierung, Einstellungsseite.Aktualisierung, null);

        foreach (var name in new[]
                 {
                     Texte.SeiteHinweise, Texte.AbschnittSchwellen, Texte.AbschnittKontextfenster,
                     Texte.AbschnittWeitereHinweise,
                 })
            yield return (name, Einstellungsseite.Hinweise, null);

        yield return (Texte.SeiteSitzungen, Einstellungsseite.Sitzungen, null);

        yield return (Texte.SeiteCodex, Einstellungsseite.Codex, null);
        yield return (Texte.CodexPfadTitel, Einstellungsseite.Codex, null);

        foreach (var name in new[]
                 {
                     Texte.SeiteSonstiges, Texte.AbschnittTastenkuerzel, Texte.AbschnittVerlauf,
                     Texte.AbschnittZuruecksetzen, Texte.AbschnittOpenAiGeld, Texte.AbschnittStart,
                 })
            yield return (name, Einstellungsseite.Sonstiges, null);

        yield return (Texte.SeiteDiagnose, Einstellungsseite.Diagnose, null);
        yield return (Texte.AbschnittDiagnose, Einstellungsseite.Diagnose, null);

        foreach (var name in new[]
                 {
                     Texte.SeiteUeber, Texte.AppName, Texte.AbschnittNeueFassung, Texte.AbschnittVerbindungen,
                     Texte.AbschnittAblage, Texte.AbschnittHerkunft,
                 })
            yield return (name, Einstellungsseite.Ueber, null);
    }

    /// <summary>
    /// Die Namen eines Dienstes: der Titel seines Blatts in der Kontenliste und der Anbietername
    /// seiner Karte.
    /// </summary>
    private static string[] Dienstnamen(KontoDienst dienst) => dienst switch
    {
        KontoDienst.Claude => [Konto.Vorgabename(KontoKennung.Eins), Texte.AnbieterClaude],
        KontoDienst.Claude2 => [Konto.Vorgabename(KontoKennung.Zwei)],
        KontoDienst.ChatGpt => [Texte.KontenChatGpt, Texte.AnbieterChatGpt],
        KontoDienst.OpenAi => [Texte.AbschnittOpenAi, Texte.AnbieterOpenAi],
        KontoDienst.Anthropic => [Texte.AbschnittAnthropic, Texte.AnbieterAnthropic],
        KontoDienst.Kimi => [Texte.AbschnittKimi, Texte.AnbieterKimi],
        KontoDienst.OpenRouter => [Texte.AbschnittOpenRouter, Texte.AnbieterOpenRouter],
        KontoDienst.Xai => [Texte.AbschnittXai, Texte.AnbieterXai],
        KontoDienst.Copilot => [Texte.AbschnittCopilot, Texte.AnbieterCopilot],
        KontoDienst.DeepSeek => [Texte.AbschnittDeepSeek, Texte.AnbieterDeepSeek],
        _ => throw new ArgumentOutOfRangeException(nameof(dienst)),
    };
}
