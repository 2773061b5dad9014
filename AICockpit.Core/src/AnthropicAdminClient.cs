/*
 * Fetches the organisation's daily cost report from the Anthropic admin API and folds it into
 * today, month and all-time totals. FetchAsync requests the pages one after another, following the
 * next_page cursor, and keeps each raw JSON page. Zusammenfassen, which does no I/O, then turns
 * those pages into day sums, per-description cost lines and a sorted history. The JSON helpers at
 * the end read fields leniently: a missing or mistyped value becomes null, an empty list or zero
 * rather than an exception.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace AICockpit.Core;

/// <summary>Der Anthropic-Admin-Abruf: der Kostenbericht der Organisation, Tag für Tag.</summary>
public sealed class AnthropicAdminClient(HttpClient? client = null)
{
    public static readonly Uri CostReportUrl = new("https://api.anthropic.com/v1/organizations/cost_report");

    /// <summary>
    /// Without an injected client, one with a 25-second timeout is created; an injected client is
    /// used unchanged.
    /// </summary>
    private readonly HttpClient _client = client ?? SecureSession.CreateNoRedirects(TimeSpan.FromSeconds(25));

    private static readonly HttpJson.Messages Meldungen = new(
        "Anthropic",
        "Anthropic-Admin-Schlüssel ungültig",
        "Der Schlüssel darf keine Kostendaten lesen — es braucht einen Admin-Schlüssel aus der Claude-Konsole",
        "Anthropic bietet diesen Kostenbericht für dieses Konto nicht an");

    /// <summary>
    /// now defaults to the local clock and is also handed to Zusammenfassen as its reference time.
    /// </summary>
    public async Task<AnthropicCosts> FetchAsync(string adminKey, DateTimeOffset? now = null,
        CancellationToken ct = default)
    {
        DateTimeOffset jetzt = now ?? DateTimeOffset.Now;
        // Costs are requested from three years back. With up to 31 daily buckets per page, that is
        // about 1096 / 31 ≈ 36 pages, which stays below the cap of 45 requests.
        DateTimeOffset earliest = jetzt.AddYears(-3);
        var seiten = new List<JsonElement>();
        string? page = null;
        int pages = 0;
        do
        {
            var query = new List<string>
            {
                "starting_at=" + Uri.EscapeDataString(earliest.ToUniversalTime()
                    .ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)),
                "bucket_width=1d",
                "limit=31",
                // Only grouped by description does each result name what it was spent on.
                "group_by[]=description",
            };
            if (page != null) query.Add("page=" + Uri.EscapeDataString(page!));

            var url = new Uri(CostReportUrl.AbsoluteUri + "?" + string.Join("&", query));
            JsonElement seite = await GetAsync(url, adminKey, ct).ConfigureAwait(false);
            seiten.Add(seite);
            // The loop ends when has_more is anything other than JSON true, or when next_page is
            // missing or is not a string.
            page = Feld(seite, "has_more") is { ValueKind: JsonValueKind.True }
                ? Text(seite, "next_page") : null;
            pages++;
        } while (page != null && pages < 45);

        return Zusammenfassen(seiten, jetzt);
    }

    private Task<JsonElement> GetAsync(Uri url, string adminKey, CancellationToken ct)
    {
        HttpRequestMessage request = HttpJson.Request(url, new Dictionary<string, string>
        {
            ["x-api-key"] = adminKey,
            ["anthropic-version"] = "2023-06-01",
        });
        return HttpJson.GetAsync(_client, request, Meldungen, ct);
    }

    /// <summary>Zusammenfassung reiner Eingabedaten.</summary>
    internal static AnthropicCosts Zusammenfassen(
        IEnumerable<JsonElement> seiten, DateTimeOffset jetzt)
    {
        // Day and month boundaries are built in local time with the offset of now. For a now in
        // mid-March, month start is local 1 March 00:00.
        DateTimeOffset jetztOrt = jetzt.ToLocalTime();
        var monatsbeginn = new DateTimeOffset(jetztOrt.Year, jetztOrt.Month, 1, 0, 0, 0, jetztOrt.Offset);
        var tagDesJetzt = new DateTimeOffset(jetztOrt.Date, jetztOrt.Offset);

        var tagessummen = new Dictionary<DateTimeOffset, decimal>();
        var zeilenMonat = new Dictionary<string, decimal>(StringComparer.Ordinal);
        var zeilenInsgesamt = new Dictionary<string, decimal>(StringComparer.Ordinal);
        string? waehrung = null;

        foreach (JsonElement seite in seiten)
        {
            foreach (JsonElement eintrag in Liste(seite, "data"))
            {
                DateTimeOffset start = Datum(Feld(eintrag, "starting_at")) ?? DateTimeOffset.MinValue;
                DateTimeOffset tagOrt = start.ToLocalTime();
                // Each bucket is keyed by local midnight of its day, so buckets that map to the
                // same local day are merged into one sum.
                var tag = new DateTimeOffset(tagOrt.Date, tagOrt.Offset);
                foreach (JsonElement zeile in Liste(eintrag, "results"))
                {
                    decimal dollar = Dollar(Feld(zeile, "amount"));
                    // Every result row adds to its day's sum. Amounts arrive in cents, so "1250"
                    // becomes 12.50.
                    tagessummen[tag] = tagessummen.TryGetValue(tag, out decimal s) ? s + dollar : dollar;
                    // The first currency string seen, upper-cased, names the whole report. Rows
                    // without one leave it open, and USD is used if no row has one.
                    if (waehrung is null && Text(zeile, "currency") is { } cur) waehrung = cur.ToUpperInvariant();

                    // Die Zeile sagt meist, was verbraucht wurde — ein Modell, ein Arbeitsbereich —
                    // und manchmal nur "Tokens". Beides ist ehrlich zu zeigen.
                    string benennung = Text(zeile, "description")
                        ?? Text(zeile, "model")
                        ?? Text(zeile, "line_item")
                        ?? "übrige";
                    Addiere(zeilenInsgesamt, benennung, dollar);
                    if (tag >= monatsbeginn) Addiere(zeilenMonat, benennung, dollar);
                }
            }
        }

        decimal insgesamt = 0, monat = 0, heute = 0;
        DateTimeOffset? erstesMitVerbrauch = null;
        // Totals are built from the day sums: all-time adds every day, month adds days from month
        // start, and today adds days from local midnight onward. Only a day with a positive sum
        // can become the first-use date.
        foreach ((DateTimeOffset tag, decimal dollar) in tagessummen)
        {
            insgesamt += dollar;
            if (tag >= monatsbeginn) monat += dollar;
            if (tag >= tagDesJetzt) heute += dollar;
            if (dollar > 0 && (erstesMitVerbrauch is null || tag < erstesMitVerbrauch)) erstesMitVerbrauch = tag;
        }

        List<UsageSample> verlauf = tagessummen.Keys.Order().Select(
            tag => new UsageSample(tag, (double)tagessummen[tag])).ToList();

        var nachZeile = new HashSet<string>(zeilenInsgesamt.Keys, StringComparer.Ordinal);
        nachZeile.UnionWith(zeilenMonat.Keys);
        var benennungen = nachZeile.Select(name => new CostLine(
            name,
            name,
            zeilenMonat.GetValueOrDefault(name),
            zeilenInsgesamt.GetValueOrDefault(name))).ToList();
        // Lines sort by month amount, descending, with ties broken by all-time amount, descending.
        // Two lines with month 5 and totals 20 and 30 put the 30 line first.
        benennungen.Sort((links, rechts) => links.Month != rechts.Month
            ? rechts.Month.CompareTo(links.Month)
            : rechts.Total.CompareTo(links.Total));

        return new AnthropicCosts(heute, monat, insgesamt, erstesMitVerbrauch,
            waehrung ?? "USD", jetzt, benennungen, verlauf);
    }

    private static void Addiere(Dictionary<string, decimal> ziel, string key, decimal wert)
        => ziel[key] = ziel.TryGetValue(key, out decimal s) ? s + wert : wert;

    /// <summary>Betraege kommen als Zeichenfolge oder Zahl; alles andere zählt als 0.</summary>
    internal static decimal Betrag(JsonElement? value)
    {
        if (value is not { } element) return 0;
        string? text = element.ValueKind switch
        {
            JsonValueKind.String => element.GetString(),
            JsonValueKind.Number => element.GetRawText(),
            _ => null,
        };
        // Parsing uses the invariant culture with the float style, so "12.5" and "1e3" are
        // accepted while "12,5" yields 0.
        return text is not null && decimal.TryParse(text, NumberStyles.Float,
            CultureInfo.InvariantCulture, out decimal wert) ? wert : 0;
    }

    /// <summary>Cents → Dollar.</summary>
    internal static decimal Dollar(JsonElement? value) => Betrag(value) / 100m;

    internal static DateTimeOffset? Datum(JsonElement? value)
    {
        if (value is not { } element) return null;
        if (element.ValueKind == JsonValueKind.String)
            return Iso8601.Date(element.GetString());
        // Strings are parsed by Iso8601.Date. Integer numbers are read as Unix seconds, so 86400
        // is one day after the epoch. Fractional numbers give null.
        return element.ValueKind == JsonValueKind.Number && element.TryGetInt64(out long seconds)
            ? DateTimeOffset.FromUnixTimeSeconds(seconds) : null;
    }

    private static JsonElement? Feld(JsonElement objekt, string name)
        => objekt.ValueKind == JsonValueKind.Object && objekt.TryGetProperty(name, out var wert) ? wert : null;

    private static string? Text(JsonElement objekt, string name)
        => Feld(objekt, name) is { ValueKind: JsonValueKind.String } wert ? wert.GetString() : null;

    /// <summary>
    /// A missing or non-array field yields an empty sequence, so the loops over data and results
    /// simply do nothing.
    /// </summary>
    private static IEnumerable<JsonElement> Liste(JsonElement objekt, string name)
        => Feld(objekt, name) is { ValueKind: JsonValueKind.Array } wert ? wert.EnumerateArray() : [];
}
