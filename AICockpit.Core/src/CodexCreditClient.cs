using System.Globalization;
using System.Text;
using System.Text.Json;

namespace AICockpit.Core;

/// <summary>
/// Zwei ChatGPT-Endpunkte neben <c>/wham/usage</c>.
///
/// Sie liefern, was die Codex-Protokolle nicht enthalten: das in diesem Monat verbrauchte Geld
/// und die Gutschriften, mit denen ein ausgeschöpftes Limit zurückgesetzt werden kann.
/// Ergänzt <see cref="CodexUsageClient"/>.
/// </summary>
public sealed class CodexCreditClient
{
    public static readonly Uri CreditUsageEventsUrl = new("https://chatgpt.com/backend-api/wham/usage/credit-usage-events");
    public static readonly Uri ResetCreditsUrl = new("https://chatgpt.com/backend-api/wham/rate-limit-reset-credits");

    /// <summary>Spiegelt <see cref="CodexUsageClient.Zeitgrenze"/> — ohne sie hinge ein Abruf an der
    /// 100-Sekunden-Vorgabe des <see cref="HttpClient"/>.</summary>
    public static readonly TimeSpan Zeitgrenze = CodexUsageClient.Zeitgrenze;
    /// <summary>Abstand zwischen zwei Abrufen.</summary>
    public static readonly TimeSpan Takt = TimeSpan.FromMinutes(5);

    private static readonly Lazy<HttpClient> Standard = new(() =>
        SecureSession.CreateNoRedirects(Zeitgrenze));
    private readonly HttpClient _client;
    public string Kennung { get; }
    public CodexCreditClient(HttpClient? client = null, string kennung = "AI-Cockpit/1.0 (Windows)")
    {
        _client = client ?? Standard.Value;
        Kennung = kennung;
    }

    public sealed record Status(decimal? SpentThisMonth, int AvailableResetCredits, DateTimeOffset? NextResetCreditExpiry);

    public sealed record ResetInfo(int Anzahl, DateTimeOffset? Ablauf);

    public async Task<Status?> FetchAsync(string accessToken, string? accountId = null, DateTimeOffset? now = null, CancellationToken ct = default)
    {
        // Beide Abrufe laufen unabhängig; jeder ist durch die Zeitgrenze des Clients begrenzt.
        var spentTask = SpentThisMonthAsync(accessToken, accountId, now, ct);
        // Both requests start before either is awaited, so they run side by side and the total
        // wait is roughly the slower of the two, not their sum.
        var creditsTask = ResetCreditsAsync(accessToken, accountId, ct);
        var spent = await spentTask.ConfigureAwait(false);
        var gutschriften = await creditsTask.ConfigureAwait(false);
        // One failed request does not void the other; null means neither endpoint gave a usable
        // body.
        if (spent is null && gutschriften is null)
        {
            return null;
        }
        // Without readable reset data the count falls back to 0 and the expiry stays null, while
        // the spent amount is still reported.
        return new Status(spent, gutschriften?.Anzahl ?? 0, gutschriften?.Ablauf);
    }

    /// <summary>GET ohne Körperbegrenzung. Kein OK oder ein Fehler liefert
    /// <see langword="null"/>.</summary>
    private async Task<string?> KoerperAsync(Uri url, string accessToken, string? accountId, CancellationToken ct)
    {
        try
        {
            // The same header set as the usage client, so both clients identify themselves and
            // authorize in the same way.
            using var anfrage = HttpJson.Request(url, CodexUsageClient.Kopfzeilen(Kennung, accessToken, accountId));
            using var antwort = await _client.SendAsync(anfrage, ct).ConfigureAwait(false);
            // Only 200 counts; any other status, including other 2xx codes, yields null just like
            // a network error.
            return antwort.StatusCode == System.Net.HttpStatusCode.OK
                ? await antwort.Content.ReadAsStringAsync(ct).ConfigureAwait(false)
                : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException
            or InvalidOperationException or IOException)
        {
            // Timeouts and cancellation end up here as well, so the caller sees null rather than
            // an exception.
            return null;
        }
    }

    /// <summary>Was in diesem Konto im laufenden Monat verbraucht wurde.</summary>
    private async Task<decimal?> SpentThisMonthAsync(string accessToken, string? accountId, DateTimeOffset? now, CancellationToken ct)
    {
        var koerper = await KoerperAsync(CreditUsageEventsUrl, accessToken, accountId, ct).ConfigureAwait(false);
        // Without an explicit time the local clock decides which month is current; tests pass a
        // fixed value.
        return koerper is null ? null : ParseSpent(koerper, now ?? DateTimeOffset.Now);
    }

    private async Task<ResetInfo?> ResetCreditsAsync(string accessToken, string? accountId, CancellationToken ct)
    {
        var koerper = await KoerperAsync(ResetCreditsUrl, accessToken, accountId, ct).ConfigureAwait(false);
        return koerper is null ? null : ParseResetCredits(koerper);
    }

    /// <summary>Summiert <c>credit_amount</c> der Einträge im <c>data</c>-Feld für den Monat von
    /// <paramref name="now"/>.</summary>
    /// <remarks>
    /// Einträge, deren <c>date</c> in einem anderen Monat liegt, zählen nicht; ein Eintrag ohne
    /// lesbares <c>date</c> zählt mit. Eine leere Liste ergibt 0, ein unlesbarer Körper
    /// <see langword="null"/>.
    /// </remarks>
    public static decimal? ParseSpent(string koerper, DateTimeOffset now)
    { try
    {
        using var doc = JsonDocument.Parse(koerper, JsonOptionen.Lesen);
        if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
        // The clone works apart from the disposed document, so the elements read below stay valid
        // on their own.
        var wurzel = doc.RootElement.Clone();
        if (!wurzel.TryGetProperty("data", out var eintraege) || eintraege.ValueKind != JsonValueKind.Array) return null;
        // An empty list is a real answer, nothing spent, and differs from an unreadable body,
        // which gives null.
        if (eintraege.GetArrayLength() == 0) return 0;
        var summe = 0m;
        foreach (var eintrag in eintraege.EnumerateArray())
        {
            if (eintrag.ValueKind != JsonValueKind.Object) continue;
            // Entries without a numeric credit_amount are skipped rather than treated as zero.
            if (Geld(eintrag, "credit_amount") is not { } betrag) continue;
            // The month test compares year and month with the calendar fields of now, in now's
            // offset. An entry dated 2024-05-31 counts only when now lies in May 2024.
            if (Tag(eintrag) is { } tag && (tag.Year != now.Year || tag.Month != now.Month)) continue;
            // Summe clamps instead of throwing, so one huge amount cannot lose the whole result.
            summe = Summe(summe, betrag);
        }
        return summe;
    } catch (JsonException) { return null; }
    }

    /// <summary>
    /// Only the exact form yyyy-MM-dd is accepted; any other form counts as no date, and the entry
    /// then counts for every month.
    /// </summary>
    private static DateOnly? Tag(JsonElement eintrag)
        => eintrag.TryGetProperty("date", out var dt) && dt.ValueKind == JsonValueKind.String
           && DateOnly.TryParseExact(dt.GetString(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var tag)
            ? tag : null;

    /// <summary>Liest <c>available_count</c> und den frühesten Ablauf der verfügbaren Gutschriften.
    /// Nur Gutschriften mit <c>status</c> „available“ zählen. Fehlt <c>available_count</c>, zählt
    /// die Liste. Unlesbar: <see langword="null"/>.</summary>
    public static ResetInfo? ParseResetCredits(string koerper)
    { try
    {
        using var doc = JsonDocument.Parse(koerper, JsonOptionen.Lesen);
        if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
        var wurzel = doc.RootElement.Clone();
        var verfuegbar = new List<JsonElement>();
        if (wurzel.TryGetProperty("credits", out var liste) && liste.ValueKind == JsonValueKind.Array)
        {
            foreach (var gutschrift in liste.EnumerateArray())
            {
                // Entries that are not objects, have no status or carry any other status stay out
                // of both the count and the expiry.
                if (gutschrift.ValueKind == JsonValueKind.Object
                    && gutschrift.TryGetProperty("status", out var lage)
                    && lage.ValueKind == JsonValueKind.String && lage.GetString() == "available")
                {
                    verfuegbar.Add(gutschrift);
                }
            }
        }
        // A numeric available_count from the server wins over the list, even if the two differ;
        // one that does not fit an int falls back to the list length.
        var anzahl = wurzel.TryGetProperty("available_count", out var zaehler)
                     && zaehler.ValueKind == JsonValueKind.Number && zaehler.TryGetInt32(out var n)
            ? n
            : verfuegbar.Count;
        DateTimeOffset? fruehestes = null;
        foreach (var gutschrift in verfuegbar)
        {
            // Expiries that cannot be read are ignored; if none can be read, the expiry is null
            // while the count still stands.
            if (gutschrift.TryGetProperty("expires_at", out var ablauf) && ablauf.ValueKind == JsonValueKind.String
                && Iso8601.Date(ablauf.GetString()) is { } verfall && (fruehestes is null || verfall < fruehestes))
            {
                fruehestes = verfall;
            }
        }
        return new ResetInfo(anzahl, fruehestes);
    } catch (JsonException) { return null; }
    }

    /// <summary>Eine JSON-Zahl als Dezimalzahl — aus dem Rohtext, nicht über Fließkomma. Keine
    /// Zahl oder keine darstellbare Dezimalzahl: <see langword="null"/>.</summary>
    private static decimal? Geld(JsonElement objekt, string name)
        => objekt.TryGetProperty(name, out var wert) && wert.ValueKind == JsonValueKind.Number
           && decimal.TryParse(wert.GetRawText(), NumberStyles.Float, CultureInfo.InvariantCulture, out var betrag)
            ? betrag : null;

    /// <summary>Addiert und bleibt beim Überlauf an der Grenze von <see cref="decimal"/> stehen,
    /// statt zu werfen.</summary>
    private static decimal Summe(decimal a, decimal b)
    {
        try
        {
            // Decimal addition throws OverflowException instead of wrapping around.
            return a + b;
        }
        catch (OverflowException)
        {
            // Overflow needs both values to share a sign, so a positive pair ends at MaxValue and
            // a negative pair at MinValue.
            return a > 0 && b > 0 ? decimal.MaxValue : decimal.MinValue;
        }
    }
}
