using AICockpit.Core;
using AICockpit.Core.Abstractions;

namespace AICockpit.Tests;

public sealed class AgentActivityReaderTests : IDisposable
{
    private readonly string _home = Directory.CreateTempSubdirectory("sitzungen-").FullName;

    public void Dispose() => Directory.Delete(_home, true);

    private IReadOnlyList<SessionActivity> Lesen() => new AgentActivityReader(
        codexHome: null,
        window: TimeSpan.FromMinutes(5),
        tailCapBytes: 256 * 1024,
        pfade: new PathProvider(_home, Path.Combine(_home, "appdata"))).CurrentSessions();

    private static string Vor(int sekunden) => DateTimeOffset.UtcNow.AddSeconds(-sekunden).ToString("o");

    private string Schreiben(string relativ, string inhalt)
    {
        var datei = Path.Combine(_home, relativ);
        Directory.CreateDirectory(Path.GetDirectoryName(datei)!);
        File.WriteAllText(datei, inhalt);
        return datei;
    }

    private string ClaudeTranskript() => Schreiben(".claude/projects/-home-x-demo/s1.jsonl", $$$$"""
        {"type":"ai-title","aiTitle":"Parser reparieren"}
        {"type":"user","timestamp":"{{{{Vor(30)}}}}","cwd":"/home/x/demo","message":{"role":"user","content":"los"}}
        {"type":"assistant","timestamp":"{{{{Vor(20)}}}}","cwd":"/home/x/demo","message":{"id":"msg_1","model":"claude-opus-4-5","content":[{"type":"tool_use","id":"t1","name":"Agent","input":{}}],"usage":{"input_tokens":10,"output_tokens":5,"cache_creation_input_tokens":20,"cache_read_input_tokens":100}}}
        {"type":"user","timestamp":"{{{{Vor(10)}}}}","message":{"role":"user","content":[{"type":"tool_result","tool_use_id":"t1","content":"ok"}]},"toolUseResult":{"status":"async_launched","agentId":"a1","description":"Suche"}}

        """);

    [Fact]
    public void ClaudeTranskriptMitHintergrundauftragWirdGelesen()
    {
        ClaudeTranskript();
        Schreiben(".claude/projects/-home-x-demo/s1/subagents/agent-a1.jsonl", $$$$"""
            {"type":"assistant","timestamp":"{{{{Vor(5)}}}}","message":{"id":"msg_2","model":"claude-haiku-4-5","usage":{"input_tokens":3,"output_tokens":7}}}

            """);
        Schreiben(".claude/projects/-home-x-demo/s1/subagents/agent-a1.meta.json", """{"agentType":"Explore"}""");

        var sitzung = Assert.Single(Lesen());

        Assert.Equal("s1", sitzung.Id);
        Assert.Equal("Parser reparieren", sitzung.Title);
        Assert.Equal("demo", sitzung.ProjectName);
        Assert.Equal("claude-opus-4-5", sitzung.Model);
        // The sub-agent's usage counts towards the session's tokens.
        Assert.Equal(new SessionTokens(13, 12, 20, 100), sitzung.Tokens);
        Assert.Equal("Explore", Assert.Single(sitzung.Agents).AgentType);
    }

    [Fact]
    public void TranskriptAusserhalbDesFenstersZaehltNicht()
    {
        File.SetLastWriteTimeUtc(ClaudeTranskript(), DateTime.UtcNow.AddHours(-1));

        Assert.Empty(Lesen());
    }

    [Fact]
    public void CodexRolloutWirdGelesen()
    {
        Schreiben(".codex/sessions/2025/06/01/rollout-2025-06-01T10-00-00-0b5e8c1a-1f2d-4c3b-9a8e-7d6c5b4a3f21.jsonl", $$$$"""
            {"timestamp":"{{{{Vor(40)}}}}","type":"session_meta","payload":{"id":"0b5e8c1a-1f2d-4c3b-9a8e-7d6c5b4a3f21","cwd":"/home/x/werkzeug"}}
            {"timestamp":"{{{{Vor(30)}}}}","type":"turn_context","payload":{"cwd":"/home/x/werkzeug","model":"gpt-5-codex","effort":"high"}}
            {"timestamp":"{{{{Vor(20)}}}}","type":"event_msg","payload":{"info":{"total_token_usage":{"input_tokens":1000,"cached_input_tokens":600,"output_tokens":50,"reasoning_output_tokens":10,"total_tokens":1050}},"type":"token_count"}}

            """);

        var sitzung = Assert.Single(Lesen());

        Assert.Equal("0b5e8c1a-1f2d-4c3b-9a8e-7d6c5b4a3f21", sitzung.Id);
        Assert.Equal("werkzeug", sitzung.ProjectName);
        Assert.Equal("gpt-5-codex", sitzung.Model);
        Assert.Equal(new SessionTokens(400, 50, 0, 600), sitzung.Tokens);
    }
}
