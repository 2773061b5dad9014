/*
 * Enums naming one of two accounts and where Codex data comes from.
 */
namespace AICockpit.Core;

public enum KontoKennung { Eins, Zwei }

public enum CodexSource
{
    AppServer,
    SessionLog
}
