using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace AICockpit.Core;

/// <summary>
/// Liest den Kontostand des DeepSeek-Kontos — GET /user/balance, eine einzige Anfrage, der
/// Schlüssel ist die Kennung (<see href="https://api-docs.deepseek.com/api/get-user-balance"/>).
/// Ein Stand statt eines Umfangs: eine Verwendung ist nicht ablesbar, der Kontostand sagt, was
/// bliebe — je Währung ein Eintrag.
/// </summary>
public sealed class DeepSeekClient
{
    public static readonly Uri BalanceUrl = new("https://api.deepseek.com/user/balance");

    private static readonly HttpJson.Messages Meldungen = new(
        "DeepSeek",
        "DeepSeek-Schlüssel ungültig");

    private readonly HttpClient _client;

    public DeepSeekClient(HttpClient? client = null)
    {
        // The default client follows no redirects and gives up after 20 seconds.
        _client = client ?? SecureSession.CreateNoRedirects(TimeSpan.FromSeconds(20));
    }

    /// <summary>
    /// Den Kontostand holen. Ein Stand, der bei der Abfrage schon verbraucht ist, trägt das
    /// als Feststellung mit — die Werte bleiben unangetastet.
    /// </summary>
    public async Task<Stand> StandAsync(string apiKey, DateTimeOffset? now = null, CancellationToken ct = default)
    {
        var request = HttpJson.Request(BalanceUrl, new Dictionary<string, string>
        {
            ["Authorization"] = "Bearer " + apiKey,
            ["Accept"] = "application/json",
        });
        var body = await HttpJson.GetAsync(_client, request, Meldungen, ct).ConfigureAwait(false);
        // The clock can be injected so tests get a fixed FetchedAt; otherwise UTC now is used.
        return ParseStand(body, now ?? DateTimeOffset.UtcNow);
    }

    /// <summary>Eine Teilmenge — DeepSeek nennt die Teile mal, mal auch nicht.</summary>
    private static decimal Teilbetrag(JsonElement eintrag, string name)
    {
        // A missing or null part reads as zero; only a present value that cannot be read aborts
        // the parse.
        if (Feld(eintrag, name) is { ValueKind: not JsonValueKind.Null } n)
        {
            return OpenAIUsageClient.Betrag(n) ?? throw ProviderError.Decoding("unlesbarer Kontostand in der Antwort");
        }
        return 0;
    }

    /// <summary>Die Antwort in einen Stand legen — ohne die Leitung, damit die Schemaprüfung sie erreichen kann.</summary>
    internal static Stand ParseStand(JsonElement root, DateTimeOffset now)
    {
        // Ohne Kontostände liegt meist ein Fehlerrumpf vor — dessen Meldung wird
        // weitergereicht; fehlt sie, bleibt der allgemeine Satz.
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("balance_infos", out var infos)
            || infos.ValueKind != JsonValueKind.Array)
        {
            // The error message is taken only when error is an object with a string message;
            // anything else falls back to the generic text.
            string? meldung = root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("error", out var fehler)
                && fehler.ValueKind == JsonValueKind.Object
                && fehler.TryGetProperty("message", out var m)
                && m.ValueKind == JsonValueKind.String
                    ? m.GetString()
                    : null;
            throw ProviderError.Decoding(meldung ?? "keine Kontostandsdaten in der Antwort");
        }

        var guthaben = new List<Guthaben>();
        foreach (var eintrag in infos.EnumerateArray())
        {
            if (eintrag.ValueKind != JsonValueKind.Object
                || !eintrag.TryGetProperty("currency", out var wd)
                || wd.ValueKind != JsonValueKind.String
                || string.IsNullOrWhiteSpace(wd.GetString()))
            {
                // Entries without a non-blank currency string are skipped silently, so the list
                // may be shorter than the array or empty.
                continue;
            }
            // The total is required: a missing, null or unreadable total aborts the whole parse
            // instead of skipping the entry.
            decimal gesamt = OpenAIUsageClient.Betrag(Feld(eintrag, "total_balance"))
                ?? throw ProviderError.Decoding("unlesbarer Kontostand in der Antwort");
            guthaben.Add(new Guthaben(
                wd.GetString()!.Trim().ToUpperInvariant(),
                gesamt,
                Teilbetrag(eintrag, "granted_balance"),
                Teilbetrag(eintrag, "topped_up_balance")));
        }
        // Only an explicit JSON false marks the account unavailable; a missing field or any other
        // kind counts as available.
        bool verfuegbar = !root.TryGetProperty("is_available", out var zahlbar)
            || zahlbar.ValueKind != JsonValueKind.False;
        return new Stand(verfuegbar, guthaben, now);
    }

    private static JsonElement? Feld(JsonElement objekt, string name)
    {
        return objekt.TryGetProperty(name, out var f) ? f : null;
    }

    /// <param name="Gesamt">Kontostand in dieser Währung — das Rechte der Gleichung.</param>
    /// <param name="Geschenkt">Gutscheinguthaben, das vor dem aufgeladenen gilt.</param>
    /// <param name="Aufgeladen">Bar gekauftes Guthaben.</param>
    public sealed record Guthaben(string Waehrung, decimal Gesamt, decimal Geschenkt, decimal Aufgeladen);

    /// <param name="FetchedAt">Wann gelesen wurde.</param>
    public sealed record Stand(bool Verfuegbar, IReadOnlyList<Guthaben> Guthaben, DateTimeOffset FetchedAt)
    {
        /// <summary>Gleich, wenn die Guthaben Eintrag für Eintrag übereinstimmen.</summary>
        public bool Equals(Stand? other)
        {
            // Records compare lists by reference, so this compares the balances element by element
            // instead.
            return other is not null
                && Verfuegbar == other.Verfuegbar
                && FetchedAt == other.FetchedAt
                && this.Guthaben.SequenceEqual(other.Guthaben);
        }

        public override int GetHashCode()
        {
            // Only the count enters the hash, which keeps it consistent with the element-wise
            // equality; equal lists always have equal counts.
            return HashCode.Combine(Verfuegbar, FetchedAt, this.Guthaben.Count);
        }
    }
}
