using System;

namespace AICockpit.Core;

/// <summary>
/// Ein Subagent, der von einer Claude-Code-Session gestartet wurde.
/// </summary>
/// <param name="Id">Agent-ID.</param>
/// <param name="Description">Beschreibung des Agenten.</param>
/// <param name="AgentType">Spezialisierungstyp, z. B. <c>Explore</c> oder <c>general-purpose</c>.</param>
/// <param name="Model">Modell des Agenten, falls bekannt.</param>
/// <param name="Effort">Denk-Aufwand des Agenten, falls bekannt.</param>
/// <param name="StartedAt">Startzeitpunkt.</param>
/// <param name="FinishedAt">Endzeitpunkt, falls beendet.</param>
/// <param name="Status">Lebenszyklus-Status des Agenten.</param>
public sealed record AgentRun(
    string Id,
    string Description,
    string AgentType,
    string Model,
    string Effort,
    DateTimeOffset StartedAt,
    DateTimeOffset? FinishedAt,
    AgentStatus Status)
{
    /// <summary>Dauer des Agenten, falls bereits abgeschlossen.</summary>
    public TimeSpan? Duration => FinishedAt is { } finished ? finished - StartedAt : null;
}
