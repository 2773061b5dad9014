/*
 * Enums for a session's activity state and an agent's run outcome.
 */
namespace AICockpit.Core;

public enum SessionState
{
    Working,
    Waiting,
    Idle
}

public enum AgentStatus
{
    Running,
    Completed,
    Failed
}
