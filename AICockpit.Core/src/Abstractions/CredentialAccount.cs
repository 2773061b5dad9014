namespace AICockpit.Core.Abstractions;

/// <summary>
/// Konto-Schlüssel der lokalen Secret-Ablage (<c>ICredentialStore</c>).
/// </summary>
public static class CredentialAccount
{
    /// <summary>Claude-Max-OAuth, primärer Account.</summary>
    public const string ClaudeOAuth = "claude-oauth";

    /// <summary>Claude-Max-OAuth, optional sekundärer Account.</summary>
    public const string ClaudeOAuth2 = "claude-oauth-2";

    /// <summary>Codex-/ChatGPT-OAuth.</summary>
    public const string CodexOAuth = "codex-oauth";

    /// <summary>OpenAI Admin-API-Key (Org-Nutzung).</summary>
    public const string OpenAIAdminKey = "openai-admin-key";

    /// <summary>Anthropic Admin-API-Key (Org-Nutzung).</summary>
    public const string AnthropicAdminKey = "anthropic-admin-key";

    /// <summary>Kimi (Moonshot Platform) API-Key (Org-/Balance-Nutzung).</summary>
    public const string KimiApiKey = "kimi-api-key";

    /// <summary>Kimi Coding-Plan-Token.</summary>
    public const string KimiCodingToken = "kimi-coding-token";

    /// <summary>OpenRouter API-Key (Balance-/Key-Abfrage).</summary>
    public const string OpenRouterApiKey = "openrouter-api-key";

    /// <summary>xAI Management-Key (Grok-Monitoring).</summary>
    public const string XaiManagementKey = "xai-management-key";

    /// <summary>GitHub-Token (model-usage-Abfrage).</summary>
    public const string GithubToken = "github-token";

    /// <summary>DeepSeek API-Key (Balance-/Metering-Abfrage).</summary>
    public const string DeepSeekApiKey = "deepseek-api-key";

    /// <summary>Vollständige Liste der bekannten Konto-Schlüssel.</summary>
    public static readonly IReadOnlyList<string> Alle =
    [
        ClaudeOAuth, ClaudeOAuth2, CodexOAuth, OpenAIAdminKey,
        AnthropicAdminKey,
        KimiApiKey, KimiCodingToken,
        OpenRouterApiKey, XaiManagementKey, GithubToken, DeepSeekApiKey
    ];
}
