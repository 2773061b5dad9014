namespace AICockpit.Core;

/// <summary>
/// Die zusammenklappbaren Kacheln: welche es gibt, welche zugeklappt sind und in welcher Reihenfolge
/// sie stehen.
/// <para>
/// Gespeichert wird die Liste der zugeklappten Kacheln als durch Kommas getrennter Wert.
/// </para>
/// </summary>
public static class CardLayout
{
    public static class Card
    {
        public const string OpenAi = "openai";
        public const string Anthropic = "anthropic";
        public const string Kimi = "kimi";
        /// <summary>
        /// This list sets the default card order and is what SetAll collapses. Referencing
        /// constants declared below it is fine because they are compile-time values.
        /// </summary>
        public static readonly IReadOnlyList<string> All = [Claude, Claude2, ChatGpt, OpenAi, Anthropic, Kimi,
            Sitzungen, OpenRouter, Xai, Copilot, DeepSeek];
        public const string Claude = "claude";
        public const string ChatGpt = "chatgpt";
        public const string Claude2 = "claude2";
        public const string Copilot = "copilot";
        public const string OpenRouter = "openrouter";
        public const string DeepSeek = "deepseek";
        public const string Sitzungen = "sitzungen";
        public const string Xai = "xai";
    }

    /// <summary>Der gespeicherte Wert in die Zusammenklappaufstellung.</summary>
    public static HashSet<string> Parse(string? raw)
        => string.IsNullOrEmpty(raw) ? [] : [.. (from t in raw.Split(',') select t.Trim()).Where(t => t.Length > 0)];

    /// <summary>Die Aufstellung als gespeicherter Wert, ohne Doppelte und sortiert.</summary>
    public static string Serialize(IEnumerable<string> ids)
        => string.Join(",", ids.Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal));

    /// <summary>Die gespeicherte Reihenfolge; doppelte Einträge zählen einmal.</summary>
    public static List<string> ParseOrder(string? raw)
    {
        // A null or empty stored value means no saved order.
        if (string.IsNullOrEmpty(raw)) return [];
        var gesehen = new HashSet<string>(StringComparer.Ordinal);
        // The Add inside Where keeps only the first occurrence. For example, "b, a,b" becomes [b,
        // a].
        return (from t in raw.Split(',') select t.Trim())
            .Where(t => t.Length > 0 && gesehen.Add(t)).ToList();
    }

    /// <summary>Die Reihenfolge als gespeicherter Wert.</summary>
    public static string SerializeOrder(IEnumerable<string> ids) => string.Join(",", ids);

    /// <summary>
    /// Wendet die gespeicherte Reihenfolge auf die vorhandenen Kacheln an: zuerst die gespeicherten,
    /// danach die übrigen in ihrer bisherigen Reihenfolge.
    /// </summary>
    public static List<string> ApplyOrder(IEnumerable<string> vorhanden, string? gespeichert)
    {
        ArgumentNullException.ThrowIfNull(vorhanden);
        var rest = vorhanden.ToList();
        List<string> geparkt = ParseOrder(gespeichert);
        // With no saved order, the existing order is returned unchanged.
        if (geparkt.Count == 0) return rest;
        var ergebnis = new List<string>(rest.Count);
        foreach (string name in geparkt)
        {
            int i = rest.IndexOf(name);
            // Saved names that no longer exist are skipped. For example, existing [a,b,c] with
            // saved "c,x,a" gives [c,a,b].
            if (i < 0) continue;
            ergebnis.Add(rest[i]);
            rest.RemoveAt(i);
        }
        ergebnis.AddRange(rest);
        return ergebnis;
    }

    /// <summary>Einsatz beim Wechsel schreiben.</summary>
    public static string Toggling(string id, string? raw)
    {
        HashSet<string> set = Parse(raw);
        // Remove fails only when the id is absent, in which case it is added. The result is
        // re-serialised sorted and without duplicates.
        if (!set.Remove(id)) set.Add(id);
        return Serialize(set);
    }

    /// <summary>Alle Kacheln zuklappen oder alle wieder öffnen.</summary>
    public static string SetAll(bool collapsed)
        => collapsed ? Serialize(Card.All) : string.Empty;
}
