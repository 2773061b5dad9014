/*
 * Enums naming the source of usage data and each measured series.
 */
namespace AICockpit.Core.Verbrauch;

public enum VerbrauchsQuelle { Claude, Codex }

public enum MessReihe { Claude5h, Claude7d, Codex5h, Codex7d }
