using System.Globalization;
using System.Net.Http;
using System.Text.Json;

namespace AICockpit.Core;

/// <summary>
/// Schlüsseldaten von OpenRouter (GET /api/v1/key) — vom Aufrufer mitgegebener API-Schlüssel; kein
/// OAuth, kein Profilordner. Liest das Guthaben des Schlüssels: Gesamt, Tag, Woche, Monat, ein
/// BYOK-Teil, Limit und Rest und wie oft das Limit zurückgesetzt wird, sowie ob es
/// sich um einen Gratis-Schlüssel handelt. "limit" und "limit_remaining" sind null, wenn der Schlüssel
/// unbegrenzt ist.
/// </summary>
public sealed class OpenRouterClient
{
    private readonly HttpClient _client;

    public OpenRouterClient(HttpClient? client = null)
    {
        // Without an injected client, a default one is built with a 20-second timeout and no
        // redirect following.
        _client = client ?? SecureSession.CreateNoRedirects(TimeSpan.FromSeconds(20));
    }

    /// <summary>Fragt das Guthaben des Schlüssels ab.</summary>
    public async Task<Stand> StandAsync(string apiKey, DateTimeOffset? now = null, CancellationToken ct = default)
    {
        var data = await GetAsync(KeyUrl, apiKey, ct).ConfigureAwait(false);
        // The fetch time can be passed in so that the timestamp is predictable in tests; otherwise
        // the current UTC time is used.
        return ParseStand(data, now ?? DateTimeOffset.UtcNow);
    }

    /// <summary>Endpunkt für die Schlüsseldaten.</summary>
    public static readonly Uri KeyUrl = new("https://openrouter.ai/api/v1/key");

    /// <summary>Guthaben-Endpunkt; wird hier nicht abgefragt.</summary>
    public static readonly Uri CreditsUrl = new("https://openrouter.ai/api/v1/credits");

    private static readonly HttpJson.Messages Meldungen = new(
        "OpenRouter",
        "OpenRouter nimmt diesen Schlüssel nicht an — er stammt aus openrouter.ai unter Keys.",
        null,
        "OpenRouter kennt diesen Endpunkt nicht — vermutlich hat sich die Schnittstelle geändert.",
        null,
        null,
        null);

    public sealed record Stand(
        decimal Gesamt, decimal Heute, decimal Woche, decimal Monat,
        decimal? Limit, decimal? Rest, string? ZuruecksetzungsRhythmus, decimal ByokMonat,
        bool Gratisstufe, DateTimeOffset FetchedAt)
    {
        /// <summary>Der Zurücksetzungsrhythmus OpenRouters („daily"/„weekly"/„monthly") als Text.</summary>
        public string? RhythmusText => ZuruecksetzungsRhythmus?.ToLowerInvariant() switch
        {
            "monthly" => "monatlich",
            "weekly" => "wöchentlich",
            "daily" => "täglich",
            { } other => other,
            null => null,
        };

        /// <summary>Das eine Fenster, das die Schlüsselabfrage mitbringt: wieviel vom Limit schon verbraucht
        /// ist. Ohne Limit gibt es kein Fenster. Ohne Datum, weil
        /// OpenRouter zurücksetzt, wenn gebraucht wird, nicht zu einer bestimmten Zeit.</summary>
        public LimitWindow? Fenster
        {
            get
            {
                // Both limit and rest must be present; an unlimited key sends null for both and
                // therefore has no window.
                if (Limit is not { } limit || Rest is not { } rest)
                    return null;
                // A zero or negative limit would divide by zero or give a meaningless share, so no
                // window is reported.
                if (limit <= 0)
                    return null;
                // Share of the limit already spent, in percent: limit 20, rest 5 gives (20 − 5) /
                // 20 × 100 = 75. The decimal division happens before the cast to double, so only
                // the final ratio loses precision.
                var verbraucht = (double)((limit - rest) / limit) * 100;
                // Clamping keeps the percentage in 0–100 even when the rest is above the limit or
                // below zero.
                return new LimitWindow("Guthaben des Schlüssels", Math.Clamp(verbraucht, 0, 100));
            }
        }
    }

    internal static Stand ParseStand(JsonElement root, DateTimeOffset now)
    {
        // A response without a "data" object is treated as a decoding failure; the provider's own
        // error message is used when one is present.
        if (Objekt(root, "data") is not { } d)
        {
            var nachricht = Objekt(root, "error") is { } err ? Text(err, "message") : null;
            throw ProviderError.Decoding(nachricht ?? "keine Schlüsseldaten in der Antwort");
        }

        var limit = OptionaleZahl(Feld(d, "limit"));
        var rest = OptionaleZahl(Feld(d, "limit_remaining"));
        // Missing or unreadable usage amounts become 0, while limit and rest stay null so that
        // "unlimited" can still be told apart.
        return new Stand(
            OpenAIUsageClient.Betrag(Feld(d, "usage")) ?? 0,
            OpenAIUsageClient.Betrag(Feld(d, "usage_daily")) ?? 0,
            OpenAIUsageClient.Betrag(Feld(d, "usage_weekly")) ?? 0,
            OpenAIUsageClient.Betrag(Feld(d, "usage_monthly")) ?? 0,
            limit, rest, Text(d, "limit_reset"),
            OpenAIUsageClient.Betrag(Feld(d, "byok_usage_monthly")) ?? 0,
            Feld(d, "is_free_tier") is { ValueKind: JsonValueKind.True },
            now);
    }

    /// <summary>Eine Zahl, die OpenRouter als Zahl oder als Text schicken kann — oder nicht schickt.
    /// null heißt: es gibt kein Limit.</summary>
    internal static decimal? OptionaleZahl(JsonElement? value)
    {
        if (value is not { } v)
            return null;
        // Numbers are parsed from their raw text rather than converted directly, so strings and
        // numbers go through the same invariant-culture parse; any other kind, including JSON
        // null, gives null.
        var roh = v.ValueKind == JsonValueKind.String ? v.GetString() : v.ValueKind == JsonValueKind.Number ? v.GetRawText() : null;
        // A string that does not parse also gives null, which callers read as "no limit".
        return roh is not null && decimal.TryParse(roh, NumberStyles.Float, CultureInfo.InvariantCulture, out var zahl) ? zahl : null;
    }

    private Task<JsonElement> GetAsync(Uri url, string apiKey, CancellationToken ct)
    {
        var request = HttpJson.Request(url, new Dictionary<string, string>
        {
            ["Authorization"] = "Bearer " + apiKey,
            ["Content-Type"] = "application/json",
        });
        return HttpJson.GetAsync(_client, request, Meldungen, ct);
    }

    /// <summary>
    /// Lookups on a non-object element return null instead of throwing, so nested accessors never
    /// fail on unexpected shapes.
    /// </summary>
    private static JsonElement? Feld(JsonElement objekt, string name)
        => objekt.ValueKind == JsonValueKind.Object && objekt.TryGetProperty(name, out var v) ? v : null;

    private static JsonElement? Objekt(JsonElement objekt, string name)
        => Feld(objekt, name) is { ValueKind: JsonValueKind.Object } o ? o : null;

    private static string? Text(JsonElement objekt, string name)
        => Feld(objekt, name) is { ValueKind: JsonValueKind.String } t ? t.GetString() : null;
}
