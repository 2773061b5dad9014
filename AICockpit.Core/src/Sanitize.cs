using System.Globalization;
using System.Text;

namespace AICockpit.Core;

/// <summary>
/// Reinigung von Anzeige-Zeichenketten.
/// </summary>
/// <remarks>
/// Anzeigename, Planbezeichnung, Seitenkennung und jeder weitere Anzeigetext kommen von der Gegenstelle.
/// Aus fremdem Text wird darum zuerst ein einzeiliger Text: Steuerzeichen und Zeilenumbrüche weg, eine
/// überlange Folge gekürzt.
/// </remarks>
public static class Sanitize
{
    // Richtungszeichen: aus einem Namensfeld geholt, kippen sie, was darauf folgt, auf die
    // andere Schreibrichtung — ein ganzer Satz läuft verkehrt herum weiter.
    private static readonly HashSet<int> Bidi =
    [
        0x202A, 0x202B, 0x202C, 0x202D, 0x202E, // Einbettungen und Überschreibungen
        0x2066, 0x2067, 0x2068, 0x2069,         // Isolationen
        0x200E, 0x200F, 0x061C,                 // richtungsweisende Marken
    ];

    /// <summary>
    /// Macht fremden Anzeigetext zu einer einzigen, unkritischen Zeile.
    /// </summary>
    /// <remarks>
    /// Richtungszeichen gehen weg. Zeilenumbrüche, die übrigen Steuerzeichen und Leerzeichen werden zu
    /// einem einzelnen Leerzeichen zusammengefasst. Was bleibt, wird nach <paramref name="limit"/>
    /// Textelementen gekürzt.
    /// </remarks>
    /// <param name="text">Rohtext der Gegenstelle (einzeilig oder mehrzeilig, <see langword="null"/> zählt als leer).</param>
    /// <param name="limit">Höchstzahl der Textelemente.</param>
    /// <returns>Kurzer einzeiliger Text ohne Steuerzeichen, Zeilenumbrüche oder Richtungszeichen.</returns>
    public static string Line(string? text, int limit = 120)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;

        var builder = new StringBuilder(text.Length);

        // Steuerzeichen, Zeilenumbrüche und Leerzeichen werden zu einem Leerzeichen; mehrere in Folge
        // geben eines — so bleibt der Abstand erhalten, den der Zeilenumbruch gegeben hat.
        bool zuletztLeer = false;
        foreach (Rune rune in text.EnumerateRunes())
        {
            // Direction marks are dropped without leaving a space, so text joined around them
            // stays joined.
            if (Bidi.Contains(rune.Value)) continue;

            // C0 controls, DEL and C1 controls (128–159) are treated like a space; line breaks are
            // C0 controls and fall under this.
            bool steuerzeichen = rune.Value < 32 || rune.Value == 127 || (rune.Value >= 128 && rune.Value <= 159);
            if (steuerzeichen || rune.Value == 32)
            {
                // No space is written at the start; together with Trim this keeps leading and
                // trailing gaps out.
                if (!zuletztLeer && builder.Length > 0)
                {
                    builder.Append(' ');
                }
                zuletztLeer = true;
                continue;
            }

            // Whole runes are appended so a surrogate pair is never split.
            builder.Append(rune.ToString());
            zuletztLeer = false;
        }

        // Trim also removes a single trailing space left by a final line break, before the length
        // is counted.
        return Kuerzen(builder.ToString().Trim(), limit);
    }

    /// <summary>
    /// Kürzt auf höchstens <paramref name="limit"/> Textelemente: ein kürzerer Text bleibt unverändert,
    /// ein längerer wird auf Anzahl − 1 gekürzt und bekommt ein „…" angehängt.
    /// </summary>
    private static string Kuerzen(string text, int limit)
    {
        // A limit of 0 or below gives an empty string, which Parse then rejects as an empty text.
        if (limit <= 0) return string.Empty;

        // Text elements keep combining marks and emoji sequences whole, so the cut never splits a
        // visible character.
        var grapheme = new List<string>();
        var aufzaehler = StringInfo.GetTextElementEnumerator(text);
        while (aufzaehler.MoveNext()) grapheme.Add((string)aufzaehler.Current);

        // The ellipsis takes one element of the limit, so the result has exactly limit elements.
        return grapheme.Count <= limit
            ? text
            : string.Concat(grapheme.Take(limit - 1)) + "…";
    }
}
