/*
 * Runs the Claude OAuth sign-in with PKCE and keeps its tokens fresh. BeginLogin makes a random
 * verifier and state and builds the authorize URL, and ExchangeAsync later needs the Session it
 * returns to check the state and prove the verifier. SignInAsync chains a loopback server,
 * BeginLogin, the caller's URL opener and the exchange. RefreshAsync sends the refresh grant
 * instead. Both token requests go through PostTokenAsync, which turns transport failures and
 * non-200 answers into ProviderError, and ParseTokens, which builds OAuthTokens from the JSON
 * answer.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AICockpit.Core;

/// <summary>
/// Anmeldung und Erneuerung der Claude-Tokens über OAuth.
/// <para>
/// Der feste Weg von Claude Code: die Client-ID ist öffentlich, und außer dem Verifier
/// des PKCE-Ablaufs ist kein Geheimnis im Spiel.
/// </para>
/// </summary>
public sealed class ClaudeAuth
{
    /// <summary>OAuth-Client-ID von Claude Code.</summary>
    public const string ClientID = "9d1c250a-e61b-44d9-88ed-5944d1962f5e";

    /// <summary>
    /// Adresse hinter dem Code der Anmeldemaske des Browsers. Nach dem Anmelden steht der Code
    /// nicht in einer angenommenen Weiterleitung, sondern wird dort sichtbar gemacht; der Nutzer
    /// kopiert ihn hierher. So braucht es keinen Horcher am Gerät — und die Verbindung vertraut keinem
    /// fremden Rückruf: der Tausch prüft <c>state=</c> und PKCE.
    /// </summary>
    public const string RedirectUri = "https://platform.claude.com/oauth/code/callback";

    public static readonly Uri AuthorizeUrl = new("https://claude.com/cai/oauth/authorize");
    public static readonly Uri TokenUrl = new("https://platform.claude.com/v1/oauth/token");

    /// <summary>
    /// Joined with single spaces into the one scope parameter of the authorize request.
    /// </summary>
    public static readonly IReadOnlyList<string> Scopes = ["org:create_api_key", "user:profile", "user:inference", "user:sessions:claude_code", "user:mcp_servers", "user:file_upload"];

    /// <summary>
    /// Shared by every instance that is built without its own client.
    /// </summary>
    private static readonly HttpClient Standard = SecureSession.CreateNoRedirects();
    private readonly HttpClient client;

    /// <summary>
    /// Holds what the exchange needs later; RedirectUri is kept so the token request repeats
    /// exactly the redirect that was used for authorizing.
    /// </summary>
    public sealed record Session(string Verifier, string State, Uri Url, string RedirectUri);

    public ClaudeAuth(HttpClient? client = null)
    {
        this.client = client ?? Standard;
    }

    /// <summary>
    /// Begin the sign-in. When <paramref name="callbackPort"/> is given, the address of the local
    /// loopback server is used; otherwise the platform's own redirect.
    /// </summary>
    public Session BeginLogin(ushort? callbackPort = null)
    {
        // 32 random bytes become 43 URL-safe characters, since Base64Url strips the one padding
        // sign.
        var verifier = RandomUrlSafe(32);
        var state = RandomUrlSafe(32);
        // S256 challenge: the SHA-256 of the verifier's UTF-8 bytes, Base64Url-encoded, so only
        // the holder of the verifier can redeem the code.
        var challenge = Base64Url(SHA256.HashData(Encoding.UTF8.GetBytes(verifier)));
        var redirect = callbackPort.HasValue
            ? string.Format(System.Globalization.CultureInfo.InvariantCulture, "http://localhost:{0}/callback", callbackPort.Value)
            : RedirectUri;
        (string, string)[] parameters =
        [
            ("code", "true"),
            ("client_id", ClientID),
            ("response_type", "code"),
            ("redirect_uri", redirect),
            ("scope", string.Join(" ", Scopes)),
            ("code_challenge", challenge),
            ("code_challenge_method", "S256"),
            ("state", state),
        ];
        // Only values are encoded, names stay raw; the spaces in the scope list turn into '+'.
        var query = string.Join("&", parameters.Select(static f => f.Item1 + "=" + PercentEncoded(f.Item2)));
        return new Session(verifier, state, new Uri(AuthorizeUrl.AbsoluteUri + "?" + query), redirect);
    }

    /// <summary>
    /// Tauscht den Code gegen die Tokens (Authorization-Code-Ablauf mit PKCE). Der Browser
    /// zeigt ihn in der Form <c>Code#State</c>; fehlt ein eigener State, gilt der Teil hinter <c>#</c>.
    /// </summary>
    public async Task<OAuthTokens> ExchangeAsync(string rawCode, string? rawState, Session login, CancellationToken ct = default)
    {
        // "abc#xyz" gives code "abc" and state "xyz"; "abc#" leaves an empty state, which becomes
        // null below.
        var trimmed = rawCode.Trim();
        var cut = trimmed.IndexOf('#');
        var code = cut < 0 ? trimmed : trimmed[..cut];
        var codeState = cut < 0 ? null : trimmed[(cut + 1)..];
        if (string.IsNullOrEmpty(codeState))
        {
            codeState = null;
        }

        // Input such as "#xyz" or blanks leaves no code at all.
        if (code.Length == 0)
        {
            throw ProviderError.Unauthorized("Kein Code erhalten");
        }

        // An explicit rawState wins over the part after '#'. Without either, or on any ordinal
        // mismatch with the session's state, nothing is sent.
        var checkedState = rawState ?? codeState;
        if (checkedState is null || !string.Equals(checkedState, login.State, StringComparison.Ordinal))
        {
            throw ProviderError.Unauthorized("Die Anmeldung gehört nicht zu dieser Anfrage");
        }

        return await PostTokenAsync(new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["grant_type"] = "authorization_code",
            ["code"] = code,
            ["state"] = checkedState,
            ["client_id"] = ClientID,
            ["redirect_uri"] = login.RedirectUri,
            ["code_verifier"] = login.Verifier,
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The server must be started first so its port can go into the authorize URL. It is disposed
    /// when the method ends, also on failure or cancellation.
    /// </summary>
    public async Task<OAuthTokens> SignInAsync(Action<Uri> openUrl, CancellationToken ct = default)
    {
        using var server = new LoopbackCallbackServer();
        var port = server.Start();
        var login = BeginLogin(port);
        openUrl(login.Url);
        var callback = await server.WaitForCallbackAsync(ct).ConfigureAwait(false);
        return await ExchangeAsync(callback.Code, callback.State, login, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Erneuert das Access-Token über den Refresh-Token. Die Erneuerung selbst hat keinen eigenen
    /// Schlüssel — der Zugriff geschieht offen mit der Client-ID.
    /// </summary>
    public async Task<OAuthTokens> RefreshAsync(OAuthTokens tokens, CancellationToken ct = default)
    {
        // A null or empty refresh token fails at once, without a request.
        if (tokens.RefreshToken is not { Length: > 0 } refreshToken)
        {
            throw ProviderError.NotSignedIn("Kein Refresh-Token vorhanden — bitte neu anmelden");
        }

        var fresh = await PostTokenAsync(new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = refreshToken,
            ["client_id"] = ClientID,
        }, ct).ConfigureAwait(false);
        // When the answer carries no new refresh token, the old one stays valid and is kept.
        fresh.RefreshToken ??= refreshToken;
        return fresh;
    }

    private async Task<OAuthTokens> PostTokenAsync(Dictionary<string, string> body, CancellationToken ct)
    {
        // The body is sent as JSON, not form-encoded.
        using var anfrage = new HttpRequestMessage(HttpMethod.Post, TokenUrl)
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };
        HttpResponseMessage antwort;
        string inhalt;
        try
        {
            antwort = await client.SendAsync(anfrage, ct).ConfigureAwait(false);
            inhalt = await antwort.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            throw ProviderError.Network(ex.Message);
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // A cancellation the caller did not ask for counts as a timeout and becomes a network
            // error; a requested cancellation propagates unchanged.
            throw ProviderError.Network(ex.Message);
        }

        // The body is already read into a string, so the response can be disposed before parsing.
        using (antwort)
        {
            // Only 200 counts as success; a 201, for instance, reaches the default arm below as a
            // network error.
            if (antwort.StatusCode != System.Net.HttpStatusCode.OK)
            {
                throw FehlerFuerStatus((int)antwort.StatusCode, inhalt, HttpJson.RetryAfter(antwort));
            }
        }

        return ParseTokens(inhalt);
    }

    internal static ProviderError FehlerFuerStatus(int status, string inhalt, TimeSpan? retryAfter)
    {
        // Only the first 200 characters of the body go into the message.
        var ausschnitt = inhalt.Length > 200 ? inhalt[..200] : inhalt;
        return status switch
        {
            400 or 401 or 403 => ProviderError.Unauthorized(CoreTexte.AnmeldungFehlgeschlagenHttpSatz(status, ausschnitt)),
            429 => ProviderError.RateLimited(CoreTexte.DrosseltGeradeSatz("Claude"), retryAfter),
            >= 500 and <= 599 => ProviderError.Transient(CoreTexte.AntworteteMitHttpSatz("Claude", status)),
            _ => ProviderError.Network(CoreTexte.AntworteteMitHttpSatz("Claude", status)),
        };
    }

    /// <summary>
    /// jetzt lets callers fix the clock that expires_in is measured from.
    /// </summary>
    internal static OAuthTokens ParseTokens(string json, DateTimeOffset? jetzt = null)
    {
        JsonDocument dokument;
        try
        {
            dokument = JsonDocument.Parse(json, JsonOptionen.Lesen);
        }
        catch (JsonException)
        {
            // Invalid JSON gets the same message as a missing token.
            throw ProviderError.Decoding("kein access_token in der Antwort");
        }

        using (dokument)
        {
            var wurzel = dokument.RootElement;
            // The root must be an object holding a non-empty string access_token.
            if (wurzel.ValueKind != JsonValueKind.Object
                || !wurzel.TryGetProperty("access_token", out var at) || at.ValueKind != JsonValueKind.String
                || at.GetString() is not { Length: > 0 } access)
            {
                throw ProviderError.Decoding("kein access_token in der Antwort");
            }

            DateTimeOffset? expires = null;
            // expires_in takes precedence: 3600 with jetzt at 12:00 UTC gives 13:00 UTC. Only when
            // it is missing is expires_at read, as Unix milliseconds.
            if (Ganzzahl(wurzel, "expires_in") is { } verfaelltIn)
            {
                expires = (jetzt ?? DateTimeOffset.UtcNow).AddSeconds(verfaelltIn);
            }
            else if (Ganzzahl(wurzel, "expires_at") is { } milli)
            {
                expires = DateTimeOffset.FromUnixTimeMilliseconds(milli);
            }

            IReadOnlyList<string>? scopes = null;
            if (wurzel.TryGetProperty("scope", out var sc) && sc.ValueKind == JsonValueKind.String)
            {
                // "a  b" yields ["a", "b"], because empty entries are dropped.
                scopes = sc.GetString()!.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            }

            // refresh_token and subscription_type become null when they are absent or not strings.
            return new OAuthTokens(access, Text(wurzel, "refresh_token"), expires, scopes, Text(wurzel, "subscription_type"));
        }
    }

    private static string? Text(JsonElement wurzel, string name)
    {
        return wurzel.TryGetProperty(name, out var feld) && feld.ValueKind == JsonValueKind.String
            ? feld.GetString()
            : null;
    }

    private static long? Ganzzahl(JsonElement wurzel, string name)
    {
        // Non-numbers, fractions such as 3600.5 and values beyond long all yield null.
        return wurzel.TryGetProperty(name, out var feld)
            && feld.ValueKind == JsonValueKind.Number
            && feld.TryGetInt64(out var wert)
            ? wert
            : (long?)null;
    }

    internal static string RandomUrlSafe(int count)
    {
        try
        {
            // A failing system random source surfaces as Unavailable instead of a raw
            // CryptographicException.
            return Base64Url(RandomNumberGenerator.GetBytes(count));
        }
        catch (CryptographicException ex)
        {
            throw ProviderError.Unavailable(CoreTexte.SystemLieferteKeinenZufallSatz(ex.Message));
        }
    }

    internal static string PercentEncoded(string value)
    {
        var sb = new StringBuilder(value.Length);
        // Works on UTF-8 bytes, so "ä" becomes "%C3%A4" and ":" becomes "%3A".
        foreach (var b in Encoding.UTF8.GetBytes(value))
        {
            // The b < 128 check keeps bytes of multibyte characters from matching the allowed set
            // after the cast.
            var c = (char)b;
            if (b < 128 && "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-._~*".Contains(c, StringComparison.Ordinal))
            {
                sb.Append(c);
            }
            else if (b == 0x20)
            {
                // Space is written as '+', in the style of form encoding, not as "%20".
                sb.Append('+');
            }
            else
            {
                sb.Append(System.Globalization.CultureInfo.InvariantCulture, $"%{b:X2}");
            }
        }

        return sb.ToString();
    }

    internal static string Base64Url(byte[] data)
    {
        // Standard Base64 with the URL-safe alphabet ('-' and '_') and no '=' padding.
        return Convert.ToBase64String(data).Replace('+', '-').Replace('/', '_').TrimEnd('=');
    }
}
