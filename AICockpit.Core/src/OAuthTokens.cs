using System.Text.Json;
using System.Text.Json.Serialization;

namespace AICockpit.Core;

/// <summary>
/// Aktueller OAuth-Zugangstoken eines Anthropic-Abos (Claude Code) plus Metadaten.
///
/// <para>Das Datei-Format trägt <c>expiresAt</c> als Unix-Millisekunden
/// (<c>1765076071710</c>); die Umwandlung erledigt <see cref="UnixMillisekundenKonverter"/>.
/// Im Speicher wird mit <see cref="DateTimeOffset"/> gearbeitet.</para>
/// </summary>
public sealed class OAuthTokens : IEquatable<OAuthTokens>
{
    /// <summary>
    /// No argument is validated. The access token is stored exactly as passed.
    /// </summary>
    public OAuthTokens(string accessToken, string? refreshToken = null, DateTimeOffset? expiresAt = null, IReadOnlyList<string>? scopes = null, string? subscriptionType = null)
    {
        AccessToken = accessToken;
        RefreshToken = refreshToken;
        ExpiresAt = expiresAt;
        Scopes = scopes;
        SubscriptionType = subscriptionType;
    }

    /// <summary>Aktuelles Bearer-Token für die OAuth-Endpunkte.</summary>
    [JsonPropertyName("accessToken")]
    public string AccessToken { get; set; }

    /// <summary>Refresh-Token (optional).</summary>
    [JsonPropertyName("refreshToken")]
    public string? RefreshToken { get; set; }

    /// <summary>Ablaufzeitpunkt als Unix-Milliseconds aus dem Disk-Format konvertiert.</summary>
    [JsonPropertyName("expiresAt")]
    [JsonConverter(typeof(UnixMillisekundenKonverter))]
    public DateTimeOffset? ExpiresAt { get; set; }

    /// <summary>Vom Anbieter zurückgegebene OAuth-Scopes (nur informativ).</summary>
    [JsonPropertyName("scopes")]
    public IReadOnlyList<string>? Scopes { get; set; }

    /// <summary>Abo-Typ (nur informativ – „pro", „max" usw.).</summary>
    [JsonPropertyName("subscriptionType")]
    public string? SubscriptionType { get; set; }

    /// <summary>Lokal abgelaufen (mit 60s Toleranz gegen Latenz-Rennen).</summary>
    [JsonIgnore]
    public bool IsExpired => IstAbgelaufen(DateTimeOffset.UtcNow);

    internal bool IstAbgelaufen(DateTimeOffset jetzt)
    {
        if (ExpiresAt is { } exp)
        {
            // Expiry is reported one minute early, so a token is refreshed before a request could
            // arrive just after the real deadline. A null ExpiresAt never counts as expired.
            return jetzt >= exp - TimeSpan.FromMinutes(1);
        }

        return false;
    }

    /// <summary>Wertgleichheit über alle Felder.</summary>
    public bool Equals(OAuthTokens? other)
    {
        // Scopes are equal only when both are null or both hold the same sequence in the same
        // order. A null list and an empty list are not equal.
        return other is not null
            && AccessToken == other.AccessToken
            && RefreshToken == other.RefreshToken
            && ExpiresAt == other.ExpiresAt
            && SubscriptionType == other.SubscriptionType
            && (Scopes is null && other.Scopes is null
                || (Scopes is not null && other.Scopes is not null && Scopes.SequenceEqual(other.Scopes)));
    }

    public override bool Equals(object? obj) => Equals(obj as OAuthTokens);

    /// <summary>
    /// Only the scope count goes into the hash. This stays consistent with Equals, because equal
    /// sequences have equal counts.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(AccessToken, RefreshToken, ExpiresAt, SubscriptionType, Scopes?.Count);
}

/// <summary>
/// Wandelt <c>expiresAt</c> zwischen Unix-Milliseconds (<c>1765076071710</c>) im JSON und
/// <see cref="DateTimeOffset"/> im Speicher, beim Lesen wie beim Schreiben. Null wird
/// weitergereicht, ein Feld, das keine Zahl ist, wird sichtbar abgelehnt (<see cref="JsonException"/>).
/// </summary>
internal sealed class UnixMillisekundenKonverter : JsonConverter<DateTimeOffset?>
{
    public override DateTimeOffset? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // A JSON null maps to a null expiry rather than an error.
        if (reader.TokenType is JsonTokenType.Null)
        {
            return null;
        }

        if (reader.TokenType is not JsonTokenType.Number)
        {
            // Strings and other non-number tokens are rejected, including numeric strings such as
            // "1765076071710".
            throw new JsonException();
        }

        // `JsonTokenType.Number` deckt Integer- wie Fließkomma-Schreibweise ab; beide Pfade wandeln.
        if (reader.TryGetInt64(out var lang))
        {
            // Integer milliseconds are converted directly. For example, 1765076071710 is read as
            // 1765076071 seconds plus 710 ms after the Unix epoch.
            return DateTimeOffset.FromUnixTimeMilliseconds(lang);
        }

        // The fallback is for numbers that do not fit a long, such as fractional values. The cast
        // truncates toward zero, so 1000.9 becomes 1000 ms.
        var dezimal = reader.GetDecimal();
        return DateTimeOffset.FromUnixTimeMilliseconds((long)dezimal);
    }

    public override void Write(Utf8JsonWriter writer, DateTimeOffset? value, JsonSerializerOptions options)
    {
        if (value is { } zeit)
        {
            // The value is always written as whole Unix milliseconds, which drops sub-millisecond
            // precision. A round trip through JSON can therefore change Equals.
            writer.WriteNumberValue(zeit.ToUnixTimeMilliseconds());
            return;
        }

        writer.WriteNullValue();
    }
}
