/*
 * Supplies fixed display data for each account service: its group, card id, colour key, short
 * symbol and provider settings page. Dienste filters the full value list by group, and Sortiert
 * moves configured services to the front. Vorschau shortens a stored key to a masked tail. Gruppe
 * sends any unlisted value to a default group. Karte, Farbschluessel, Zeichen and Anbieterseite
 * throw for any value they do not list.
 */
namespace AICockpit.Oberflaeche.Modell;

public static class Kontenuebersicht
{
    /// <summary>
    /// Only the three listed services count as Abo, and every other value, including a newly added
    /// enum member, falls into Schluessel.
    /// </summary>
    public static KontoGruppe Gruppe(KontoDienst dienst) => dienst switch
    {
        KontoDienst.Claude or KontoDienst.Claude2 or KontoDienst.ChatGpt => KontoGruppe.Abo,
        _ => KontoGruppe.Schluessel,
    };

    public static IReadOnlyList<KontoDienst> Dienste(KontoGruppe gruppe)
    {
        var dienste = new List<KontoDienst>();
        // The result keeps the order of Alle, which follows the enum's underlying values.
        dienste.AddRange(Alle.Where(d => Gruppe(d) == gruppe));
        return dienste.AsReadOnly();
    }

    /// <summary>
    /// A new enum member must be added here and in the three mappings below, or these lookups throw
    /// ArgumentOutOfRangeException.
    /// </summary>
    public static string Karte(KontoDienst dienst) => dienst switch
    {
        KontoDienst.Claude => "claude",
        KontoDienst.Claude2 => "claude2",
        KontoDienst.ChatGpt => "chatgpt",
        KontoDienst.OpenAi => "openai",
        KontoDienst.Anthropic => "anthropic",
        KontoDienst.Kimi => "kimi",
        KontoDienst.OpenRouter => "openrouter",
        KontoDienst.Xai => "xai",
        KontoDienst.Copilot => "copilot",
        KontoDienst.DeepSeek => "deepseek",
        _ => throw new ArgumentOutOfRangeException(nameof(dienst)),
    };

    /// <summary>
    /// The casing differs from Karte for several services, so the two keys can't stand in for each
    /// other.
    /// </summary>
    public static string Farbschluessel(KontoDienst dienst) => dienst switch
    {
        KontoDienst.Claude => "claude",
        KontoDienst.Claude2 => "claude2",
        KontoDienst.ChatGpt => "chatGPT",
        KontoDienst.OpenAi => "openAI",
        KontoDienst.Anthropic => "anthropic",
        KontoDienst.Kimi => "kimi",
        KontoDienst.OpenRouter => "openRouter",
        KontoDienst.Xai => "xai",
        KontoDienst.Copilot => "copilot",
        KontoDienst.DeepSeek => "deepSeek",
        _ => throw new ArgumentOutOfRangeException(nameof(dienst)),
    };

    public static string Zeichen(KontoDienst dienst) => dienst switch
    {
        KontoDienst.Claude => "C",
        KontoDienst.Claude2 => "C2",
        KontoDienst.ChatGpt => "G",
        KontoDienst.OpenAi => "O",
        KontoDienst.Anthropic => "A",
        KontoDienst.Kimi => "K",
        KontoDienst.OpenRouter => "R",
        KontoDienst.Xai => "X",
        KontoDienst.Copilot => "P",
        KontoDienst.DeepSeek => "DS",
        _ => throw new ArgumentOutOfRangeException(nameof(dienst)),
    };

    /// <summary>
    /// kimiRegion matters only for Kimi and is compared ordinally, so "China" or null selects the
    /// second address.
    /// </summary>
    public static string Anbieterseite(KontoDienst dienst, string? kimiRegion = null) => dienst switch
    {
        KontoDienst.Claude or KontoDienst.Claude2 => "https://claude.ai/settings/usage",
        KontoDienst.ChatGpt => "https://chatgpt.com/codex/settings/usage",
        KontoDienst.OpenAi => "https://platform.openai.com/settings/organization/admin-keys",
        KontoDienst.Anthropic => "https://console.anthropic.com/settings/admin-keys",
        KontoDienst.Kimi => string.Equals(kimiRegion, "china", StringComparison.Ordinal)
            ? "https://platform.kimi.com" : "https://platform.kimi.ai",
        KontoDienst.OpenRouter => "https://openrouter.ai/keys",
        KontoDienst.Xai => "https://console.x.ai",
        KontoDienst.Copilot => "https://github.com/settings/personal-access-tokens",
        KontoDienst.DeepSeek => "https://platform.deepseek.com/api_keys",
        _ => throw new ArgumentOutOfRangeException(nameof(dienst)),
    };

    public static IReadOnlyList<KontoDienst> Sortiert(IEnumerable<KontoDienst> dienste, Func<KontoDienst, bool> eingerichtet)
    {
        ArgumentNullException.ThrowIfNull(dienste);
        ArgumentNullException.ThrowIfNull(eingerichtet);
        // ToList enumerates the input once, so eingerichtet runs exactly once per element, and
        // duplicates are kept.
        var alle = dienste.ToList().Select(d => (Dienst: d, Da: eingerichtet(d))).ToList();
        var geordnet = new List<KontoDienst>();
        // This is a stable partition: [A, B, C] with only C configured gives [C, A, B].
        geordnet.AddRange(alle.Where(x => x.Da).Select(x => x.Dienst));
        geordnet.AddRange(alle.Where(x => !x.Da).Select(x => x.Dienst));
        return geordnet.AsReadOnly();
    }

    public static string? Vorschau(string? schluessel)
    {
        var wert = schluessel?.Trim();
        // The key is trimmed first, and values under 8 characters give null. For example, "
        // sk-abcdef1234 " trims to 13 characters and yields "…1234".
        return wert is null || wert.Length < 8 ? null : "…" + wert[^4..];
    }

    /// <summary>
    /// This is computed once, when the type initialises; the array from Enum.GetValues serves
    /// directly as the read-only list.
    /// </summary>
    public static IReadOnlyList<KontoDienst> Alle { get; } = Enum.GetValues<KontoDienst>();
}
