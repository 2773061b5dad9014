namespace AICockpit.Oberflaeche.Modell;

/// <summary>
/// Die festen Kennungen der neun Kennzahlenkacheln — je ein
/// Wert hinter einer Datenquelle, die das Cockpit schon beobachtet. Die
/// <b>Vorgabereihenfolge</b> ist die, in der die Kacheln ohne gespeicherte
/// Reihenfolge stehen.
/// </summary>
internal static class Kennzahlenkachel
{
    /// <summary>
    /// These ids are the strings persisted in the saved order and hidden lists, so renaming one
    /// drops that tile from any stored setting.
    /// </summary>
    internal const string Claude5h = "claude5h";
    internal const string Claude7d = "claude7d";
    internal const string Claude7dModelle = "claude7dModelle";
    internal const string ChatGpt5h = "chatgpt5h";
    internal const string OpenAiMonat = "openaiMonth";
    internal const string OpenAiGuthaben = "openaiCredit";
    internal const string AnthropicMonat = "anthropicMonth";
    internal const string Sitzungen = "sessions";
    internal const string CopilotAnfragen = "copilotRequests";

    /// <summary>
    /// Nine tiles but only eight can show; with no saved order the last entry, CopilotAnfragen,
    /// falls off unless an earlier tile is hidden.
    /// </summary>
    internal static readonly System.Collections.Generic.IReadOnlyList<string> Vorgabe =
    [
        Claude5h, Claude7d, Claude7dModelle, ChatGpt5h,
        OpenAiMonat, OpenAiGuthaben, AnthropicMonat, Sitzungen,
        CopilotAnfragen,
    ];
}
