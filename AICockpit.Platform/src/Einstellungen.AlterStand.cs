using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using AICockpit.Core;

namespace AICockpit.Platform;

/// <summary>
/// Settings container serialized through EinstellungenKontext; any new property needs a public
/// getter and setter so the source generator includes it, and its initializer is the value used
/// when the key is missing from saved JSON.
/// </summary>
public sealed class Einstellungen
{
    public bool ShowCopilot { get; set; } = false;
    public bool ShowDeepSeek { get; set; } = false;       // v1.4.0: opt-in, DeepSeek-Usage ist inoffiziell
    /// <summary>
    /// Interval in seconds, so the default of 300 polls every five minutes.
    /// </summary>
    public double DeepSeekInterval { get; set; } = 300;   // v1.4.3: Poll-Takt in Sekunden
    public string? CardOrderLeft { get; set; }             // v1.4.4: Kartenreihenfolge je Spalte (Keys mit Komma)
    public string? CardOrderRight { get; set; }
    /// <summary>
    /// Null shows all providers, while an empty string is a separate value and is not the same as
    /// null.
    /// </summary>
    public string? DashboardFilter { get; set; }          // v1.4.5: welche Anbieter im Kartenmodus (Keys mit Komma, null = alle)
    public bool ShowSparklines { get; set; } = true;       // v1.5: Mini-Verlaufskurve (Fenstergrafik) je Karte
    public bool ShowKeyFigures { get; set; } = true;       // v1.5.1: "Wichtige Zahlen" im Dashboard (ausblendbar, umsortierbar)
    public string? KeyFigureOrder { get; set; }            // DashboardKeyFigure-Namen, kommasep., Reihenfolge
    public string? KeyFigureHidden { get; set; }           // DashboardKeyFigure-Namen, kommasep., ausgeblendet
    public string? CollapsedCards { get; set; }            // Anbieter-Keys, die nur die Kopfzeile zeigen (aufklappbar)
    public bool AlwaysExpanded { get; set; } = false;     // Alle Anbieterkarten dauerhaft aufgeklappt (Lesemodus)
    public string? FixkostenClaudeEins { get; set; }
    public string? FixkostenClaudeZwei { get; set; }
    public string? FixkostenChatGPT { get; set; }
    public string? KostenWaehrung { get; set; }            // ISO-Code der Fixkosten-Eingaben, z.B. "EUR"
    public bool ZeigeGesamtkosten { get; set; } = false;
    /// <summary>
    /// A value of 0 disables the budget check, so any comparison against it must skip zero instead
    /// of treating every cost as over budget.
    /// </summary>
    public double GesamtBudget { get; set; } = 0;          // Monatsbudget in Anzeigewährung, 0 = nicht gesetzt
    /// <summary>
    /// Holds a year-month string so the budget warning fires at most once per month; a new month no
    /// longer matches and re-arms it.
    /// </summary>
    public string? BudgetGemeldet { get; set; }            // Monat (yyyy-MM), für den die Budget-Warnung schon kam
    public string? ProzentAnzeige { get; set; }            // "fiktiv" (Standard) oder "gesetztesLimit"
    public bool ZeigeZeitmarke { get; set; } = false;      // Zeitmarke in der Textleiste
    public string? MenuBarStyle { get; set; }              // Menüleisten-Darstellung: Text | Symbol | Ring | Fortschritt
    public string? MenuBarPrimary { get; set; }            // Primäranbieter-Darstellung: Text | Fortschritt | Graph | Ring
    public bool ShowClaude2 { get; set; } = false;         // Zweites Claude-Konto auswerten (Multi-Account)
    public bool DemoMode { get; set; } = false;            // Demo-Modus: fiktive Daten für Screenshots
    public bool OnboardingSeen { get; set; } = false;      // Einrichtungsassistent einmalig gezeigt/erledigt
    public string? ClaudeName { get; set; }                // frei vergebener Anzeigename für das Claude-Konto
    public string? Claude2Name { get; set; }               // Anzeigename für das zweite Konto
    public bool HotkeyEnabled { get; set; } = false;       // globaler Schnellzugriff
    public string? HotkeyLetter { get; set; }              // A–Z
    public bool HistoryEnabled { get; set; } = false;      // Verlauf aufzeichnen (opt-in)
    /// <summary>
    /// Retention is counted in months, so the default of 6 keeps about half a year of history.
    /// </summary>
    public double HistoryRetention { get; set; } = 6;      // aufbewahrt in Monaten
    public bool NotifyEnabled { get; set; } = false;       // Warnungen als Mitteilung
    /// <summary>
    /// The warning fires when usage reaches this percentage and stays below CriticalThreshold, so
    /// keep it lower than CriticalThreshold for the two levels to differ.
    /// </summary>
    public double WarnThreshold { get; set; } = 75;        // % — ab hier einmalig pro Fenster warnen
    public double CriticalThreshold { get; set; } = 100;   // % — darüber dringlich
    public bool NotifySessionWaiting { get; set; } = false; // wartende Coding-Agent-Sessions melden
    public bool NotifyForecast { get; set; } = true;       // "voraussichtlich leer"-Prognose im Verlauf
    public bool ContextWarnEnabled { get; set; } = false;
    public double ContextWarnThreshold { get; set; } = 70;  // % Kontextbefüllung ab der "voller Puffer" zählt
    public string? CodexBinaryPath { get; set; }            // v1.1.0: optionaler Override; null = Auto-Discovery via $PATH + bekannte Install-Pfade
    // OpenAI-Credit-Tracking (manueller Zähler).
    public double OpenAIBudget { get; set; } = 0;           // Aktuelles OpenAI-Guthaben in USD
    /// <summary>
    /// Each top-up adds this many USD, so the default adds 5.
    /// </summary>
    public double OpenAICreditTopUp { get; set; } = 5;      // USD-Schritt pro Top-Up
    /// <summary>
    /// Stored as Unix epoch seconds in a double, so 0 reads as the epoch itself rather than as
    /// "unset"; callers must treat 0 specially.
    /// </summary>
    public double OpenAICreditSince { get; set; } = 0;      // Tag-Anker Unix-Epoch

    // Update-Pruefung (v1.1.0).
    // UpdateLastCheck = Unix-Epoch des letzten erfolgreichen Pollings (0 = noch nie).
    public bool CheckForUpdates { get; set; } = true;       // Default opt-in, laesst sich abschalten
    /// <summary>
    /// A value of 0 means no successful check yet, so the next update poll is always due.
    /// </summary>
    public double UpdateLastCheck { get; set; } = 0;
    public string? UpdateLatestTag { get; set; }            // v1.3.0 — zuletzt gemeldeter Release für die Badge
    public string? UpdateLatestUrl { get; set; }
    public string? UpdateDismissedTag { get; set; }         // v1.3.0 — welchen Tag der Nutzer X'd hat (versteckt Badge)
    public string? UpdateSkippedTag { get; set; }           // v1.5 — von der Badge übersprungen ("Überspringen")
}

// v1.4.2: native AOT-sichere Serialisierung. Der generische PropertyNamingPolicy-Serializer
// fragt per Reflection ab und crasht im publizierten AOT-Binary sofort bei App-Start;
// mit JsonSerializerContext arbeitet System.Text.Json auf dem Quelltext-generierten Metadaten.
[JsonSourceGenerationOptions(WriteIndented = true)]
[JsonSerializable(typeof(Einstellungen))]
internal sealed partial class EinstellungenKontext : JsonSerializerContext
{
}
