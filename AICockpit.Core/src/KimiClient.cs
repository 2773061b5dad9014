using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AICockpit.Core;

/// <summary>Kimi-Live-Abruf: das Kimi-Kontingent im Coding-Abo und das Konsolen-Guthaben.</summary>
public sealed class KimiClient
{
    /// <summary>
    /// Shared by every request; the caller keeps ownership of a client passed in.
    /// </summary>
    private readonly HttpClient _client;

    /// <summary>
    /// Ohne übergebenen Client wird einer über
    /// <see cref="SecureSession.CreateNoRedirects"/> mit 20 Sekunden Zeitlimit erzeugt.
    /// </summary>
    public KimiClient(HttpClient? client = null) => _client = client ?? SecureSession.CreateNoRedirects(TimeSpan.FromSeconds(20));

    /// <summary>Der Konsolen-Host einer Region.</summary>
    public static string ApiHost(Region region) => region == Region.China
        ? "https://api.moonshot.cn"
        : "https://api.moonshot.ai";

    /// <summary>Die Anzeige-Bezeichnung einer Region in der Konsolenzeile.</summary>
    public static string Label(Region region) => region == Region.China
        ? "China (platform.kimi.com)"
        : "International (platform.kimi.ai)";

    /// <summary>
    /// `GET {host}/v1/users/me/balance`. Verfügbares Guthaben, Gutschein (Voucher) und
    /// Bargeld; die Währung folgt der Region.
    /// </summary>
    public async Task<Balance> BalanceAsync(string apiKey, Region region = Region.International,
        DateTimeOffset? now = null, CancellationToken ct = default)
    {
        var url = new Uri(ApiHost(region) + "/v1/users/me/balance");
        // The subject names the service in the error texts, so console and coding failures can be
        // told apart.
        var root = await GetAsync(url, apiKey, "Kimi", ct).ConfigureAwait(false);
        return ParseBalance(root, now ?? DateTimeOffset.UtcNow, region);
    }

    internal static Balance ParseBalance(JsonElement root, DateTimeOffset now,
        Region region = Region.International)
    {
        // Ohne `data` gibt es kein Guthaben: die Fehlermeldung des Dienstes wird weitergereicht.
        var data = Objekt(root, "data") ?? throw ProviderError.Decoding(
            Text(Objekt(root, "error") ?? default, "message") ?? "keine Kontostandsdaten in der Antwort");
        // Missing or unparseable amounts become 0, so a partial answer still yields a Balance.
        return new Balance(
            Available: OpenAIUsageClient.Betrag(Feld(data, "available_balance")) ?? 0,
            Voucher: OpenAIUsageClient.Betrag(Feld(data, "voucher_balance")) ?? 0,
            Cash: OpenAIUsageClient.Betrag(Feld(data, "cash_balance")) ?? 0,
            FetchedAt: now,
            Currency: Waehrung(region));
    }

    /// <summary>Die Währung einer Region: Moonshot liefert kein Feld dafür.</summary>
    public static string Waehrung(Region region) => region == Region.China ? "CNY" : "USD";

    /// <summary>
    /// `GET https://api.kimi.com/coding/v1/usages` – das Kimi-Kontingent der
    /// Coding-Modelle. Anderer Host und anderes Kennwort als das Konsolen-Guthaben.
    /// </summary>
    public async Task<CodingQuota> CodingQuotaAsync(string accessToken, CancellationToken ct = default)
    {
        var url = new Uri("https://api.kimi.com/coding/v1/usages");
        return ParseCodingQuota(await GetAsync(url, accessToken, "Kimi-Coding", ct).ConfigureAwait(false));
    }

    internal static CodingQuota ParseCodingQuota(JsonElement root)
    {
        // Die Antwort steht in `data` oder auf oberster Ebene; `remaining` fällt auf `limit` zurück.
        var data = Objekt(root, "data") ?? root;
        // Only the first array element is used, and only if it is an object; otherwise session is
        // tried, then the data object itself.
        var fenster = ErstesElement(data, "windows") ?? Objekt(data, "session") ?? data;
        // Without a usable limit there is no quota to report, so a missing or non-numeric limit
        // fails instead of defaulting to zero.
        if (Zahl(Feld(fenster, "limit")) is not { } limit)
            throw ProviderError.Decoding("kein Kontingent in der Antwort");
        // A missing remaining count is read as nothing used, so UsedPercent comes out 0.
        var remaining = Zahl(Feld(fenster, "remaining")) ?? limit;

        // Rückstellung als Unix-Zeit in Sekunden oder Millisekunden, sonst als ISO-8601-Text.
        DateTimeOffset? resets = null;
        // The camelCase name wins when both spellings are present, even if its value is unusable.
        var rueck = Feld(fenster, "resetTime") is { } rt ? rt : Feld(fenster, "reset_time");
        // A number is taken as Unix time; values above 1e11 are read as milliseconds, so
        // 1700000000000 becomes 1700000000 seconds. A non-finite number falls through to the text
        // branch, which only matches strings, so ResetsAt stays null.
        if (Zahl(rueck) is { } unix && double.IsFinite(unix))
            resets = DateTimeOffset.UnixEpoch.AddSeconds(unix > 1e11 ? unix / 1000 : unix);
        else if (rueck is { ValueKind: JsonValueKind.String } t)
            resets = CodexLogParser.ParseTimestamp(t.GetString());

        return new CodingQuota(limit, remaining, resets);
    }

    /// <remarks>
    /// Die Fehlermeldungen tragen den Namen des abgerufenen Dienstes.
    /// </remarks>
    private Task<JsonElement> GetAsync(Uri url, string bearer, string subject, CancellationToken ct)
    {
        // The same bearer header serves both the console key and the coding access token.
        var request = HttpJson.Request(url, new Dictionary<string, string>
        {
            ["Authorization"] = "Bearer " + bearer,
            ["Content-Type"] = "application/json",
        });
        return HttpJson.GetAsync(_client, request,
            new HttpJson.Messages(subject, CoreTexte.KimiSchluesselPasstNicht(subject), null, null, null, CoreTexte.KimiSchluesselPasstNichtSatz(subject)), ct);
    }

    /// <summary>
    /// Der Wert eines JSON-Zahl- oder Textfelds als Zahl: zuerst als <c>decimal</c>
    /// gelesen, sonst als <c>double</c>.
    /// </summary>
    private static double? Zahl(JsonElement? value)
    {
        if (value is not { } wert) return null;
        var text = wert.ValueKind switch
        {
            JsonValueKind.String => wert.GetString(),
            JsonValueKind.Number => wert.GetRawText(),
            _ => null,
        };
        // Null, empty or whitespace text yields null rather than zero, so callers can tell a
        // missing value from a real 0.
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Decimal is tried first so plain values keep their exact digits; exponent forms outside
        // decimal's range still parse as double.
        if (decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var exakt))
            return (double)exakt;
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var gleit) ? gleit : null;
    }

    private static JsonElement? Feld(JsonElement objekt, string name) =>
        objekt.ValueKind == JsonValueKind.Object && objekt.TryGetProperty(name, out var wert) ? wert : null;

    private static JsonElement? Objekt(JsonElement objekt, string name) =>
        Feld(objekt, name) is { ValueKind: JsonValueKind.Object } o ? o : null;

    private static string? Text(JsonElement objekt, string name) =>
        Feld(objekt, name) is { ValueKind: JsonValueKind.String } t ? t.GetString() : null;

    /// <summary>Das erste Element eines Array-Felds, sofern es ein Objekt ist.</summary>
    private static JsonElement? ErstesElement(JsonElement objekt, string name)
    {
        if (Feld(objekt, name) is not { ValueKind: JsonValueKind.Array } liste) return null;
        // The loop returns on its first pass; an empty array reaches the null below.
        foreach (var element in liste.EnumerateArray())
            return element.ValueKind == JsonValueKind.Object ? element : null;
        return null;
    }

    /// <summary>
    /// `REGION`-Wahl: International (`api.moonshot.ai`) oder China (`.cn`) – Moonshot
    /// hält zwei getrennte Konten.
    /// </summary>
    public enum Region
    {
        /// <summary>Moonshot International, <c>api.moonshot.ai</c>.</summary>
        International,

        /// <summary>Moonshot China, <c>api.moonshot.cn</c>.</summary>
        China,
    }

    /// <summary>Das Konsolen-Guthaben am <paramref name="FetchedAt"/> in seiner Währung.</summary>
    public sealed record Balance(decimal Available, decimal Voucher, decimal Cash,
        DateTimeOffset FetchedAt, string Currency = "USD");

    /// <summary>
    /// Das Kimi-Kontingent eines Fensters: <see cref="Limit"/> Einheiten,
    /// <see cref="Remaining"/> davon frei, zu <see cref="ResetsAt"/> erneuert
    /// (<c>null</c>, wenn der Dienst keine Rückstellung mitschickt).
    /// </summary>
    public sealed record CodingQuota(double Limit, double Remaining, DateTimeOffset? ResetsAt)
    {
        /// <summary>Verbrauch in Prozent, auf 0 bis 100 begrenzt.</summary>
        public double UsedPercent => Limit > 0
            ? Math.Max(0, Math.Min(100, (Limit - Remaining) / Limit * 100))
            : 0;
    }
}
