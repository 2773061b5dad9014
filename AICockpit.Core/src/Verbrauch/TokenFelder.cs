using System.Globalization;
using System.Text.Json;

namespace AICockpit.Core.Verbrauch;

/// <summary>
/// Liest die Token-Arten aus einem <c>usage</c>-Objekt.
/// </summary>
internal static class TokenFelder
{
    /// <summary>Höchster Wert, den eine einzelne Token-Anzahl annehmen kann.</summary>
    private const long Obergrenze = 1_000_000_000_000;

    /// <summary>Token-Arten eines <c>usage</c>-Objekts; <c>null</c>, wenn es kein Objekt ist oder alle Anzahlen null sind.</summary>
    public static VerbrauchsTokens? Lies(JsonElement usage)
    {
        if (usage.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // cache_creation zählt nur, wenn es ein Objekt ist.
        JsonElement? cc = usage.TryGetProperty("cache_creation", out var ccEl)
                          && ccEl.ValueKind == JsonValueKind.Object
            ? ccEl
            : null;

        // A property holding JSON null counts as absent, so a cache_creation object with only null
        // values falls back to the flat field.
        var has5m =
            cc is { } c5
            && c5.TryGetProperty("ephemeral_5m_input_tokens", out var c5el)
            && c5el.ValueKind != JsonValueKind.Null;
        var has1h =
            cc is { } c1
            && c1.TryGetProperty("ephemeral_1h_input_tokens", out var c1el)
            && c1el.ValueKind != JsonValueKind.Null;

        var detail = has5m || has1h;
        // When detail is present, the 5m and 1h split replaces cache_creation_input_tokens, so the
        // cache write is not counted twice.
        var tokens = detail && cc is { } detail1 ?
        new VerbrauchsTokens(
                Input: Anzahl(usage, "input_tokens"),
                Output: Anzahl(usage, "output_tokens"),
                CacheWrite5m: Anzahl(detail1, "ephemeral_5m_input_tokens"),
                CacheWrite1h: Anzahl(detail1, "ephemeral_1h_input_tokens"),
                CacheRead: Anzahl(usage, "cache_read_input_tokens"))
            : new(
                Input: Anzahl(usage, "input_tokens"),
                Output: Anzahl(usage, "output_tokens"),
                CacheWrite5m: Anzahl(usage, "cache_creation_input_tokens"),
                CacheWrite1h: 0,
                CacheRead: Anzahl(usage, "cache_read_input_tokens"));

        return tokens.IstLeer ? null : tokens;
    }

    /// <summary>
    /// Liest eine Anzahl als Zahl oder Zeichenkette und begrenzt sie auf
    /// 0 bis <see cref="Obergrenze"/>. Fehlende oder nicht lesbare Werte
    /// ergeben 0; Zahlen jenseits von <c>long</c> ergeben je nach Vorzeichen
    /// 0 oder die Obergrenze.
    /// </summary>
    public static long Anzahl(JsonElement o, string key)
    {
        if (!o.TryGetProperty(key, out var el))
        {
            return 0;
        }

        switch (el.ValueKind)
        {
            case JsonValueKind.String:
                // Negative strings are clamped to 0 and large ones to the cap; unreadable text
                // gives 0.
                return !long.TryParse(el.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var s)
                    ? 0
                    : Math.Clamp(s, 0, Obergrenze);

            case JsonValueKind.Number:
                if (el.TryGetInt64(out var gross))
                {
                    return Math.Clamp(gross, 0, Obergrenze);
                }

                // Numbers outside long, or ones with a fraction or an exponent, are parsed as
                // decimal and truncated; when even decimal overflows, the sign decides between 0
                // and the cap.
                return decimal.TryParse(el.GetRawText(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
                    ? d <= 0
                        ? 0
                        : (d >= Obergrenze ? Obergrenze : (long)d)
                    : el.GetRawText().TrimStart().StartsWith('-') ? 0 : Obergrenze;

            default:
                return 0;
        }
    }
}
