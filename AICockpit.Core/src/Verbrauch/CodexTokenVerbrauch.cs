namespace AICockpit.Core.Verbrauch;

/// <summary>
/// Was Codex als Verbrauch festhält: die Token-Zähler, getrennt nach Eingabe, Eingabe aus dem Cache, Ausgabe,
/// Denken, Cache-Schreiben und der Summe.
/// </summary>
public sealed record CodexTokenVerbrauch(long Eingabe = 0, long EingabeAusCache = 0, long Ausgabe = 0, long Denken = 0, long CacheSchreiben = 0, long Gesamt = 0);
