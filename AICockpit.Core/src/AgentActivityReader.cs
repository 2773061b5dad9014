using AICockpit.Core.Abstractions;
using AICockpit.Core.Verbrauch;

namespace AICockpit.Core;

/// <summary>
/// Liest die Sitzungen der Coding-Agenten, die im Fenster zuletzt geschrieben haben, von der Platte:
/// die Claude-Transkripte (<c>~/.claude/projects/&lt;projekt&gt;/&lt;sitzung&gt;.jsonl</c>, ihre
/// Hintergrundaufträge unter <c>&lt;sitzung&gt;/subagents/agent-&lt;kennung&gt;.jsonl</c>) und die
/// Codex-Rollouts (<c>~/.codex/sessions/…/rollout-*.jsonl</c>).
/// </summary>
/// <remarks>
/// Von jeder Datei wird nur das Endstück gelesen; die Momentaufnahme gibt wieder, was darin steht.
/// </remarks>
public sealed class AgentActivityReader
{
    /// <summary>Ruhegrenze eines Codex-Rollouts, dieselbe, die <see cref="ClaudeSessionParser.MakeActivity"/> vorgibt.</summary>
    private static readonly TimeSpan CodexRuhe = TimeSpan.FromSeconds(180);

    private readonly string _codexSitzungen;
    private readonly TimeSpan _fenster;
    private readonly long _endstueck;
    private readonly IPathProvider _pfade;

    /// <param name="codexHome">Codex-Ablage; ohne sie <see cref="IPathProvider.CodexRoot"/>.</param>
    /// <param name="window">Nur Dateien, die in dieser Spanne geschrieben wurden, zählen.</param>
    /// <param name="tailCapBytes">Höchstens so viele Bytes vom Ende jeder Datei werden gelesen.</param>
    /// <param name="pfade">Ablageorte der Claude-Transkripte.</param>
    public AgentActivityReader(string? codexHome, TimeSpan window, long tailCapBytes, IPathProvider pfade)
    {
        _pfade = pfade;
        _codexSitzungen = Path.Combine(codexHome ?? pfade.CodexRoot, "sessions");
        _fenster = window;
        _endstueck = tailCapBytes;
    }

    /// <summary>Die Sitzungen im Fenster, die zuletzt tätige zuerst.</summary>
    public IReadOnlyList<SessionActivity> CurrentSessions()
    {
        var jetzt = DateTimeOffset.UtcNow;
        var grenze = jetzt - _fenster;
        return ClaudeSitzungen(jetzt, grenze)
            .Concat(CodexSitzungen(jetzt, grenze))
            .OrderByDescending(s => s.LastActivity)
            .ToList();
    }

    private IEnumerable<SessionActivity> ClaudeSitzungen(DateTimeOffset jetzt, DateTimeOffset grenze)
    {
        // Sub-agent transcripts (agent-<id>.jsonl) are no sessions of their own; they are read with
        // the session they belong to.
        var dateien = Dateiliste.Rekursiv(_pfade.ClaudeProjects,
            name => name.EndsWith(".jsonl", StringComparison.Ordinal) && !name.StartsWith("agent-", StringComparison.Ordinal));
        foreach (var (datei, groesse) in dateien)
        {
            if (Geschrieben(datei) < grenze) continue;
            var scan = new ClaudeSessionParser.SessionScan();
            ClaudeSessionParser.Scan(Endzeilen(datei, groesse), scan);

            var id = Path.GetFileNameWithoutExtension(datei);
            var ordner = Path.GetDirectoryName(datei)!;
            var metas = new Dictionary<string, ClaudeSessionParser.AgentMeta>(StringComparer.Ordinal);
            var agentenVerbrauch = new TokenLedger();
            // <session>/subagents/agent-<id>.jsonl, its metadata in agent-<id>.meta.json beside it.
            foreach (var (agent, agentGroesse) in Dateiliste.Rekursiv(Path.Combine(ordner, id),
                name => name.StartsWith("agent-", StringComparison.Ordinal) && name.EndsWith(".jsonl", StringComparison.Ordinal)))
            {
                ClaudeSessionParser.ScanUsage(Endzeilen(agent, agentGroesse), agentenVerbrauch);
                if (CodexLogParser.Tail(Path.ChangeExtension(agent, ".meta.json"), _endstueck) is { } json
                    && ClaudeSessionParser.MetaLesen(json) is { } meta)
                {
                    metas[Path.GetFileNameWithoutExtension(agent)["agent-".Length..]] = meta;
                }
            }
            yield return ClaudeSessionParser.MakeActivity(id, ordner, scan, metas, agentenVerbrauch, datei, jetzt);
        }
    }

    private IEnumerable<SessionActivity> CodexSitzungen(DateTimeOffset jetzt, DateTimeOffset grenze)
    {
        var zaehler = new CodexZaehler();
        foreach (var datei in CodexLogParser.NewestRolloutFiles(_codexSitzungen, int.MaxValue))
        {
            var geschrieben = Geschrieben(datei);
            if (geschrieben < grenze) continue;
            CodexLeseErgebnis ergebnis;
            try
            {
                // The reading mark sits tailCapBytes before the end. The line cut there is no JSON
                // object of its own and is passed over as broken.
                ergebnis = zaehler.Lies(datei, new CodexLesestand { Offset = Math.Max(0, new FileInfo(datei).Length - _endstueck) });
            }
            catch (IOException) { continue; }
            catch (UnauthorizedAccessException) { continue; }

            var stand = ergebnis.Stand;
            var projekt = stand.Projekt ?? "";
            // Codex counts cached input inside the input; split the same way as the usage archive.
            var summe = ergebnis.Ereignisse.LastOrDefault(e => e.SitzungsSumme is not null)?.SitzungsSumme;
            yield return new SessionActivity(
                Id: stand.SitzungId ?? Path.GetFileNameWithoutExtension(datei),
                Title: Sanitize.Line(projekt, 90),
                ProjectName: Sanitize.Line(projekt, 60),
                Model: stand.Modell is { } m ? Sanitize.Line(m, 40) : null,
                Effort: stand.Aufwand is { } e ? Sanitize.Line(e, 20) : null,
                LastMessage: null,
                LastActivity: geschrieben,
                Agents: Array.Empty<AgentRun>(),
                State: jetzt - geschrieben > CodexRuhe ? SessionState.Idle : SessionState.Working,
                Tokens: summe is null ? default : new SessionTokens(
                    Math.Max(0, summe.Eingabe - summe.EingabeAusCache - summe.CacheSchreiben),
                    summe.Ausgabe, summe.CacheSchreiben, summe.EingabeAusCache),
                TranscriptPath: datei);
        }
    }

    /// <summary>
    /// Die Zeilen aus den letzten Bytes der Datei; ist sie länger als diese, fällt die angeschnittene
    /// erste Zeile weg.
    /// </summary>
    private IEnumerable<string> Endzeilen(string datei, long groesse)
    {
        var zeilen = CodexLogParser.Tail(datei, _endstueck)?.Split('\n', StringSplitOptions.RemoveEmptyEntries) ?? [];
        return groesse > _endstueck ? zeilen.Skip(1) : zeilen;
    }

    private static DateTimeOffset Geschrieben(string datei) => new(File.GetLastWriteTimeUtc(datei), TimeSpan.Zero);
}
