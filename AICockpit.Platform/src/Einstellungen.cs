/*
 * Holds the cockpit's user settings as an object that System.Text.Json reads and writes, with each
 * property bound to a fixed JSON name and its default given by its initializer. When a file is
 * loaded, OnDeserializing sets the interval-defaults stage to 1 before any field is read, so a
 * file without that field counts as old, while a newly created instance keeps the current stage.
 * TaktvorgabenNachziehen then lifts old polling intervals the user never changed. Money amounts
 * are stored as text through BetragsfeldWandler and turned into decimals through Betragswert.
 * Timestamps are kept as Unix seconds in doubles, and DateTimeOffset properties give a typed view
 * of them.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AICockpit.Platform;

/// <summary>
/// Einstellungen des Cockpits: Taktungen, Reihenfolge der Kacheln, Anzeigemodus,
/// Bedienfeld-Zuschnitt und Sichtbarkeit je Abonnement.
/// </summary>
public sealed class Einstellungen : IJsonOnDeserializing
{
    /// <summary>
    /// New instances start at this stage, and TaktvorgabenNachziehen lifts every older file to it.
    /// </summary>
    public const int AktuelleTaktvorgaben = 2;

    /// <summary>
    /// The serializer calls this before it reads any property, so the 1 survives only when the JSON
    /// lacks intervalDefaultsVersion, because a present field overwrites it. Without this step a
    /// missing field would keep the initializer's current stage, and old files would never get the
    /// new defaults.
    /// </summary>
    void IJsonOnDeserializing.OnDeserializing()
    {
        IntervalDefaultsVersion = 1;
    }

    /// <summary>Hebt die bisherigen Taktvorgaben einmal auf die aktuellen an,
    /// sofern der Nutzer sie nicht geändert hat. Liefert, ob etwas angepasst wurde.</summary>
    public bool TaktvorgabenNachziehen()
    {
        // A value is replaced only if it still equals the old default exactly, so user changes are
        // kept: a Claude interval of 60 becomes 180, but 90 stays 90.
        double Neu(double wert, double bisher, double vorgabe)
            => wert.Equals(bisher) ? vorgabe : wert;

        // A file already at or above the current stage is left alone, so the lift happens once,
        // provided the raised stage is saved afterwards.
        if (IntervalDefaultsVersion >= AktuelleTaktvorgaben) return false;
        ClaudeInterval = Neu(ClaudeInterval, 60, 180);
        CodexInterval = Neu(CodexInterval, 30, 180);
        OpenAIInterval = Neu(OpenAIInterval, 600, 300);
        KimiInterval = Neu(KimiInterval, 120, 300);
        AnthropicInterval = Neu(AnthropicInterval, 900, 300);
        XaiInterval = Neu(XaiInterval, 900, 300);
        CopilotInterval = Neu(CopilotInterval, 900, 300);
        // The stage is raised even when every interval had been changed by the user, so the method
        // returns true whenever the stage was below the current one, not only when a value moved.
        IntervalDefaultsVersion = AktuelleTaktvorgaben;
        return true;
    }

    [JsonPropertyName("alwaysExpanded")] public bool AlwaysExpanded { get; set; }
    [JsonPropertyName("gesamtBudget")] public double GesamtBudget { get; set; }

    /// <summary>
    /// These are parsed views of the fixed-cost strings. JsonIgnore keeps them out of the file, so
    /// only the text form is stored.
    /// </summary>
    [JsonIgnore] public decimal? FixkostenClaudeEinsWert => Betragswert(FixkostenClaudeEins);
    [JsonIgnore] public decimal? FixkostenClaudeZweiWert => Betragswert(FixkostenClaudeZwei);
    [JsonIgnore] public decimal? FixkostenChatGPTWert => Betragswert(FixkostenChatGPT);

    /// <summary>Liest einen Betrag in invarianter Schreibweise; leer oder ungültig ergibt <c>null</c>.</summary>
    public static decimal? Betragswert(string? roh)
    {
        // A null or blank input gives null instead of a parse error.
        if (roh is null) return null;
        var text = roh.Trim();
        if (text.Length == 0) return null;
        // The invariant culture with only a decimal point allowed means " 12.50 " gives 12.50 and
        // "-3" gives -3. "12,50", "1,000" and "1e3" all fail and give null, because thousands
        // separators and exponents are not allowed.
        return decimal.TryParse(text,
            System.Globalization.NumberStyles.AllowLeadingWhite
            | System.Globalization.NumberStyles.AllowTrailingWhite
            | System.Globalization.NumberStyles.AllowLeadingSign
            | System.Globalization.NumberStyles.AllowDecimalPoint,
            System.Globalization.CultureInfo.InvariantCulture, out var betrag)
            ? betrag
            : null;
    }

    /// <summary>Schreibt einen Betrag mit höchstens zwei Nachkommastellen; kein Wert oder null ergibt "".</summary>
    public static string Betragstext(decimal? wert)
        => wert is null or 0m
            ? string.Empty
            : wert.Value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

    [JsonPropertyName("showClaude2")] public bool ShowClaude2 { get; set; }
    [JsonPropertyName("demoMode")] public bool DemoMode { get; set; }
    [JsonPropertyName("onboardingSeen")] public bool OnboardingSeen { get; set; }
    [JsonPropertyName("openAIBudget")] public double OpenAIBudget { get; set; }
    [JsonPropertyName("openAICreditTopUp")] public double OpenAICreditTopUp { get; set; }
    [JsonPropertyName("openAICreditSince")] public double OpenAICreditSince { get; set; }

    /// <summary>
    /// Typed view of OpenAICreditSince, which is stored in seconds. The getter multiplies by 1000
    /// and cuts off the fraction, so 1.5 becomes 1500 ms. Zero or a negative value means unset.
    /// </summary>
    [JsonIgnore]
    public DateTimeOffset? OpenAICreditSinceZeitpunkt
    {
        get => OpenAICreditSince > 0
            ? DateTimeOffset.FromUnixTimeMilliseconds((long)(OpenAICreditSince * 1000))
            : null;
        // Null stores 0, the value the getter treats as unset. Dividing by 1000.0 keeps fractions
        // of a second.
        set => OpenAICreditSince = value is null ? 0 : value.Value.ToUnixTimeMilliseconds() / 1000.0;
    }

    [JsonPropertyName("updateLastCheck")] public double UpdateLastCheck { get; set; }

    [JsonIgnore]
    public DateTimeOffset? UpdateLastCheckZeitpunkt
    {
        // Unlike the credit timestamp, this getter also rejects NaN and infinity. It caps the
        // value below the upper limit of DateTimeOffset, so a corrupted huge number yields the
        // latest possible time instead of an exception from FromUnixTimeMilliseconds.
        get => UpdateLastCheck > 0 && double.IsFinite(UpdateLastCheck)
            ? DateTimeOffset.FromUnixTimeMilliseconds(
                (long)Math.Min(UpdateLastCheck * 1000, 253_402_300_799_000d))
            : null;
        set => UpdateLastCheck = value is null ? 0 : value.Value.ToUnixTimeMilliseconds() / 1000.0;
    }

    public void AufVorgabenZuruecksetzen()
    {
        // A fresh instance carries every initializer default, including the current
        // interval-defaults stage, so a reset never triggers a later lift.
        var frisch = new Einstellungen();
        foreach (var eigenschaft in typeof(Einstellungen).GetProperties())
        {
            // Read-only views such as FixkostenClaudeEinsWert are skipped.
            // OpenAICreditSinceZeitpunkt and UpdateLastCheckZeitpunkt have setters and are copied
            // too; their fresh value is null, which writes 0 into the same doubles that were
            // already reset to 0.
            if (!eigenschaft.CanRead || !eigenschaft.CanWrite) continue;
            eigenschaft.SetValue(this, eigenschaft.GetValue(frisch));
        }
    }

    /// <summary>
    /// These initializers are the current-stage defaults that TaktvorgabenNachziehen moves old
    /// files onto. OpenRouterInterval and DeepSeekInterval are not part of that lift.
    /// </summary>
    [JsonPropertyName("claudeInterval")] public double ClaudeInterval { get; set; } = 180;
    [JsonPropertyName("codexInterval")] public double CodexInterval { get; set; } = 180;
    [JsonPropertyName("openAIInterval")] public double OpenAIInterval { get; set; } = 300;
    [JsonPropertyName("sessionInterval")] public double SessionInterval { get; set; } = 2;
    [JsonPropertyName("appearanceMode")] public string AppearanceMode { get; set; } = "dark";
    [JsonPropertyName("appLanguage")] public string AppLanguage { get; set; } = "en";
    [JsonPropertyName("showCodex")] public bool ShowCodex { get; set; } = true;
    [JsonPropertyName("showOpenAI")] public bool ShowOpenAI { get; set; } = true;
    [JsonPropertyName("showSessions")] public bool ShowSessions { get; set; } = true;
    [JsonPropertyName("showKimi")] public bool ShowKimi { get; set; } = true;
    [JsonPropertyName("kimiRegion")] public string KimiRegion { get; set; } = "international";
    [JsonPropertyName("kimiInterval")] public double KimiInterval { get; set; } = 300;
    [JsonPropertyName("activityWindow")] public double ActivityWindow { get; set; } = 300;
    [JsonPropertyName("maxSessions")] public double MaxSessions { get; set; } = 5;
    [JsonPropertyName("showAnthropic")] public bool ShowAnthropic { get; set; } = true;
    [JsonPropertyName("anthropicInterval")] public double AnthropicInterval { get; set; } = 300;
    [JsonPropertyName("showOpenRouter")] public bool ShowOpenRouter { get; set; } = true;
    [JsonPropertyName("openRouterInterval")] public double OpenRouterInterval { get; set; } = 300;
    [JsonPropertyName("showXAI")] public bool ShowXAI { get; set; } = true;
    [JsonPropertyName("xaiInterval")] public double XaiInterval { get; set; } = 300;
    [JsonPropertyName("copilotInterval")] public double CopilotInterval { get; set; } = 300;
    /// <summary>Welche Taktvorgaben bereits in dieser Einstellungsdatei
    /// angekommen sind. Fehlt das Feld, gilt Stufe <c>1</c>; unterhalb
    /// von <see cref="AktuelleTaktvorgaben"/> werden unveränderte alte
    /// Vorgaben einmal auf die neuen angehoben. Jede spätere Änderung
    /// bleibt die des Nutzers.</summary>
    [JsonPropertyName("intervalDefaultsVersion")] public int IntervalDefaultsVersion { get; set; }
        = AktuelleTaktvorgaben;

    [JsonPropertyName("xaiTeamId")] public string XaiTeamId { get; set; } = "";
    [JsonPropertyName("showCopilot")] public bool ShowCopilot { get; set; } = true;

    [JsonPropertyName("showDeepSeek")] public bool ShowDeepSeek { get; set; } = true;
    [JsonPropertyName("deepSeekInterval")] public double DeepSeekInterval { get; set; } = 300;
    [JsonPropertyName("cardOrderLeft")] public string CardOrderLeft { get; set; } = "";
    [JsonPropertyName("cardOrderRight")] public string CardOrderRight { get; set; } = "";
    [JsonPropertyName("dashboardFilter")] public string DashboardFilter { get; set; } = "alle";
    [JsonPropertyName("showSparklines")] public bool ShowSparklines { get; set; } = true;
    [JsonPropertyName("showKeyFigures")] public bool ShowKeyFigures { get; set; } = true;
    [JsonPropertyName("keyFigureOrder")] public string KeyFigureOrder { get; set; } = "";
    [JsonPropertyName("keyFigureHidden")] public string KeyFigureHidden { get; set; } = "";
    [JsonPropertyName("collapsedCards")] public string CollapsedCards { get; set; } = "";

    /// <summary>Monatspauschale der Claude-Hauptabrechnung; leer bedeutet keine.</summary>
    [JsonPropertyName("fixkostenClaudeEins"), JsonConverter(typeof(BetragsfeldWandler))]
    public string FixkostenClaudeEins { get; set; } = string.Empty;

    /// <summary>Monatspauschale der zweiten Claude-Abrechnung; leer bedeutet keine.</summary>
    [JsonPropertyName("fixkostenClaudeZwei"), JsonConverter(typeof(BetragsfeldWandler))]
    public string FixkostenClaudeZwei { get; set; } = string.Empty;

    /// <summary>
    /// Uses the same converter as the Claude fields, so a file holding the bare number 20 loads as
    /// the text "20".
    /// </summary>
    [JsonPropertyName("fixkostenChatGPT"), JsonConverter(typeof(BetragsfeldWandler))]
    public string FixkostenChatGPT { get; set; } = string.Empty;

    /// <summary>
    /// Only the label for the fixed-cost amounts is stored here. The amounts themselves are plain
    /// numbers with no currency attached.
    /// </summary>
    [JsonPropertyName("kostenWaehrung")] public string KostenWaehrung { get; set; } = "CHF";

    [JsonPropertyName("zeigeGesamtkosten")] public bool ZeigeGesamtkosten { get; set; } = true;

    [JsonPropertyName("budgetGemeldet")] public string BudgetGemeldet { get; set; } = string.Empty;
    [JsonPropertyName("prozentAnzeige")] public string ProzentAnzeige { get; set; } = "verbraucht";
    [JsonPropertyName("zeigeZeitmarke")] public bool ZeigeZeitmarke { get; set; } = true;
    [JsonPropertyName("menuBarStyle")] public string MenuBarStyle { get; set; } = "both";
    [JsonPropertyName("menuBarPrimary")] public string MenuBarPrimary { get; set; } = "claude-5h";

    [JsonPropertyName("claudeName")] public string ClaudeName { get; set; } = string.Empty;
    [JsonPropertyName("claude2Name")] public string Claude2Name { get; set; } = string.Empty;

    [JsonPropertyName("hotkeyEnabled")] public bool HotkeyEnabled { get; set; } = true;
    [JsonPropertyName("hotkeyLetter")] public string HotkeyLetter { get; set; } = "A";

    [JsonPropertyName("historyEnabled")] public bool HistoryEnabled { get; set; } = true;
    [JsonPropertyName("historyRetention")] public double HistoryRetention { get; set; } = 30;

    [JsonPropertyName("notifyEnabled")] public bool NotifyEnabled { get; set; } = true;
    [JsonPropertyName("warnThreshold")] public double WarnThreshold { get; set; } = 75;
    [JsonPropertyName("criticalThreshold")] public double CriticalThreshold { get; set; } = 90;
    [JsonPropertyName("notifySessionWaiting")] public bool NotifySessionWaiting { get; set; } = true;
    [JsonPropertyName("notifyForecast")] public bool NotifyForecast { get; set; } = true;
    [JsonPropertyName("contextWarnEnabled")] public bool ContextWarnEnabled { get; set; } = true;
    [JsonPropertyName("contextWarnThreshold")] public double ContextWarnThreshold { get; set; } = 50;

    [JsonPropertyName("codexBinaryPath")] public string CodexBinaryPath { get; set; } = "codex";

    /// <summary>
    /// The update fields store the last seen tag and URL as text. Empty strings mean no value has
    /// been recorded yet.
    /// </summary>
    [JsonPropertyName("checkForUpdates")] public bool CheckForUpdates { get; set; } = true;
    [JsonPropertyName("updateLatestTag")] public string UpdateLatestTag { get; set; } = string.Empty;
    [JsonPropertyName("updateLatestUrl")] public string UpdateLatestUrl { get; set; } = string.Empty;
    [JsonPropertyName("updateDismissedTag")] public string UpdateDismissedTag { get; set; } = string.Empty;
    [JsonPropertyName("updateSkippedTag")] public string UpdateSkippedTag { get; set; } = string.Empty;
}

/// <summary>Liest ein Betragsfeld als Text oder Zahl und schreibt es stets als Text.</summary>
internal sealed class BetragsfeldWandler : JsonConverter<string>
{
    /// <summary>
    /// The converter accepts both text and numbers, so files that store amounts either way still
    /// load.
    /// </summary>
    public override string Read(ref Utf8JsonReader reader, Type typeToConvert,
        JsonSerializerOptions options)
    {
        // A string token is taken as is, without validation. A number goes through Betragstext, so
        // 0 becomes "" and 19.999 becomes "20". Null, booleans and numbers outside the decimal
        // range become "".
        return reader.TokenType switch
        {
            JsonTokenType.String =>
                reader.GetString() ?? string.Empty,
            JsonTokenType.Number =>
                reader.TryGetDecimal(out var zahl)
                    ? Einstellungen.Betragstext(zahl)
                    : string.Empty,
            _ => string.Empty
        };
    }

    /// <summary>
    /// The value is always written as a JSON string, so an amount that was read from a number is
    /// saved as text the next time the file is written.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, string value,
        JsonSerializerOptions options)
    {
        // Fails at once with a clear error if the writer is null, before any output is attempted.
        if (writer is null) throw new ArgumentNullException(nameof(writer));
        writer.WriteStringValue(value);
    }
}
