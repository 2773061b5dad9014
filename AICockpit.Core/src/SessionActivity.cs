using System;
using System.Collections.Generic;
using System.Linq;

namespace AICockpit.Core;

/// <summary>
/// Token-Zähler einer Session oder Agent-Gruppe (Input/Output/Cache).
/// </summary>
/// <param name="Input">Eingabe-Tokens.</param>
/// <param name="Output">Ausgabe-Tokens.</param>
/// <param name="CacheWrite">Tokens, die in den Cache geschrieben werden.</param>
/// <param name="CacheRead">Tokens, die aus dem Cache gelesen werden.</param>
public readonly record struct SessionTokens(
    long Input = 0,
    long Output = 0,
    long CacheWrite = 0,
    long CacheRead = 0)
{
    /// <summary>
    /// Summe aus Input+Output+CacheWrite+CacheRead. Vorsicht: Cache-Read-Kontext wird hier
    /// mit aufgezählt; für "neue Arbeit" <see cref="Billable" /> nehmen.
    /// </summary>
    public long Total => Sum(Sum(Input, Output), Sum(CacheWrite, CacheRead));

    /// <summary>
    /// Input + Output + CacheWrite, also ohne Cache-Read.
    /// </summary>
    public long Billable => Sum(Sum(Input, Output), CacheWrite);

    /// <summary>True bei komplett leerem Zähler.</summary>
    public bool IsEmpty => Total == 0;

    internal static long Sum(long a, long b)
    {
        // Saturates instead of throwing: a positive overflow clamps to long.MaxValue, any other
        // overflow to long.MinValue, so totals over very long sessions stay usable. Example:
        // long.MaxValue + 1 yields long.MaxValue.
        try { return checked(a + b); }
        catch (OverflowException) { return a > 0 && b > 0 ? long.MaxValue : long.MinValue; }
    }

    /// <summary>Summiert zwei Zähler glied-weise (mit Overflow-Absicherung).</summary>
    public static SessionTokens operator +(SessionTokens l, SessionTokens r) =>
        new(Sum(l.Input, r.Input), Sum(l.Output, r.Output), Sum(l.CacheWrite, r.CacheWrite), Sum(l.CacheRead, r.CacheRead));
}

/// <summary>Verbuchte Nutzungs-Snapshots einer Session mit Zeitstempel.</summary>
public sealed class TokenLedger : IEquatable<TokenLedger>
{
    private readonly List<Entry> _entries = new List<Entry>();

    /// <summary>Aufsummierte Session-Tokens.</summary>
    public SessionTokens Total { get; private set; }

    /// <summary>
    /// Maximale Anzahl gehaltener Einträge; ältere fallen beim Buchen weg.
    /// </summary>
    public int Capacity { get; set; } = 4000;

    /// <summary>
    /// Gebuchte Einträge — gemeinsamer Ansatzpunkt für Zeitfenster-Analytik.
    /// </summary>
    public IReadOnlyList<Entry> Entries => _entries;

    /// <summary>
    /// Verbucht einen Snapshot. Leere Snapshots werden ignoriert. Überschüssige Einträge
    /// fallen vorne weg, um die Speicherbegrenzung zu halten; <see cref="Total" /> bleibt davon unberührt.
    /// </summary>
    public void Add(SessionTokens tokens, DateTimeOffset at)
    {
        // Skipping empty snapshots keeps zero entries from using up Capacity.
        if (tokens.IsEmpty)
            return;

        // Total is accumulated independently of _entries and is never reduced when entries are
        // dropped.
        Total += tokens;
        _entries.Add(new Entry(at, tokens));
        // Trimming from the front assumes entries arrive in time order; an entry booked with an
        // earlier timestamp than its predecessors is still treated as newest. Lowering Capacity
        // only takes effect at the next Add.
        if (_entries.Count > Capacity)
            _entries.RemoveRange(0, _entries.Count - Capacity);
    }

    /// <summary>
    /// Summiert alle seit <paramref name="since" /> gebuchten Einträge.
    /// </summary>
    public SessionTokens Sum(DateTimeOffset since)
    {
        // Only retained entries count, so a window older than the oldest kept entry yields less
        // than Total. Example: Capacity 4000 with 5000 bookings leaves the first 1000 out of
        // Sum(DateTimeOffset.MinValue).
        var sum = new SessionTokens();
        foreach (var e in _entries)
            if (e.At >= since)
                sum += e.Tokens;
        return sum;
    }

    public static TokenLedger operator +(TokenLedger l, TokenLedger r)
    {
        // Total is the sum of both running totals, not of the merged entries, so it still counts
        // entries that either side had already trimmed. Capacity is taken from the left operand
        // only.
        var sum = new TokenLedger { Capacity = l.Capacity, Total = l.Total + r.Total };
        sum._entries.AddRange(l._entries);
        sum._entries.AddRange(r._entries);

        // Both lists are already in booking order, but interleaving them needs a sort by time so
        // that trimming from the front drops the oldest entries overall. OrderBy is stable, so
        // equal timestamps keep left-before-right order.
        var ordered = sum._entries.OrderBy(e => e.At).ToList();
        sum._entries.Clear();
        sum._entries.AddRange(ordered);
        if (sum._entries.Count > sum.Capacity)
            sum._entries.RemoveRange(0, sum._entries.Count - sum.Capacity);

        return sum;
    }

    /// <summary>
    /// Entries are compared in order, so two ledgers with the same bookings in a different order
    /// are not equal.
    /// </summary>
    public bool Equals(TokenLedger? other) =>
        other is not null && Total == other.Total && _entries.SequenceEqual(other._entries);

    public override bool Equals(object? obj) => Equals(obj as TokenLedger);

    /// <summary>
    /// Hashes only the total and the entry count, which stays consistent with Equals because equal
    /// ledgers share both.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Total, _entries.Count);

    /// <summary>Ein gebuchter Nutzungs-Snapshot mit Zeitstempel.</summary>
    public readonly record struct Entry(DateTimeOffset At, SessionTokens Tokens);
}

public static class SessionStateExtensions
{
    /// <summary>
    /// Any value other than Working or Waiting, including undefined enum values, is shown as idle.
    /// </summary>
    public static string Label(this SessionState state) =>
        state switch
        {
            SessionState.Working => "arbeitet",
            SessionState.Waiting => "wartet auf dich",
            _ => "ruht",
        };

    /// <summary>Stabiler, maschinenlesbarer Bezeichner des Zustands.</summary>
    public static string RawValue(this SessionState state) =>
        state switch
        {
            SessionState.Working => "working",
            SessionState.Waiting => "waiting",
            _ => "idle",
        };
}

/// <summary>
/// Aktuell wahrnehmbarer Zustand einer Claude-Code-Session als flacher Datensatz.
/// </summary>
/// <param name="Id">Session-ID (sessionId).</param>
/// <param name="Title">Anzeigetitel.</param>
/// <param name="ProjectName">Projekt bzw. cwd-Basisname.</param>
/// <param name="Model">Modell des Hauptagenten, falls bekannt.</param>
/// <param name="Effort">Denkaufwand des Hauptagenten, falls bekannt.</param>
/// <param name="LastMessage">Letzte Nachricht für die Anzeige.</param>
/// <param name="LastActivity">Zeitpunkt des zuletzt beobachteten Events.</param>
/// <param name="Agents">Subagenten der Session.</param>
/// <param name="State">Aktuelles Verhalten der Session.</param>
/// <param name="Tokens">Token-Zähler der Session.</param>
/// <param name="WindowTokens">Token-Zähler im aktuellen Zeitfenster.</param>
/// <param name="ContextTokens">Aktuell belegter Kontext in Tokens.</param>
/// <param name="ContextLimit">Bekanntes Kontextfenster des Modells in Tokens; <c>null</c>, wenn unbekannt.</param>
/// <param name="ProjectPath">Projekt-Ordner (cwd), falls bekannt.</param>
/// <param name="TranscriptPath">Transcript-Datei, falls bekannt.</param>
public sealed record SessionActivity(
    string Id,
    string Title,
    string ProjectName,
    string? Model,
    string? Effort,
    string? LastMessage,
    DateTimeOffset LastActivity,
    IReadOnlyList<AgentRun> Agents,
    SessionState State = SessionState.Idle,
    SessionTokens Tokens = default,
    SessionTokens WindowTokens = default,
    long ContextTokens = 0,
    long? ContextLimit = null,
    string? ProjectPath = null,
    string? TranscriptPath = null)
{
    /// <summary>Anteil des belegten Kontexts am Kontextfenster (höchstens 1), falls berechenbar.</summary>
    public double? ContextShare =>
        ContextLimit is { } limit && limit > 0 && ContextTokens > 0
            ? Math.Min((double)ContextTokens / limit, 1d)
            : null;

    /// <summary>Subagenten, die gerade laufen.</summary>
    public IEnumerable<AgentRun> RunningAgents => Agents.Where(a => a.Status == AgentStatus.Running);

    /// <summary>
    /// Replaces the generated record equality so Agents is compared by content; the generated
    /// version would compare the list reference and treat every rebuilt snapshot as changed.
    /// </summary>
    public bool Equals(SessionActivity? other) =>
        other is not null
        && Id == other.Id
        && Title == other.Title
        && ProjectName == other.ProjectName
        && Model == other.Model
        && Effort == other.Effort
        && LastMessage == other.LastMessage
        && LastActivity == other.LastActivity
        && State == other.State
        && Tokens == other.Tokens
        && WindowTokens == other.WindowTokens
        && ContextTokens == other.ContextTokens
        && ContextLimit == other.ContextLimit
        && ProjectPath == other.ProjectPath
        && TranscriptPath == other.TranscriptPath
        && Agents.SequenceEqual(other.Agents);

    /// <summary>
    /// Uses only a subset of the fields compared in Equals, so equal records always hash alike.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Id, Title, LastActivity, Agents.Count);
}
