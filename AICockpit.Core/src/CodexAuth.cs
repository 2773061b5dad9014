/*
 * Signs a user in with an OAuth authorization code and PKCE, either by a browser redirect to a
 * local port or by a device code that the user types into a browser while the app polls. Both
 * paths end in the private TauscheAsync, which posts the code, its verifier and the redirect URI
 * as a form and turns the JSON reply into a CodexToken through WerteTokenAus. ErneuereAsync later
 * trades the refresh token for new credentials and merges the reply with the old token. Every
 * request runs through SendeAsync on one HttpClient, which maps cancellation, timeouts and
 * connection failures to ProviderError kinds, while FuehreAusAsync also maps status codes. Account
 * id, plan type and expiry are read by decoding the JWT payloads locally.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AICockpit.Core;

/// <summary>
/// Die Anmeldung an ChatGPT auf zwei Wegen.
///
/// Zum einen der Rücksprung an die eigene Maschine ("Loopback"): der System-Browser öffnet eine
/// vorbereitete Adresse an OpenAI und schickt die Antwort an einem lokalen Port zurück.
///
/// Zum anderen die Anmeldung über einen Code. Der Dienst fordert bei OpenAI einen Code samt Adresse
/// an, zeigt beide an, und fragt im Takt nach, ob bereits freigegeben wurde. Erst danach wird der
/// gewohnte Tausch des Freigabecodes gegen die Zugangsdaten ausgeführt. Diese Fassung kommt ganz
/// ohne Rücksprung aus.
/// </summary>
public sealed class CodexAuth
{
    public const string ClientID = "YOUR_CLIENT_ID";
    public const string Issuer = "https://auth.openai.com";
    public const string AblageKennung = "codex-oauth";
    /// <summary>
    /// The device path never listens locally; this fixed URI only fills redirect_uri when a
    /// device-code Freigabe is exchanged.
    /// </summary>
    internal const string DeviceRedirectUri = "https://auth.openai.com/deviceauth/callback";
    /// <summary>
    /// Used both in the authorize redirect URI and by the local listener, so the callback arrives
    /// at the path the server listens on.
    /// </summary>
    public const string RueckwegPfad = "/auth/callback";
    public const string Kennung = "AI-Cockpit/1.0 (Windows)";

    /// <summary>Die Adresse, an der die Freigabe im Browser eingegeben wird.</summary>
    public static readonly Uri VerificationUrl = new("https://auth.openai.com/codex/device");
    internal static readonly Uri UserCodeUrl = new("https://auth.openai.com/api/accounts/deviceauth/usercode");
    internal static readonly Uri DevicePollUrl = new("https://auth.openai.com/api/accounts/deviceauth/token");
    internal static readonly Uri TokenUrl = new("https://auth.openai.com/oauth/token");

    /// <summary>
    /// Die lokalen Ports für den Rückweg. Der erste, der sich öffnen lässt, wird genommen.
    /// </summary>
    public static readonly IReadOnlyList<ushort> LoopbackPorts = [1455, 1457];
    public static readonly TimeSpan MaximaleWartezeit = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Either the caller's client or the shared Standard instance; it is never disposed here, so a
    /// client passed in stays owned by the caller.
    /// </summary>
    private readonly HttpClient client;
    /// <summary>
    /// Shared by every instance created without a client. Its 30-second timeout reaches SendeAsync
    /// as a TaskCanceledException and becomes a Transient error.
    /// </summary>
    private static readonly HttpClient Standard =
        SecureSession.CreateNoRedirects(timeout: TimeSpan.FromSeconds(30));

    public CodexAuth(HttpClient? client = null)
    {
        this.client = client ?? Standard;
    }

    /// <summary>
    /// Holds one browser sign-in: the authorize URL to open, plus the PKCE verifier, the state and
    /// the redirect URI that TauscheAsync needs later. The same instance must be handed to the
    /// exchange.
    /// </summary>
    public sealed class LoopbackAnmeldung
    {
        public Uri Adresse { get; }
        internal string Verifier { get; }
        internal string State { get; }
        internal string Rueckweg { get; }

        internal LoopbackAnmeldung(Uri adresse, string verifier, string state, string rueckweg)
        {
            Adresse = adresse;
            Verifier = verifier;
            State = state;
            Rueckweg = rueckweg;
        }

        /// <summary>
        /// Returns a fixed name, so string formatting and logging never show the verifier or the
        /// state.
        /// </summary>
        public override string ToString() => "LoopbackAnmeldung";
    }

    /// <summary>
    /// Result of FordereCodeAsync: the code the user types, the server's id for this sign-in, the
    /// polling interval clamped by Takt, and the page where the code is entered.
    /// </summary>
    public sealed class Geraetecode
    {
        public string Benutzercode { get; }
        internal string AnmeldeKennung { get; }
        public TimeSpan Takt { get; }
        public Uri Adresse { get; }

        internal Geraetecode(string benutzercode, string anmeldeKennung, TimeSpan takt, Uri adresse)
        {
            Benutzercode = benutzercode;
            AnmeldeKennung = anmeldeKennung;
            Takt = takt;
            Adresse = adresse;
        }

        public override string ToString() => "Geraetecode";
    }

    public abstract record Nachfrage
    {
        /// <summary>
        /// The private constructor leaves the two nested records as the only possible subtypes, so
        /// every result is either NochNicht or Freigegeben.
        /// </summary>
        private Nachfrage() { }

        public sealed record NochNicht : Nachfrage;
        public sealed record Freigegeben(Freigabe Wert) : Nachfrage;
    }

    /// <summary>
    /// Die Angaben nach erteilter Freigabe.
    /// <para>Wer den Freigabecode hat, geht damit zum Tausch. Darum unbedingt geheim behandeln,
    /// nie kopieren und nie in die Ablage schreiben.</para>
    /// </summary>
    public sealed class Freigabe
    {
        internal string Autorisierungscode { get; }
        internal string Verifier { get; }

        internal Freigabe(string autorisierungscode, string verifier)
        {
            Autorisierungscode = autorisierungscode;
            Verifier = verifier;
        }

        /// <summary>
        /// Fixed name only, so the authorization code cannot appear through ToString.
        /// </summary>
        public override string ToString() => "Freigabe";
    }

    /// <summary>
    /// Die Vorbereitung der Anmeldung über den Rücksprung an die eigene Maschine. Das Anzeigen
    /// der Anweisung und das Aufrufen der Adresse übernimmt die jeweilige Bedienoberfläche.
    /// </summary>
    public static LoopbackAnmeldung BeginneRuecksprung(ushort port)
    {
        // 64 random bytes give an 86-character verifier (88 Base64 characters minus two '=' pads).
        // The challenge is the Base64Url SHA-256 of its UTF-8 bytes, sent with method S256, so the
        // verifier itself only travels in the later exchange.
        string verifier = ZufallUrlSicher(64);
        string challenge = Base64Url(SHA256.HashData(Encoding.UTF8.GetBytes(verifier)));
        // 32 bytes give a 43-character state, which TauscheAsync compares with the state returned
        // in the callback.
        string state = ZufallUrlSicher(32);
        string rueckweg = string.Format(
            CultureInfo.InvariantCulture, "http://localhost:{0}{1}", port, RueckwegPfad);
        (string name, string wert)[] angaben =
        [
            ("response_type", "code"),
            ("client_id", ClientID),
            ("redirect_uri", rueckweg),
            ("scope", "openid profile email offline_access api.connectors.read api.connectors.invoke"),
            ("code_challenge", challenge),
            ("code_challenge_method", "S256"),
            ("id_token_add_organizations", "true"),
            ("codex_cli_simplified_flow", "true"),
            ("state", state),
            ("originator", "codex_cli_rs"),
        ];
        // Only the values are percent-encoded; the names are plain ASCII. The spaces inside scope
        // become %20.
        string anfrage = string.Join("&", angaben.Select(f => f.name + "=" + Formularkodiert(f.wert)));
        return new LoopbackAnmeldung(new Uri(Issuer + "/oauth/authorize?" + anfrage), verifier, state, rueckweg);
    }

    /// <summary>
    /// Tries the ports in list order, 1455 before 1457, and disposes each server that fails to
    /// start. The first server that starts is returned and then belongs to the caller. Null means
    /// no port could be opened.
    /// </summary>
    public static LoopbackCallbackServer? OeffneRueckkanal()
    {
        foreach (ushort port in LoopbackPorts)
        {
            LoopbackCallbackServer server = new(RueckwegPfad, port);
            if (server.VersucheStarten())
            {
                return server;
            }
            server.Dispose();
        }
        return null;
    }

    /// <summary>
    /// Die rückgelaufene Antwort gegen die Zugangsdaten tauschen. Prüft die beigelegte
    /// Rückspiegelung.
    /// </summary>
    public async Task<CodexToken> TauscheAsync(
        string code, string? state, LoopbackAnmeldung anmeldung, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(anmeldung);
        // A state that differs, by ordinal comparison, from the one made in BeginneRuecksprung
        // rejects the reply before any network call.
        if (state != null && !string.Equals(state, anmeldung.State, StringComparison.Ordinal))
        {
            throw ProviderError.Unauthorized("Die Antwort gehört nicht zu dieser Anmeldung");
        }
        if (string.IsNullOrEmpty(code))
        {
            throw ProviderError.Unauthorized("Der Rücksprung enthielt keinen Code");
        }
        // Exchanges the code using the verifier and redirect URI kept from BeginneRuecksprung.
        return await TauscheAsync(code, anmeldung.Verifier, anmeldung.Rueckweg, ct).ConfigureAwait(false);
    }

    public async Task<Geraetecode> FordereCodeAsync(CancellationToken ct = default)
    {
        // Posts only the client id. FuehreAusAsync returns the raw body on 2xx and throws for any
        // other status.
        string antwort = await SendeJsonAsync(
            UserCodeUrl, "{\"client_id\":\"" + ClientID + "\"}", "Codeanforderung", ct).ConfigureAwait(false);

        using JsonDocument dokument = Dokument(antwort);
        JsonElement wurzel = dokument.RootElement;
        if (wurzel.ValueKind != JsonValueKind.Object)
        {
            throw ProviderError.Decoding("kein JSON-Objekt");
        }
        string? anmeldung = Text(wurzel, "device_auth_id");
        // The code is accepted under either key, user_code or usercode.
        string? benutzercode = Text(wurzel, "user_code") ?? Text(wurzel, "usercode");
        // Both the id and the code must be non-empty strings; otherwise the reply counts as
        // undecodable.
        if (anmeldung is not { Length: > 0 } || benutzercode is not { Length: > 0 })
        {
            throw ProviderError.Decoding("kein Anmeldecode in der Antwort");
        }
        // A missing interval yields the 2-second minimum from Takt.
        return new Geraetecode(benutzercode, anmeldung, Takt(Feld(wurzel, "interval")), VerificationUrl);
    }

    /// <summary>
    /// Reads the interval in seconds from a string or a number and clamps it to 2 to 30 seconds.
    /// Missing, unparsable or other-typed values count as 0 and so give 2 s. Examples: 5 gives 5 s,
    /// "0.5" gives 2 s, 120 gives 30 s.
    /// </summary>
    internal static TimeSpan Takt(JsonElement? roh)
    {
        double wert = roh switch
        {
            { ValueKind: JsonValueKind.String } feld => double.TryParse(
                feld.GetString()?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double g) ? g : 0,
            { ValueKind: JsonValueKind.Number } feld => feld.TryGetDouble(out double z) ? z : 0,
            _ => 0,
        };
        // A string such as "NaN" parses to NaN, which Math.Min and Math.Max would pass through
        // unchanged, so non-finite values get a fixed 5 seconds instead.
        if (!double.IsFinite(wert))
        {
            return TimeSpan.FromSeconds(5);
        }
        return TimeSpan.FromSeconds(Math.Min(Math.Max(wert, 2), 30));
    }

    /// <summary>
    /// Performs a single poll and does not wait itself; spacing the calls by Takt is left to the
    /// caller.
    /// </summary>
    public async Task<Nachfrage> FrageNachAsync(Geraetecode code, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(code);
        string koerper = JsonSerializer.Serialize(new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["device_auth_id"] = code.AnmeldeKennung,
            ["user_code"] = code.Benutzercode,
        });
        using HttpRequestMessage anfrage = JsonAnfrage(DevicePollUrl, koerper);
        (int status, string antwort) = await SendeAsync(anfrage, ct).ConfigureAwait(false);

        // 403 and 404 mean the user has not approved yet, so polling may continue. Any other
        // non-2xx status ends the sign-in.
        if (status is 403 or 404)
        {
            return new Nachfrage.NochNicht();
        }
        if (status is < 200 or > 299)
        {
            throw ProviderError.Unauthorized(CoreTexte.AnmeldungAbgewiesenSatz(status));
        }

        using JsonDocument dokument = Dokument(antwort);
        JsonElement wurzel = dokument.RootElement;
        // On approval the reply carries both the authorization code and the PKCE verifier, because
        // this path never created a verifier locally. Both must be non-empty strings.
        if (wurzel.ValueKind != JsonValueKind.Object
            || Text(wurzel, "authorization_code") is not { Length: > 0 } freigabe
            || Text(wurzel, "code_verifier") is not { Length: > 0 } verifier)
        {
            throw ProviderError.Decoding("unvollständige Freigabe");
        }
        return new Nachfrage.Freigegeben(new Freigabe(freigabe, verifier));
    }

    /// <summary>Die freigegebene Antwort gegen die Zugangsdaten tauschen.</summary>
    public Task<CodexToken> TauscheAsync(Freigabe freigabe, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(freigabe);
        // The device path uses the fixed DeviceRedirectUri and the verifier supplied by the
        // server.
        return TauscheAsync(freigabe.Autorisierungscode, freigabe.Verifier, DeviceRedirectUri, ct);
    }

    /// <summary>
    /// Common exchange for both paths. The body is form-encoded, so every value goes through
    /// Formularkodiert, unlike the JSON bodies of the other requests. There is no earlier token, so
    /// nothing is merged.
    /// </summary>
    private async Task<CodexToken> TauscheAsync(
        string code, string verifier, string rueckweg, CancellationToken ct)
    {
        (string name, string wert)[] angaben =
        [
            ("grant_type", "authorization_code"),
            ("code", code),
            ("redirect_uri", rueckweg),
            ("client_id", ClientID),
            ("code_verifier", verifier),
        ];
        string koerper = string.Join("&", angaben.Select(f => f.name + "=" + Formularkodiert(f.wert)));
        using HttpRequestMessage anfrage = new(HttpMethod.Post, TokenUrl)
        {
            Content = new StringContent(koerper, Encoding.UTF8, "application/x-www-form-urlencoded"),
        };
        anfrage.Headers.TryAddWithoutValidation("User-Agent", Kennung);
        return WerteTokenAus(await FuehreAusAsync(anfrage, "Anmeldung", ct).ConfigureAwait(false), null);
    }

    /// <summary>
    /// Sends the refresh token as JSON. The reply may omit fields, which WerteTokenAus then takes
    /// from the current token.
    /// </summary>
    public async Task<CodexToken> ErneuereAsync(CodexToken token, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(token);
        // A missing or empty refresh token throws NotSignedIn without sending any request.
        if (token.RefreshToken is not { Length: > 0 } refreshToken)
        {
            throw ProviderError.NotSignedIn("Kein Refresh-Token vorhanden — bitte neu anmelden");
        }
        string koerper = JsonSerializer.Serialize(new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["client_id"] = ClientID,
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = refreshToken,
        });
        using HttpRequestMessage anfrage = JsonAnfrage(TokenUrl, koerper);
        return WerteTokenAus(await FuehreAusAsync(anfrage, "Erneuerung", ct).ConfigureAwait(false), token);
    }

    /// <summary>
    /// Builds a CodexToken from a token reply and takes each missing field from bisher when it is
    /// given. For example, a refresh reply with only access_token keeps the old refresh token, id
    /// token, account and plan. Expiry comes from the access token's own exp claim, and account and
    /// plan come from the id token.
    /// </summary>
    internal static CodexToken WerteTokenAus(string json, CodexToken? bisher)
    {
        using JsonDocument dokument = Dokument(json);
        JsonElement wurzel = dokument.RootElement;
        if (wurzel.ValueKind != JsonValueKind.Object)
        {
            throw ProviderError.Decoding("kein JSON-Objekt");
        }
        // Only the access token is required; when bisher is null, a reply without one throws.
        string? zugang = Text(wurzel, "access_token") ?? bisher?.AccessToken;
        if (zugang is not { Length: > 0 })
        {
            throw ProviderError.Decoding("kein access_token in der Antwort");
        }
        string? angemeldetMit = Text(wurzel, "id_token") ?? bisher?.IdToken;
        string? konto = null;
        string? stufe = null;
        if (angemeldetMit != null)
        {
            (konto, stufe) = Kontoangaben(angemeldetMit);
        }
        return new CodexToken(
            zugang,
            Text(wurzel, "refresh_token") ?? bisher?.RefreshToken,
            angemeldetMit,
            Ablauf(zugang) ?? bisher?.ExpiresAt,
            konto ?? bisher?.AccountId,
            stufe ?? bisher?.PlanType);
    }

    /// <summary>
    /// Reads the claims object under the namespaced key and takes account id and plan type from it,
    /// each passed through Sanitize.Line with limits of 80 and 40. Any missing piece or wrong shape
    /// gives null for that value.
    /// </summary>
    public static (string? accountId, string? planType) Kontoangaben(string jwt)
    {
        using JsonDocument? dokument = JwtNutzlast(jwt);
        if (dokument == null)
        {
            return (null, null);
        }
        JsonElement wurzel = dokument.RootElement;
        if (wurzel.ValueKind != JsonValueKind.Object
            || Feld(wurzel, "https://api.openai.com/auth") is not { ValueKind: JsonValueKind.Object } anspruch)
        {
            return (null, null);
        }
        string? roh = Text(anspruch, "chatgpt_account_id");
        string? konto = roh != null ? Sanitize.Line(roh, 80) : null;
        string? stufe = Text(anspruch, "chatgpt_plan_type");
        string? planType;
        if (stufe != null)
        {
            planType = Sanitize.Line(stufe, 40);
        }
        else
        {
            planType = null;
        }
        // Strings that are empty after sanitizing become null, so callers see either a value or
        // null.
        return (konto is { Length: > 0 } ? konto : null,
                planType is { Length: > 0 } ? planType : null);
    }

    /// <summary>
    /// Reads the exp claim as Unix seconds. Anything that is not a positive number in range gives
    /// null rather than an exception.
    /// </summary>
    public static DateTimeOffset? Ablauf(string jwt)
    {
        using JsonDocument? dokument = JwtNutzlast(jwt);
        if (dokument == null)
        {
            return null;
        }
        if (Feld(dokument.RootElement, "exp") is not { ValueKind: JsonValueKind.Number } feld)
        {
            return null;
        }
        long sekunden;
        // An integer exp is taken as is. A fractional one such as 1700000000.5 is truncated to
        // 1700000000, and the upper bound keeps the cast to long in range.
        if (feld.TryGetInt64(out long ganz))
        {
            sekunden = ganz;
        }
        else if (feld.TryGetDouble(out double kommazahl)
                 && double.IsFinite(kommazahl) && kommazahl > 0 && kommazahl < 2.534023008e11)
        {
            sekunden = (long)kommazahl;
        }
        else
        {
            return null;
        }
        if (sekunden <= 0)
        {
            return null;
        }
        // Values beyond the range of DateTimeOffset throw here and also end as null.
        try
        {
            return DateTimeOffset.FromUnixTimeSeconds(sekunden);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the parsed middle part of a three-part token, or null on any format error. The
    /// caller disposes the document.
    /// </summary>
    private static JsonDocument? JwtNutzlast(string jwt)
    {
        if (string.IsNullOrEmpty(jwt))
        {
            return null;
        }
        string[] teile = jwt.Split('.');
        if (teile.Length != 3)
        {
            return null;
        }
        // Converts Base64Url to standard Base64 and restores the padding. A 22-character part has
        // a remainder of 2 and gets "=="; a remainder of 1 can never be valid Base64 and is
        // rejected.
        string base64 = teile[1].Replace('-', '+').Replace('_', '/');
        int rest = base64.Length % 4;
        if (rest == 1)
        {
            return null;
        }
        if (rest > 0)
        {
            base64 += new string('=', 4 - rest);
        }
        byte[] daten;
        try
        {
            daten = Convert.FromBase64String(base64);
        }
        catch (FormatException)
        {
            return null;
        }
        try
        {
            return JsonDocument.Parse(daten, JsonOptionen.Lesen);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Builds a JSON POST carrying the fixed User-Agent; the caller disposes the message.
    /// </summary>
    private HttpRequestMessage JsonAnfrage(Uri ziel, string koerper)
    {
        HttpRequestMessage anfrage = new(HttpMethod.Post, ziel)
        {
            Content = new StringContent(koerper, Encoding.UTF8, "application/json"),
        };
        anfrage.Headers.TryAddWithoutValidation("User-Agent", Kennung);
        return anfrage;
    }

    private async Task<string> SendeJsonAsync(Uri ziel, string koerper, string was, CancellationToken ct)
    {
        using HttpRequestMessage anfrage = JsonAnfrage(ziel, koerper);
        return await FuehreAusAsync(anfrage, was, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the status and body without judging the status, so FrageNachAsync can handle 403 and
    /// 404 itself.
    /// </summary>
    private async Task<(int status, string antwort)> SendeAsync(
        HttpRequestMessage anfrage, CancellationToken ct)
    {
        // The filtered catch must come first because TaskCanceledException derives from
        // OperationCanceledException. Cancellation through ct becomes Abgebrochen, the same
        // exception without ct is the client's timeout and becomes Transient, and connection
        // failures become Network.
        try
        {
            using HttpResponseMessage antwort = await client.SendAsync(anfrage, ct).ConfigureAwait(false);
            string roh = await antwort.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return ((int)antwort.StatusCode, roh);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw ProviderError.Abgebrochen("Die Anmeldung wurde abgebrochen");
        }
        catch (TaskCanceledException)
        {
            throw ProviderError.Transient("Zeitüberschreitung");
        }
        catch (HttpRequestException)
        {
            throw ProviderError.Network("Verbindung fehlgeschlagen");
        }
    }

    /// <summary>
    /// Maps the status for the requests other than polling. 2xx returns the body, 404 says sign-in
    /// by code is not accepted right now, other 4xx reject the sign-in, 5xx count as transient, and
    /// any other code, for example 302, ends as a network error.
    /// </summary>
    private async Task<string> FuehreAusAsync(HttpRequestMessage anfrage, string was, CancellationToken ct)
    {
        (int status, string antwort) = await SendeAsync(anfrage, ct).ConfigureAwait(false);
        if (status is >= 200 and <= 299)
        {
            return antwort;
        }
        if (status == 404)
        {
            throw ProviderError.Unavailable(
                "OpenAI nimmt die Anmeldung per Code gerade nicht an. Bitte später noch einmal versuchen.");
        }
        if (status is >= 400 and <= 499)
        {
            throw ProviderError.Unauthorized(CoreTexte.AnmeldungFehlgeschlagenSatz(was, status));
        }
        if (status is >= 500 and <= 599)
        {
            throw ProviderError.Transient(CoreTexte.OpenAiAntworteteSatz(status));
        }
        throw ProviderError.Network(CoreTexte.OpenAiAntworteteSatz(status));
    }

    /// <summary>
    /// Turns invalid JSON into a Decoding error, so callers only deal with ProviderError.
    /// </summary>
    private static JsonDocument Dokument(string json)
    {
        try
        {
            return JsonDocument.Parse(json, JsonOptionen.Lesen);
        }
        catch (JsonException)
        {
            throw ProviderError.Decoding("kein JSON-Objekt");
        }
    }

    /// <summary>
    /// Null when objekt is not an object or lacks the property. Text also requires a string value,
    /// so a number stored under the key reads as null.
    /// </summary>
    private static JsonElement? Feld(JsonElement objekt, string name) =>
        objekt.ValueKind == JsonValueKind.Object && objekt.TryGetProperty(name, out JsonElement wert)
            ? wert : null;

    private static string? Text(JsonElement objekt, string name) =>
        Feld(objekt, name) is { ValueKind: JsonValueKind.String } feld ? feld.GetString() : null;

    /// <summary>
    /// Cryptographic random bytes encoded as Base64Url; a failing generator becomes Unavailable.
    /// </summary>
    internal static string ZufallUrlSicher(int anzahl)
    {
        try
        {
            return Base64Url(RandomNumberGenerator.GetBytes(anzahl));
        }
        catch (CryptographicException ex)
        {
            throw ProviderError.Unavailable(CoreTexte.SystemLieferteKeinenZufallSatz(ex.Message));
        }
    }

    /// <summary>
    /// Standard Base64 with '+' and '/' replaced by '-' and '_' and the padding trimmed. For
    /// example, 32 bytes give 44 characters with one '=', leaving 43.
    /// </summary>
    internal static string Base64Url(byte[] daten) =>
        Convert.ToBase64String(daten).Replace('+', '-').Replace('/', '_').TrimEnd('=');

    /// <summary>
    /// Percent-encodes the UTF-8 bytes of wert and keeps only the unreserved ASCII characters. "a
    /// b" becomes a%20b and "ü" becomes %C3%BC; a space is written as %20, never '+'.
    /// </summary>
    internal static string Formularkodiert(string wert)
    {
        StringBuilder ergebnis = new(wert.Length);
        foreach (byte stelle in Encoding.UTF8.GetBytes(wert))
        {
            // The cast only matters for bytes below 128, where byte and char values agree.
            char zeichen = (char)stelle;
            if (stelle < 128
                && "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-._~".Contains(zeichen))
            {
                ergebnis.Append(zeichen);
            }
            else
            {
                ergebnis.Append(CultureInfo.InvariantCulture, $"%{stelle:X2}");
            }
        }
        return ergebnis.ToString();
    }
}
