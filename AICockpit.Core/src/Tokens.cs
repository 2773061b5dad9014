using AICockpit.Core.Abstractions;

namespace AICockpit.Core;

/// <summary>Was nachzuschlagen ist, einen ablesbaren Stand oder keinen.</summary>
public abstract record TokenLookup
{
    /// <summary>
    /// The private constructor closes the hierarchy, so only the four nested cases can exist and a
    /// switch over them is complete.
    /// </summary>
    private TokenLookup()
    {
    }

    /// <summary>Nichts hinterlegt.</summary>
    public sealed record Missing : TokenLookup;

    /// <summary>Gelesen und bestätigt.</summary>
    public sealed record Tokens(OAuthTokens Value) : TokenLookup;

    /// <summary>Hält das System den Zugriff auf den Speicher an.</summary>
    public sealed record Denied(string Reason) : TokenLookup;

    /// <summary>Liegt etwas vor, lässt sich aber nicht als Kennsatz lesen.</summary>
    public sealed record Unreadable : TokenLookup;
}
