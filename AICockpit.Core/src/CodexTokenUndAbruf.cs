using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using AICockpit.Core.Abstractions;

namespace AICockpit.Core;

/// <summary>Der in der Anmeldeablage gehaltene Codex-OAuth-Satz.</summary>
/// <remarks>
/// <b>Die Textdarstellung enthält keine Tokens, damit sie nicht in Logs landen.</b>
/// </remarks>
public sealed class CodexToken : IEquatable<CodexToken>
{
    public CodexToken(
        string accessToken,
        string? refreshToken = null,
        string? idToken = null,
        DateTimeOffset? expiresAt = null,
        string? accountId = null,
        string? planType = null)
    {
        AccessToken = accessToken;
        RefreshToken = refreshToken;
        IdToken = idToken;
        ExpiresAt = expiresAt;
        AccountId = accountId;
        PlanType = planType;
    }

    [JsonPropertyName("accessToken")]
    public string AccessToken { get; set; }

    [JsonPropertyName("refreshToken")]
    public string? RefreshToken { get; set; }

    [JsonPropertyName("idToken")]
    public string? IdToken { get; set; }

    [JsonPropertyName("expiresAt")]
    [JsonConverter(typeof(UnixMillisekundenKonverter))]
    public DateTimeOffset? ExpiresAt { get; set; }

    [JsonPropertyName("accountId")]
    public string? AccountId { get; set; }

    [JsonPropertyName("planType")]
    public string? PlanType { get; set; }

    /// <summary>Ob das Zugangstoken abgelaufen ist oder in weniger als fünf Minuten abläuft.</summary>
    /// <remarks>
    /// Ohne Ablaufangabe gilt es als nicht abgelaufen.
    /// </remarks>
    [JsonIgnore]
    public bool IsExpired => IstAbgelaufen(DateTimeOffset.UtcNow);

    /// <inheritdoc cref="IsExpired"/>
    public bool IstAbgelaufen(DateTimeOffset jetzt)
    {
        // An expiry of 12:00 counts as expired from 11:55 on. Without an expiry the token never
        // counts as expired.
        return ExpiresAt is { } ablauf && jetzt >= ablauf - TimeSpan.FromMinutes(5);
    }

    /// <summary>Der Satz, wie er in der Ablage liegt: ohne das ID-Token.</summary>
    public CodexToken FuerDieAblage()
    {
        // The ID token is dropped here, so a token read back from the store is not Equal to the
        // one written if that one carried an ID token.
        return new CodexToken(AccessToken, RefreshToken, null, ExpiresAt, AccountId, PlanType);
    }

    public bool Equals(CodexToken? other)
    {
        return other != null
            && string.Equals(AccessToken, other.AccessToken, StringComparison.Ordinal)
            && string.Equals(RefreshToken, other.RefreshToken, StringComparison.Ordinal)
            && string.Equals(IdToken, other.IdToken, StringComparison.Ordinal)
            && ExpiresAt == other.ExpiresAt
            && string.Equals(AccountId, other.AccountId, StringComparison.Ordinal)
            && string.Equals(PlanType, other.PlanType, StringComparison.Ordinal);
    }

    public override bool Equals(object? obj) => Equals(obj as CodexToken);

    /// <summary>
    /// Hashes the same six fields Equals compares, so equal tokens hash alike.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(AccessToken, RefreshToken, IdToken, ExpiresAt, AccountId, PlanType);

    /// <summary>
    /// The fixed text keeps tokens out of logs and string interpolation.
    /// </summary>
    public override string ToString() => "CodexToken";
}

/// <summary>Das Ergebnis des Blicks in die Anmeldeablage.</summary>
/// <remarks>
/// Vier Fälle: kein Satz, ein unlesbarer oder unbrauchbarer Satz, ein abgewiesenes Lesen und ein
/// brauchbarer Satz. Die App-Schicht trifft ihre Wahl über den Mustervergleich.
/// </remarks>
public abstract record CodexTokenLookup
{
    private CodexTokenLookup()
    {
    }

    /// <summary>Es gibt keinen gespeicherten Codex-Satz.</summary>
    public sealed record Missing : CodexTokenLookup;

    /// <summary>Der gespeicherte Satz ist nicht lesbar oder unbrauchbar.</summary>
    public sealed record Unreadable : CodexTokenLookup;

    /// <summary>Die Ablage hat das Lesen abgewiesen.</summary>
    public sealed record Denied(string Reason) : CodexTokenLookup;

    /// <summary>Ein brauchbarer Satz.</summary>
    public sealed record Tokens(CodexToken Value) : CodexTokenLookup;
}

/// <summary>
/// Ablage des Codex-Satzes unter dem Konto codex-oauth — eine Schicht über
/// <see cref="ICredentialStore"/>.
/// </summary>
public static class CodexAblage
{
    /// <summary>Der Satz mit seinem Ablageergebnis.</summary>
    public static CodexTokenLookup InspectCodexToken(this ICredentialStore ablage, string account = "codex-oauth")
    {
        ArgumentNullException.ThrowIfNull(ablage);
        switch (ablage.Inspect(account))
        {
            case CredentialLookup.Missing:
                return new CodexTokenLookup.Missing();
            case CredentialLookup.Denied denied:
                return new CodexTokenLookup.Denied(denied.Reason);
            case CredentialLookup.Found found:
                try
                {
                    CodexToken? token = JsonSerializer.Deserialize<CodexToken>(found.Data);
                    // A JSON null or an empty access token is treated as unreadable rather than as
                    // a usable token.
                    return token is { AccessToken.Length: > 0 }
                        ? new CodexTokenLookup.Tokens(token)
                        : new CodexTokenLookup.Unreadable();
                }
                catch (JsonException)
                {
                    return new CodexTokenLookup.Unreadable();
                }

            // Any other lookup result is treated as unreadable.
            default:
                return new CodexTokenLookup.Unreadable();
        }
    }

    /// <summary>Der Satz oder <c>null</c>.</summary>
    public static CodexToken? ReadCodexToken(this ICredentialStore ablage, string account = "codex-oauth")
        => (ablage.InspectCodexToken(account) as CodexTokenLookup.Tokens)?.Value;

    /// <summary>Den Satz schreiben; ohne das ID-Token.</summary>
    public static bool WriteCodexToken(this ICredentialStore ablage, CodexToken token, string account = "codex-oauth")
    {
        ArgumentNullException.ThrowIfNull(ablage);
        ArgumentNullException.ThrowIfNull(token);
        try
        {
            // Only serialization failures map to false. Exceptions from Write itself are passed
            // on.
            return ablage.Write(JsonSerializer.SerializeToUtf8Bytes(token.FuerDieAblage()), account);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>Den Eintrag löschen.</summary>
    public static bool DeleteCodexToken(this ICredentialStore ablage, string account = "codex-oauth")
    {
        ArgumentNullException.ThrowIfNull(ablage);
        return ablage.Delete(account);
    }
}

/// <summary>
/// Der Abruf der ChatGPT-Nutzungsfenster am Datenendpunkt.
/// </summary>
public sealed class CodexUsageClient
{
    /// <summary>Der Nutzungsendpunkt.</summary>
    public static readonly Uri UsageUrl = new("https://chatgpt.com/backend-api/wham/usage");

    /// <summary>Die Zeitgrenze des geteilten Clients.</summary>
    public static readonly TimeSpan Zeitgrenze = TimeSpan.FromSeconds(20);

    /// <summary>Der Standardwert der User-Agent-Kopfzeile.</summary>
    public const string StandardKennung = "AI-Cockpit/1.0 (Windows)";

    /// <summary>
    /// This client is created on first use and shared by every instance built without its own
    /// client.
    /// </summary>
    private static readonly Lazy<HttpClient> Standard = new(() => SecureSession.CreateNoRedirects(Zeitgrenze));

    private readonly HttpClient _client;

    /// <summary>Die Kennung der Kopfzeile.</summary>
    public string Kennung { get; }

    /// <summary>Ohne eigenen Client wird der geteilte verwendet.</summary>
    public CodexUsageClient(HttpClient? client = null, string kennung = StandardKennung)
    {
        // A caller-supplied client is used as is, and its timeout and redirect behavior apply.
        _client = client ?? Standard.Value;
        Kennung = kennung;
    }

    /// <summary>Die Kopfzeilen einer Anfrage.</summary>
    internal static IReadOnlyDictionary<string, string> Kopfzeilen(string kennung, string accessToken, string? accountId)
    {
        // Names are compared ordinally, so each header name appears once exactly as written.
        var zeilen = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Authorization"] = "Bearer " + accessToken,
            ["User-Agent"] = kennung,
        };
        // A null or empty account id sends no ChatGPT-Account-Id header at all.
        if (!string.IsNullOrEmpty(accountId))
        {
            zeilen["ChatGPT-Account-Id"] = accountId;
        }

        return zeilen;
    }

    /// <summary>
    /// Die Fenster am Datenendpunkt, in einem einzigen Aufruf.
    /// </summary>
    public async Task<CodexLimits> FetchAsync(string accessToken, string? accountId = null, DateTimeOffset? now = null, CancellationToken ct = default)
    {
        using var anfrage = HttpJson.Request(UsageUrl, Kopfzeilen(Kennung, accessToken, accountId));
        HttpResponseMessage antwort;
        string koerper;
        try
        {
            antwort = await _client.SendAsync(anfrage, ct).ConfigureAwait(false);
            koerper = await antwort.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw ProviderError.Abgebrochen("Der Abruf wurde abgebrochen");
        }
        catch (TaskCanceledException)
        {
            throw ProviderError.Transient("Zeitüberschreitung");
        }
        catch (HttpRequestException)
        {
            throw ProviderError.Network("Verbindung fehlgeschlagen");
        }

        // The response is disposed on every path, including the status codes that throw.
        using (antwort)
        {
            switch ((int)antwort.StatusCode)
            {
                case 200:
                    return Parse(koerper, now ?? DateTimeOffset.UtcNow);
                case 401:
                case 403:
                    throw ProviderError.Unauthorized("ChatGPT-Anmeldung abgelaufen — bitte neu anmelden");
                case 429:
                    throw ProviderError.RateLimited(CoreTexte.DrosseltGeradeSatz("ChatGPT"), HttpJson.RetryAfter(antwort));
                default:
                    var code = (int)antwort.StatusCode;
                    // Only 5xx counts as transient. Every other unexpected code, including
                    // redirects the client does not follow, is reported as a network error.
                    throw code is >= 500 and <= 599
                        ? ProviderError.Transient(CoreTexte.AntworteteMitHttpSatz("ChatGPT", code))
                        : ProviderError.Network(CoreTexte.AntworteteMitHttpSatz("ChatGPT", code));
            }
        }
    }

    /// <summary>Die Antwort abbilden: aus jedem vorhandenen Fenster ein Eintrag.</summary>
    /// <remarks>
    /// Ein Fenster ohne Prozentwert entfällt, das andere trägt. Ist weder das fünf-Stunden- noch das
    /// Wochenfenster vorhanden, ist das ein Dekodierfehler.
    /// </remarks>
    internal static CodexLimits Parse(string koerper, DateTimeOffset now)
    {
        JsonElement wurzel;
        try
        {
            using var dokument = JsonDocument.Parse(koerper, JsonOptionen.Lesen);
            if (dokument.RootElement.ValueKind != JsonValueKind.Object)
            {
                throw new JsonException();
            }

            // The element is cloned because the document is disposed when this block ends, and its
            // elements cannot be used after that.
            wurzel = dokument.RootElement.Clone();
        }
        catch (JsonException)
        {
            throw ProviderError.Decoding("kein JSON-Objekt");
        }

        var fenster = new List<LimitWindow>();
        if (Objekt(wurzel, "rate_limit") is { } ratenlimit)
        {
            foreach (var schluessel in new[] { "primary_window", "secondary_window" })
            {
                // A window without a finite used_percent yields null and is skipped, so the other
                // window can still carry the result.
                if (Objekt(ratenlimit, schluessel) is { } roh && FensterAus(roh) is { } erkannt)
                {
                    fenster.Add(erkannt);
                }
            }
        }

        // Only windows of exactly 300 or 10080 minutes are kept. Windows of other lengths, or
        // without limit_window_seconds, are parsed but dropped. If two windows share a length, the
        // first one in key order wins.
        var fuenfStunden = fenster.FirstOrDefault(f => f.WindowMinutes == Zeitmarke.FuenfStunden);
        var woche = fenster.FirstOrDefault(f => f.WindowMinutes == Zeitmarke.SiebenTage);

        // Plan and balance are only taken when they are JSON strings. Numbers or other kinds are
        // ignored and stay null.
        string? plan = Text(wurzel, "plan_type") is { } p ? Sanitize.Line(p, 40) : null;
        string? guthaben = null;
        if (Objekt(wurzel, "credits") is { } guthabenKnoten
            && Text(guthabenKnoten, "balance") is { } stand)
        {
            guthaben = Sanitize.Line(stand, 40);
        }

        var ergebnis = new CodexLimits(fuenfStunden, woche, plan, guthaben, now, CodexSource.AppServer);
        // A body with neither known window is a decoding error even when plan or credits are
        // present. One known window is enough.
        if (ergebnis.FiveHour is null && ergebnis.Weekly is null)
        {
            throw ProviderError.Decoding("keine bekannten Fenster in der Antwort");
        }

        return ergebnis;
    }

    /// <summary>Ein Fenster aus der Antwort; ohne Prozentwert <c>null</c>.</summary>
    internal static LimitWindow? FensterAus(JsonElement roh)
    {
        if (Zahl(Feld(roh, "used_percent")) is not { } prozent)
        {
            return null;
        }

        int? anzahlMinuten = Zahl(Feld(roh, "limit_window_seconds")) is { } sekunden
            ? MinutenAus(sekunden)
            : null;

        return new LimitWindow(
            CodexLogParser.Label(anzahlMinuten),
            prozent,
            Unixsekunden(Feld(roh, "reset_at")),
            anzahlMinuten);
    }

    /// <summary>Sekunden in Minuten, aufgerundet und bei 366 Tagen gedeckelt; nicht endliche oder nicht positive Werte sind <c>null</c>.</summary>
    internal static int? MinutenAus(double sekunden)
    {
        if (!double.IsFinite(sekunden) || sekunden <= 0)
        {
            return null;
        }

        // The seconds are capped at 366 days (31622400) and rounded up to whole minutes: 18000 s
        // gives (18000 + 59) / 60 = 300, 604800 s gives 10080, and 90 s gives 2. The cap keeps the
        // int cast in range.
        return (int)((Math.Min(sekunden, 31622400d) + 59) / 60);
    }

    /// <summary>Unix-Zeit in Sekunden; Werte außerhalb des darstellbaren Bereichs sind <c>null</c>.</summary>
    internal static DateTimeOffset? Unixsekunden(JsonElement? knoten)
    {
        if (knoten is not { ValueKind: JsonValueKind.Number } wert)
        {
            return null;
        }

        if (wert.TryGetInt64(out var ganz))
        {
            // These bounds are the Unix seconds of DateTimeOffset.MinValue and MaxValue.
            // FromUnixTimeSeconds throws outside them, so out-of-range values become null instead.
            if (ganz < -62135596800L || ganz > 253402300799L)
            {
                return null;
            }

            return DateTimeOffset.FromUnixTimeSeconds(ganz);
        }

        // Only reached for numbers that don't fit an Int64, such as fractional or very large ones.
        // They get the same range check before AddSeconds, which would otherwise throw.
        if (!wert.TryGetDouble(out var kommazahl) || !double.IsFinite(kommazahl)
            || kommazahl < -62135596800d || kommazahl > 253402300799d)
        {
            return null;
        }

        return DateTimeOffset.UnixEpoch.AddSeconds(kommazahl);
    }

    /// <summary>Ein endlicher Zahlenwert aus dem Knoten; alle anderen Arten sind <c>null</c>.</summary>
    internal static double? Zahl(JsonElement? knoten)
    {
        // NaN and infinity are rejected together with non-number kinds.
        return knoten is { ValueKind: JsonValueKind.Number } wert && wert.TryGetDouble(out var zahl) && double.IsFinite(zahl)
            ? zahl
            : null;
    }

    private static JsonElement? Feld(JsonElement objekt, string name)
    {
        // A non-object parent yields null instead of throwing from TryGetProperty.
        return objekt.ValueKind == JsonValueKind.Object && objekt.TryGetProperty(name, out var wert) ? wert : null;
    }

    private static JsonElement? Objekt(JsonElement objekt, string name)
    {
        return Feld(objekt, name) is { ValueKind: JsonValueKind.Object } wert ? wert : null;
    }

    private static string? Text(JsonElement objekt, string name)
    {
        return Feld(objekt, name) is { ValueKind: JsonValueKind.String } wert ? wert.GetString() : null;
    }
}
