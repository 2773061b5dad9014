/*
 * Reads the Claude subscription tier from a local JSON configuration file and turns it into a
 * short display name. Subscription locates the file and skips it when FitsInMemory rejects it.
 * Inside oauthAccount it prefers organizationRateLimitTier over userRateLimitTier. Whatever tier
 * it settles on, the caller's fallback included, is passed through Describe.
 */
using System.Text.Json;
using AICockpit.Core.Abstractions;

namespace AICockpit.Core;

/// <summary>
/// Liest die Abostufe des Claude-Kontos aus der lokalen Konfigurationsdatei.
/// </summary>
public static class ClaudeAccount
{
    /// <summary>
    /// Die Abostufe lesbar gemacht: "default_claude_max_20x" zu "Max 20×". Fehlt die Angabe oder ist die Datei
    /// nicht lesbar, gilt <paramref name="fallback"/>.
    /// </summary>
    public static string? Subscription(string? fallback = null, string? file = null,
        IPathProvider? pfade = null)
    {
        // An explicit file path wins; otherwise the path comes from the given provider, or from a
        // new PathProvider.
        string fundort = file ?? (pfade ?? new PathProvider()).ClaudeJson;

        // A missing file passes this check and then fails in ReadAllText with
        // FileNotFoundException. That is an IOException, so it also ends in the fallback.
        if (!FitsInMemory(fundort)) return Rueckfall(fallback);

        try
        {
            using JsonDocument wurzel = JsonDocument.Parse(File.ReadAllText(fundort), JsonOptionen.Lesen);
            JsonElement wurzelpunkt = wurzel.RootElement;
            if (wurzelpunkt.ValueKind != JsonValueKind.Object) return Rueckfall(fallback);
            if (!wurzelpunkt.TryGetProperty("oauthAccount", out JsonElement konto)
                || konto.ValueKind != JsonValueKind.Object) return Rueckfall(fallback);

            return Rueckfall(Text(konto, "organizationRateLimitTier") ?? Text(konto, "userRateLimitTier")
                ?? fallback);
        }
        catch (Exception fehler) when (fehler is IOException or UnauthorizedAccessException
                                           or JsonException) { return Rueckfall(fallback); }
    }

    /// <summary>
    /// A null tier stays null; any other value, the fallback included, is rewritten by Describe.
    /// </summary>
    private static string? Rueckfall(string? tier)
        => tier is null ? null : Describe(tier);

    /// <summary>Ob die Datei klein genug ist, um sie ganz einzulesen; fehlende oder unzugängliche Dateien gelten als passend.</summary>
    internal static bool FitsInMemory(string file)
    {
        try
        {
            var info = new FileInfo(file);
            return !info.Exists || info.Length <= MaximumConfigBytes;
        }
        catch (Exception fehler) when (fehler is IOException or UnauthorizedAccessException
                                            or ArgumentException) { return true; }
    }

    /// <summary>
    /// 8 × 1024 × 1024 = 8,388,608 bytes is the largest file that is read whole.
    /// </summary>
    internal const int MaximumConfigBytes = 8 * 1024 * 1024;

    public static string Describe(string tier)
    {
        ArgumentNullException.ThrowIfNull(tier);
        // The checks run in this order and the first substring match wins, so
        // "default_claude_max_20x" becomes "Max 20×".
        if (tier.Contains("max_20x", StringComparison.Ordinal)) return "Max 20×";
        if (tier.Contains("max_5x", StringComparison.Ordinal)) return "Max 5×";
        if (tier.Contains("team", StringComparison.Ordinal)) return "Team";
        if (tier.Contains("enterprise", StringComparison.Ordinal)) return "Enterprise";
        if (tier.Contains("pro", StringComparison.Ordinal)) return "Pro";
        if (tier.Contains("free", StringComparison.Ordinal)) return "Free";
        // An unknown tier loses the prefix, has its underscores turned into spaces and gets its
        // first letter capitalised: "default_claude_ultra_plan" gives "Ultra plan". An empty
        // result stays empty.
        string bare = tier.Replace("default_claude_", string.Empty, StringComparison.Ordinal).Replace('_', ' ');
        return bare.Length == 0 ? bare : char.ToUpperInvariant(bare[0]) + bare[1..];
    }

    private static string? Text(JsonElement objekt, string name)
        => objekt.TryGetProperty(name, out JsonElement wert) && wert.ValueKind == JsonValueKind.String
            ? wert.GetString() : null;
}
