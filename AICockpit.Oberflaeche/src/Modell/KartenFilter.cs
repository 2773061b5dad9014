namespace AICockpit.Oberflaeche.Modell;

/// <summary>
/// Was die <b>aktive Ansicht</b> aus dem Satz ihrer Spalten zeigt.
/// </summary>
internal static class KartenFilter
{
    internal static class Segment
    {
        internal const string Alle = "alle";
        internal const string Limits = "limits";
        internal const string Kosten = "kosten";
        internal const string Sitzungen = "sitzungen";

        /// <summary>Die Reihenfolge der Buttonleiste.</summary>
        internal static readonly IReadOnlyList<string> All = [Alle, Limits, Kosten, Sitzungen];
    }

    /// <summary>
    /// Die zwei Arten von Inhalt, die eine Karte haben kann.
    /// </summary>
    [Flags]
    internal enum Inhalte
    {
        /// <summary>
        /// A card without flags, such as the session card, appears only in "alle" or through its
        /// own segment.
        /// </summary>
        Keine = 0,

        /// <summary>Die Karte fuehrt Limitzeilen.</summary>
        Limits = 1,

        /// <summary>Die Karte fuehrt Kosten.</summary>
        Kosten = 2
    }

    /// <summary>Liest ein gespeichertes Segment; Unbekanntes wird zu <see cref="Segment.Alle"/>.</summary>
    internal static string AusRohwert(string? roh)
    {
        // A missing stored value shows every card, just like an unknown value.
        if (roh is null)
        {
            return Segment.Alle;
        }

        foreach (var segment in Segment.All)
        {
            // Comparison is ordinal and case-sensitive; "Limits" therefore falls back to "alle".
            if (string.Equals(segment, roh, StringComparison.Ordinal))
            {
                return segment;
            }
        }

        return Segment.Alle;
    }

    /// <summary>Was diese Karte an Inhalten mitbringt.</summary>
    internal static Inhalte InhalteVon(string kennung) =>
        kennung switch
        {
            "claude" or "claude2" => Inhalte.Limits,
            "chatgpt" => Inhalte.Limits | Inhalte.Kosten,
            "openai" or "anthropic" => Inhalte.Kosten,
            "kimi" or "openrouter" or "xai" => Inhalte.Limits | Inhalte.Kosten,
            "copilot" => Inhalte.Kosten,
            "deepseek" => Inhalte.Kosten,
            "sitzungen" => Inhalte.Keine,
            _ => Inhalte.Keine
        };

    /// <summary>Zeigt das Segment diese Karte?</summary>
    internal static bool Zeigt(string segment, string kennung) =>
        segment switch
        {
            Segment.Limits => InhalteVon(kennung).HasFlag(Inhalte.Limits),
            Segment.Kosten => InhalteVon(kennung).HasFlag(Inhalte.Kosten),
            Segment.Sitzungen => string.Equals(kennung, "sitzungen", StringComparison.Ordinal),
            _ => true
        };

    /// <summary>
    /// True when the segment would show nothing at all, so the view can show a placeholder instead
    /// of two empty columns.
    /// </summary>
    internal static bool SegmentIstLeer(string segment, IEnumerable<string> spaltenkarten, bool sitzungenSichtbar)
    {
        ArgumentNullException.ThrowIfNull(spaltenkarten);

        // The session card sits outside the columns and must therefore be checked separately; only
        // the "alle" and "sitzungen" segments show it.
        if (sitzungenSichtbar && Zeigt(segment, "sitzungen"))
        {
            return false;
        }

        foreach (var kennung in spaltenkarten)
        {
            if (Zeigt(segment, kennung))
            {
                return false;
            }
        }

        return true;
    }
}
