using AICockpit.Core.Abstractions;
using System.Text.Json;

namespace AICockpit.Core;

/// <summary>
/// Liest Codex' Anmeldedatei: ob eine Anmeldung vorliegt und wann sie zuletzt erneuert wurde.
/// </summary>
public static class CodexAccount
{
    /// <summary>Pfad der Anmeldedatei.</summary>
    public static string AuthFile(IPathProvider? pfade = null)
        => Path.Combine((pfade ?? new PathProvider(null, null)).CodexRoot, "auth.json");

    /// <summary>
    /// Bei Codex angemeldet? — die Datei muss einen nicht leeren Access-Token unter <c>tokens</c>
    /// oder einen nicht leeren <c>OPENAI_API_KEY</c> tragen. Fehlt oder klemmt die Datei: nicht angemeldet.
    /// </summary>
    public static bool IsSignedIn(IPathProvider? pfade = null)
    {
        using var root = Wurzel(pfade);
        if (root == null || root.RootElement.ValueKind != JsonValueKind.Object)
        {
            return false;
        }
        var r = root.RootElement;
        // An access token under tokens takes precedence; the API key is checked only when there is
        // none.
        if (r.TryGetProperty("tokens", out var t) && t.ValueKind == JsonValueKind.Object
            && Text(t, "access_token") is { Length: > 0 })
        {
            return true;
        }
        // An empty key string counts as not signed in.
        return Text(r, "OPENAI_API_KEY") is { Length: > 0 };
    }

    /// <c>last_refresh</c> der Datei — robust (fehlt Datei oder Schlüssel: <c>null</c>).
    public static DateTimeOffset? LastRefresh(IPathProvider? pfade = null)
    {
        using var root = Wurzel(pfade);
        if (root == null || root.RootElement.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        // A missing or non-string last_refresh passes null to ParseTimestamp.
        return CodexLogParser.ParseTimestamp(Text(root.RootElement, "last_refresh"));
    }

    private static JsonDocument? Wurzel(IPathProvider? pfade)
    {
        var path = AuthFile(pfade);
        // The file is read only when ClaudeAccount.FitsInMemory accepts the path; otherwise it is
        // treated as absent.
        if (!ClaudeAccount.FitsInMemory(path))
        {
            return null;
        }
        try
        {
            // Read errors and malformed JSON both give null, so callers see "not signed in" or no
            // date. Any other exception propagates.
            return JsonDocument.Parse(File.ReadAllText(path), JsonOptionen.Lesen);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    private static string? Text(JsonElement objekt, string name)
        => objekt.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
