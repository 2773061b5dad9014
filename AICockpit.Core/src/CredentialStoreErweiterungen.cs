using System.Text;
using System.Text.Json;
using AICockpit.Core.Abstractions;
using CredentialLookup = AICockpit.Core.Abstractions.CredentialLookup;

namespace AICockpit.Core;

/// <summary>
/// Bequeme Zugriffe für einen <see cref="ICredentialStore"/> — Klartext, Text und Kennsatz.
/// Ein Kennsatz, den nichts mehr deuten kann, ist kein Kennsatz.
/// </summary>
public static class CredentialStoreErweiterungen
{
    /// <summary>Den Klartext lesen — <c>null</c>, wenn nichts hinterlegt oder der Zugriff abgewiesen ist.</summary>
    public static byte[]? Read(this ICredentialStore ablage, string account)
    {
        // Both a missing entry and a denied access yield null, so callers cannot tell them apart
        // through this method.
        return ablage.Inspect(account) is CredentialLookup.Found gefunden
            ? gefunden.Data
            : null;
    }

    /// <summary>Den Klartext als UTF-8-Text lesen — <c>null</c>, wenn nichts zu lesen ist.</summary>
    public static string? ReadString(this ICredentialStore ablage, string account)
    {
        var daten = ablage.Read(account);
        return daten is null ? null : Encoding.UTF8.GetString(daten);
    }

    /// <summary>Einen Text als UTF-8 speichern — <see langword="false"/>, wenn die Ablage ihn nicht annimmt.</summary>
    public static bool Write(this ICredentialStore ablage, string wert, string account)
    {
        return ablage.Write(Encoding.UTF8.GetBytes(wert), account);
    }

    /// <summary>
    /// Den Kennsatz nachschlagen — ob er fehlt, abgewiesen ist, sich nicht lesen lässt oder
    /// gültig vorliegt. Ohne Zugangsschlüssel gilt ein Kennsatz als unlesbar.
    /// </summary>
    public static TokenLookup InspectTokens(this ICredentialStore ablage, string account)
    {
        switch (ablage.Inspect(account))
        {
            case CredentialLookup.Missing:
                return new TokenLookup.Missing();
            case CredentialLookup.Denied nein:
                return new TokenLookup.Denied(nein.Reason);
            case CredentialLookup.Found gefunden:
                try
                {
                    var tokens = JsonSerializer.Deserialize<OAuthTokens>(gefunden.Data);
                    // A document that parses but has no access token, or the JSON literal null,
                    // counts as unreadable rather than as valid tokens.
                    return tokens is null || string.IsNullOrEmpty(tokens.AccessToken)
                        ? new TokenLookup.Unreadable()
                        : new TokenLookup.Tokens(tokens);
                }
                catch (JsonException)
                {
                    // Malformed JSON is reported as unreadable instead of escaping to the caller;
                    // other exception types are not caught here.
                    return new TokenLookup.Unreadable();
                }
            default:
                // Any store outcome other than the three known cases is treated as unreadable
                // rather than guessed.
                return new TokenLookup.Unreadable();
        }
    }

    /// <summary>Die Zugangsdaten lesen — <c>null</c>, wenn nichts läuft oder nichts hält.</summary>
    public static OAuthTokens? ReadTokens(this ICredentialStore ablage, string account)
    {
        // Denied, missing and unreadable all collapse to null here; callers needing the
        // distinction use InspectTokens.
        return ablage.InspectTokens(account) is TokenLookup.Tokens zugang
            ? zugang.Value
            : null;
    }

    /// <summary>Die Zugangsdaten speichern — <see langword="false"/>, wenn die Ablage sie nicht annimmt.</summary>
    public static bool WriteTokens(this ICredentialStore ablage, OAuthTokens tokens, string account)
    {
        try
        {
            return ablage.Write(JsonSerializer.SerializeToUtf8Bytes(tokens), account);
        }
        catch (JsonException)
        {
            // A serialization failure is reported like a rejected write, so the caller sees one
            // false for both.
            return false;
        }
    }
}
