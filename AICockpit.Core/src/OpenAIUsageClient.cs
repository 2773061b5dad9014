/*
 * Fetches an organization's OpenAI spending with an admin key and condenses it into one Snapshot.
 * FetchAsync starts three requests together: daily cost buckets reaching three years back, this
 * month's token counts, and the spend limits. After those it fetches per-project costs and then
 * per-line-item costs, each with one retry. Every cost query goes through CostResultsAsync, which
 * pages the costs endpoint and hands each result to a callback that sums amounts into dictionaries
 * keyed by project or line item. The Feld, Objekt, Text and Liste helpers read JSON by checking
 * value kinds first, so an unexpected shape yields null or a default instead of a thrown
 * exception.
 */
using System.Globalization;
using System.Text.Json;

namespace AICockpit.Core;

/// <summary>
/// Liest vollständige OpenAI-Organisationskosten über den Admin-Schlüsselpfad.
/// </summary>
public sealed class OpenAIUsageClient
{
    /// <summary>
    /// Shared by every request through GetAsync, so all errors from this client carry the same
    /// subject and the same texts for unauthorized and forbidden answers.
    /// </summary>
    private static readonly HttpJson.Messages Meldungen = new(
        Subject: "OpenAI",
        Unauthorized: "OpenAI-Schlüssel ungültig",
        Forbidden: "Der Schlüssel hat keine Leseberechtigung für Nutzungsdaten — es braucht einen Admin-Schlüssel");
    private readonly HttpClient _client;

    public sealed record Snapshot
    {
        public required OpenAICosts Costs { get; init; }
        public long? InputTokens { get; init; }
        public long? OutputTokens { get; init; }
        public decimal? SpendLimit { get; init; }
        public decimal? SoftLimit { get; init; }
        public IReadOnlyList<Project> Projects { get; init; } = [];
        public IReadOnlyList<CostLine> Models { get; init; } = [];
        public IReadOnlyList<UsageSample> Daily { get; init; } = [];
        public decimal? SpentSinceCredit { get; init; }
        public DateTimeOffset? CreditDay { get; init; }
        /// <summary>
        /// PartialErrors holds display texts and Teilfehler holds template and cause for the same
        /// failures, added in the same order by FetchAsync.
        /// </summary>
        public IReadOnlyList<string> PartialErrors { get; init; } = [];
        public IReadOnlyList<Teilfehler> Teilfehler { get; init; } = [];
    }

    /// <summary>OpenAI-Projekt mit Schlüsselzahl.</summary>
    public sealed record Project(string Id, string Name, decimal Month, decimal Total, int KeyCount);

    /// <summary>Ein Tagesbucket der Kostenberichte — immer in UTC.</summary>
    public sealed record CostBucket(DateTimeOffset Start, decimal Amount, string Currency);

    /// <summary>Ein Teilabruf, der fehlschlug, mit Textvorlage und Ursache.</summary>
    public sealed record Teilfehler(string Vorlage, ProviderError Ursache);

    public OpenAIUsageClient(HttpClient? client = null)
    {
        // An injected client is used as is. Otherwise one is built by
        // SecureSession.CreateNoRedirects with a 25-second value.
        _client = client ?? SecureSession.CreateNoRedirects(TimeSpan.FromSeconds(25));
    }

    /// <summary>
    /// Accepts amounts sent either as JSON strings or as numbers and parses both with the invariant
    /// culture, so "12.50" and 12.50 give the same decimal. Booleans, objects and a missing field
    /// give null.
    /// </summary>
    internal static decimal? Betrag(JsonElement? value) => value is { } element
        ? element.ValueKind switch
        {
            JsonValueKind.String => AusText(element.GetString()),
            JsonValueKind.Number => AusText(element.GetRawText()),
            _ => null
        }
        : null;
    /// <summary>
    /// NumberStyles.Float allows a sign, a decimal point and an exponent, so "1e-3" parses to
    /// 0.001. Text that will not parse gives null rather than throwing.
    /// </summary>
    private static decimal? AusText(string? roh) =>
        roh is not null
        && decimal.TryParse(roh, NumberStyles.Float, CultureInfo.InvariantCulture, out var wert)
            ? wert
            : null;

    public async Task<Snapshot> FetchAsync(
        string adminKey,
        DateTimeOffset? now = null,
        DateTimeOffset? creditSince = null,
        CancellationToken ct = default)
    {
        // The optional now lets callers pin the clock, and every month and day boundary below is
        // derived from this single value.
        var jetzt = now ?? DateTimeOffset.Now;
        var startOfMonth = UtcMonatsbeginn(jetzt);
        var since = jetzt.AddYears(-3);
        // Only this task is awaited without protection, so a failed cost-bucket fetch ends the
        // whole call. Token and limit failures become null through OhneFehlerWert.
        var bucketsTask = CostBucketsAsync(adminKey, since, ct: ct);
        var tokensTask = OhneFehlerWert(() => MonthlyTokensAsync(adminKey, startOfMonth, ct));
        var limitsTask = OhneFehlerWert(() => SpendLimitsAsync(adminKey, ct));
        var buckets = await bucketsTask.ConfigureAwait(false);
        var costs = Summiere(buckets, jetzt);
        var spentSinceCredit = Spend(buckets, creditSince);
        var tokens = await tokensTask.ConfigureAwait(false);
        var limits = await limitsTask.ConfigureAwait(false);
        // Project and model breakdowns reach back one year, while the buckets used for totals
        // reach back three.
        var groupedSince = jetzt.AddYears(-1);
        var warnings = new List<string>();
        var problems = new List<Teilfehler>();
        IReadOnlyList<Project> projects = Array.Empty<Project>();
        try
        {
            // A ProviderError that survives the retry is turned into a warning plus a Teilfehler,
            // and the snapshot keeps an empty project list.
            projects = await WithSecondAttempt(() => ProjectCostsAsync(adminKey, groupedSince, startOfMonth, ct), ct).ConfigureAwait(false);
        }
        catch (ProviderError error)
        {
            warnings.Add(CoreTexte.ProjekteNichtAbrufbar(Message(error)));
            problems.Add(new Teilfehler("Projekte nicht abrufbar: {0}", error));
        }
        IReadOnlyList<CostLine> models = Array.Empty<CostLine>();
        try
        {
            models = await WithSecondAttempt(() => LineItemCostsAsync(adminKey, groupedSince, startOfMonth, ct), ct).ConfigureAwait(false);
        }
        catch (ProviderError error)
        {
            warnings.Add(CoreTexte.KostenJeModellNichtAbrufbar(Message(error)));
            problems.Add(new Teilfehler("Kosten je Modell nicht abrufbar: {0}", error));
        }
        // Die Tage folgen der lokalen Zeitzone: am rohen UTC-Tag des Berichts
        // stünden Kosten nach Mitternacht auf dem Vortag.
        var tagessummen = new Dictionary<DateTimeOffset, decimal>();
        foreach (var bucket in buckets)
        {
            // The bucket start is moved into the machine's local zone before the date is taken.
            // With offset -05:00, a bucket starting at UTC midnight becomes 19:00 of the previous
            // local day and is added to that day's sum.
            var lokal = bucket.Start.ToLocalTime();
            var tag = new DateTimeOffset(lokal.Date, lokal.Offset);
            tagessummen[tag] = tagessummen.TryGetValue(tag, out var alt) ? alt + bucket.Amount : bucket.Amount;
        }
        // Keys are sorted ascending, so Daily runs from the oldest local day to the newest.
        var daily = tagessummen.Keys.Order().Select(tag => new UsageSample(tag, (double)tagessummen[tag])).ToList();
        return new Snapshot
        {
            Costs = costs,
            InputTokens = tokens?.Input,
            OutputTokens = tokens?.Output,
            SpendLimit = limits?.HardLimit,
            SoftLimit = limits?.SoftLimit,
            Projects = projects,
            Models = models,
            Daily = daily,
            SpentSinceCredit = spentSinceCredit,
            CreditDay = CreditDayOf(creditSince),
            PartialErrors = warnings,
            Teilfehler = problems
        };
    }

    /// <summary>
    /// Sums all buckets into today, month and total figures, measured against UTC midnight
    /// boundaries taken from jetzt. firstPaid is the earliest start with a positive amount,
    /// whatever the list order. The currency comes from the first bucket, or "USD" when the list is
    /// empty.
    /// </summary>
    internal static OpenAICosts Summiere(IReadOnlyList<CostBucket> buckets, DateTimeOffset jetzt)
    {
        var monthStart = UtcMonatsbeginn(jetzt);
        var todayStart = UtcTagesbeginn(jetzt);
        decimal month = 0, today = 0, total = 0;
        DateTimeOffset? firstPaid = null;
        foreach (var bucket in buckets)
        {
            total += bucket.Amount;
            // A bucket whose start_time was missing carries DateTimeOffset.MinValue. It falls
            // below every boundary and counts only toward total.
            if (bucket.Start >= monthStart) month += bucket.Amount;
            if (bucket.Start >= todayStart) today += bucket.Amount;
            if (bucket.Amount > 0 && (firstPaid is null || bucket.Start < firstPaid))
                firstPaid = bucket.Start;
        }
        return new OpenAICosts(
            today,
            month,
            total,
            firstPaid,
            buckets.Count > 0 ? buckets[0].Currency : "USD",
            jetzt);
    }

    /// <summary>
    /// Takes the UTC date of the moment, whatever its offset. For 01:30 at +02:00 the result is
    /// 23:30 UTC of the day before, truncated to that day's midnight with offset zero.
    /// </summary>
    internal static DateTimeOffset UtcTagesbeginn(DateTimeOffset zeitpunkt) =>
        new(zeitpunkt.UtcDateTime.Date, TimeSpan.Zero);

    internal static DateTimeOffset UtcMonatsbeginn(DateTimeOffset zeitpunkt)
    {
        var utc = zeitpunkt.UtcDateTime;
        // Built from UTC year and month so it compares directly with bucket starts, which
        // FromUnixTimeSeconds returns at offset zero.
        return new DateTimeOffset(utc.Year, utc.Month, 1, 0, 0, 0, TimeSpan.Zero);
    }

    /// <summary>Der Guthabentag auf derselben UTC-Achse wie die Kostenberichte — sonst lassen sich beide nicht subtrahieren.</summary>
    public static DateTimeOffset? CreditDayOf(DateTimeOffset? date) =>
        date is { } day
            ? new DateTimeOffset(day.UtcDateTime.Date, TimeSpan.Zero)
            : null;

    /// <summary>Ausgegebenes Guthaben seit dem Aufladetag, dieser Tag eingeschlossen.</summary>
    internal static decimal? Spend(IEnumerable<CostBucket> buckets, DateTimeOffset? date)
    {
        // A null creditSince gives null, while an empty bucket list gives 0. Callers can therefore
        // tell "no credit date" from "nothing spent".
        ArgumentNullException.ThrowIfNull(buckets);
        if (CreditDayOf(date) is not { } day) return null;
        decimal spent = 0;
        foreach (var bucket in buckets)
            if (bucket.Start >= day) spent += bucket.Amount;
        return spent;
    }

    /// <summary>Nur harmlose Projekt-IDs gelangen in den Pfad der Anfrage.</summary>
    internal static bool IsPlausibleProjectID(string id) =>
        !string.IsNullOrEmpty(id)
        && id.Length <= 100
        && id.All(zeichen => zeichen < 128 && (char.IsLetter(zeichen) || char.IsDigit(zeichen) || zeichen is '-' or '_'));

    /// <summary>
    /// For a ProviderError the user-facing text is used; any other exception falls back to its raw
    /// message.
    /// </summary>
    internal static string Message(Exception error) => error is ProviderError provider ? provider.UserMessage : error.Message;

    /// <summary>Geht durch alle Seiten der Kostenberichte mit einem einheitlichen Pfad.</summary>
    private async Task CostResultsAsync(
        string adminKey,
        DateTimeOffset since,
        string? groupBy,
        int pageLimit,
        Action<DateTimeOffset, JsonElement> handle,
        CancellationToken ct)
    {
        string? page = null;
        var pages = 0;
        do
        {
            // The query is rebuilt on every pass so that the page cursor from the previous
            // response can be appended to it.
            var query = new List<string> { "start_time=" + since.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture), "bucket_width=1d", "limit=180" };
            if (groupBy is not null) query.Add("group_by=" + Uri.EscapeDataString(groupBy));
            if (page is not null) query.Add("page=" + Uri.EscapeDataString(page));
            var url = new Uri("https://api.openai.com/v1/organization/costs?" + string.Join("&", query));
            var root = await GetAsync(url, adminKey, ct).ConfigureAwait(false);
            foreach (var bucket in Liste(root, "data"))
            {
                // A start_time that is not an integer number becomes MinValue rather than failing
                // the whole page.
                var start = Feld(bucket, "start_time") is { ValueKind: JsonValueKind.Number } epoch && epoch.TryGetInt64(out var seconds)
                    ? DateTimeOffset.FromUnixTimeSeconds(seconds)
                    : DateTimeOffset.MinValue;
                foreach (var ergebnis in Liste(bucket, "results")) handle(start, ergebnis);
            }
            // A cursor is followed only when has_more is literally true. The loop also stops after
            // pageLimit pages even if more remain.
            page = Feld(root, "has_more") is { ValueKind: JsonValueKind.True } ? Text(root, "next_page") : null;
            pages++;
        } while (page is not null && pages < pageLimit);
    }

    /// <summary>Beim ersten Fehlschlag nach 2 s einmal wiederholen.</summary>
    private static async Task<T> WithSecondAttempt<T>(Func<Task<T>> lauf, CancellationToken ct)
    {
        // Only ProviderError triggers the second run. A second failure propagates to the caller,
        // and cancellation during the 2-second pause throws from Task.Delay.
        try { return await lauf().ConfigureAwait(false); }
        catch (ProviderError)
        {
            await Task.Delay(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false);
            return await lauf().ConfigureAwait(false);
        }
    }

    public async Task<IReadOnlyList<CostLine>> LineItemCostsAsync(
        string adminKey,
        DateTimeOffset since,
        DateTimeOffset startOfMonth,
        CancellationToken ct = default)
    {
        var month = new Dictionary<string, decimal>(StringComparer.Ordinal);
        var total = new Dictionary<string, decimal>(StringComparer.Ordinal);
        await CostResultsAsync(adminKey, since, "line_item", 12, (start, ergebnis) =>
        {
            if (Objekt(ergebnis, "amount") is not { } amount) return;
            // Results without a line_item string are collected under "übrige".
            var roh = Text(ergebnis, "line_item") ?? "übrige";
            // Only the text before the first comma is kept, so "model-a, input" and "model-a,
            // output" add up under "model-a". A blank prefix such as ", x" also ends up under
            // "übrige".
            var key = roh.Split(',', 2)[0].Trim();
            key = key.Length == 0 ? "übrige" : key;
            var value = Betrag(Feld(amount, "value")) ?? 0;
            Addiere(total, key, value);
            if (start >= startOfMonth) Addiere(month, key, value);
        }, ct).ConfigureAwait(false);
        return Zeilen(month, total, name => name);
    }

    public async Task<IReadOnlyList<Project>> ProjectCostsAsync(
        string adminKey,
        DateTimeOffset since,
        DateTimeOffset startOfMonth,
        CancellationToken ct = default)
    {
        // If the project list cannot be read, names stays empty and every project is shown under
        // its ID.
        var names = await OhneFehler(() => ProjectNamesAsync(adminKey, ct)).ConfigureAwait(false)
                    ?? new Dictionary<string, string>(StringComparer.Ordinal);
        var month = new Dictionary<string, decimal>(StringComparer.Ordinal);
        var total = new Dictionary<string, decimal>(StringComparer.Ordinal);
        await CostResultsAsync(adminKey, since, "project_id", 12, (start, ergebnis) =>
        {
            if (Objekt(ergebnis, "amount") is not { } amount) return;
            // Results without a project_id are summed under the key "ohne Projekt".
            var roh = Text(ergebnis, "project_id") ?? "ohne Projekt";
            var value = Betrag(Feld(amount, "value")) ?? 0;
            Addiere(total, roh, value);
            if (start >= startOfMonth) Addiere(month, roh, value);
        }, ct).ConfigureAwait(false);
        // Key counts are requested only for IDs from the project list, so a project that appears
        // only in the cost data gets KeyCount 0.
        var counts = await OhneFehler(() => KeyCountsAsync(adminKey, names.Keys.ToList(), ct)).ConfigureAwait(false)
                     ?? new Dictionary<string, int>(StringComparer.Ordinal);
        var projects = total.Keys.Concat(month.Keys)
            .ToHashSet(StringComparer.Ordinal)
            .Select(id => new Project(
                id,
                names.TryGetValue(id, out var name) ? name : id,
                month.GetValueOrDefault(id),
                total.GetValueOrDefault(id),
                counts.GetValueOrDefault(id)))
            .ToList();
        // Sorts by this month's cost descending, with ties broken by total descending. A(5, 9),
        // B(5, 20) and C(7, 7) end up in the order C, B, A.
        projects.Sort((links, rechts) => links.Month != rechts.Month
            ? rechts.Month.CompareTo(links.Month)
            : rechts.Total.CompareTo(links.Total));
        return projects;
    }

    internal async Task<(decimal? HardLimit, decimal? SoftLimit)> SpendLimitsAsync(string adminKey, CancellationToken ct = default)
    {
        var url = new Uri("https://api.openai.com/v1/dashboard/billing/subscription");
        var root = await GetAsync(url, adminKey, ct).ConfigureAwait(false);
        // The hard limit falls back to system_hard_limit_usd when hard_limit_usd is missing or not
        // a number. The soft limit has no fallback.
        return (Ausgabelimit("hard_limit_usd") ?? Ausgabelimit("system_hard_limit_usd"), Ausgabelimit("soft_limit_usd"));

        decimal? Ausgabelimit(string key) => Feld(root, key) is { } value ? Betrag(value) : null;
    }

    /// <summary>Alle Tagesbuckets im Zeitraum mit Betrag und Währung.</summary>
    /// <remarks><paramref name="pageLimit"/> begrenzt die Zahl der abgerufenen Seiten.</remarks>
    public async Task<IReadOnlyList<CostBucket>> CostBucketsAsync(
        string adminKey,
        DateTimeOffset since,
        int pageLimit = 12,
        CancellationToken ct = default)
    {
        var buckets = new List<CostBucket>();
        await CostResultsAsync(adminKey, since, null, pageLimit, (start, ergebnis) =>
        {
            if (Objekt(ergebnis, "amount") is not { } amount) return;
            // A missing or non-numeric value counts as 0, and a missing currency as "USD".
            // Currency codes are upper-cased so that "usd" and "USD" match.
            buckets.Add(new CostBucket(start, Betrag(Feld(amount, "value")) ?? 0, Text(amount, "currency")?.ToUpperInvariant() ?? "USD"));
        }, ct).ConfigureAwait(false);
        return buckets;
    }

    internal async Task<Dictionary<string, string>> ProjectNamesAsync(string adminKey, CancellationToken ct = default)
    {
        // Reads a single page of up to 100 projects. A project without a name maps to its own ID.
        var url = new Uri("https://api.openai.com/v1/organization/projects?limit=100");
        var root = await GetAsync(url, adminKey, ct).ConfigureAwait(false);
        var names = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var element in Liste(root, "data"))
        {
            var id = Text(element, "id");
            // A repeated ID overwrites the earlier entry.
            if (id is not null) names[id] = Text(element, "name") ?? id;
        }
        return names;
    }

    internal async Task<Dictionary<string, int>> KeyCountsAsync(string adminKey, IReadOnlyList<string> projectIDs, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(projectIDs);
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        // At most the first 25 plausible IDs are queried, and all of them run in parallel. Invalid
        // IDs are filtered out before they can be placed in the URL path.
        foreach (var (id, count) in await Task.WhenAll(projectIDs.Where(IsPlausibleProjectID).Take(25).ToList().Select(async id =>
        {
            var url = new Uri($"https://api.openai.com/v1/organization/projects/{id}/api_keys?limit=100");
            // A failed request for one project yields a null count, and that project is left out
            // of the result instead of failing the rest.
            var root = await OhneFehlerWert(() => GetAsync(url, adminKey, ct)).ConfigureAwait(false);
            // The count is the number of entries on the first page, which asks for at most 100
            // keys.
            return (id, count: root is { } unwrapped ? (int?)Liste(unwrapped, "data").Count() : null);
        })).ConfigureAwait(false))
            if (count is { } value) counts[id] = value;
        return counts;
    }

    internal async Task<(long Input, long Output)> MonthlyTokensAsync(string adminKey, DateTimeOffset since, CancellationToken ct = default)
    {
        var start = since.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
        // Reads one page with limit=31, starting at the UTC month start passed in by FetchAsync.
        var url = new Uri($"https://api.openai.com/v1/organization/usage/completions?start_time={start}&bucket_width=1d&limit=31");
        var root = await GetAsync(url, adminKey, ct).ConfigureAwait(false);
        long input = 0, output = 0;
        foreach (var bucket in Liste(root, "data"))
            foreach (var result in Liste(bucket, "results"))
            {
                // Missing or unreadable token fields add 0, so partial results still sum.
                input += Ganzzahl(result, "input_tokens");
                output += Ganzzahl(result, "output_tokens");
            }
        return (input, output);
    }

    /// <summary>Die Zahl kommt als Zahl oder als Zeichenkette — Zahlen ohne ganzzahlige Form gehen über decimal, nicht über double, und werden auf den long-Bereich begrenzt.</summary>
    private static long Ganzzahl(JsonElement objekt, string name)
    {
        if (Feld(objekt, name) is not { } roh) return 0;
        switch (roh.ValueKind)
        {
            case JsonValueKind.String:
                return long.TryParse(roh.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var wert) ? wert : 0;
            case JsonValueKind.Number:
                if (roh.TryGetInt64(out var ganz)) return ganz;
                var zahl = AusText(roh.GetRawText()) ?? 0;
                // Non-integer numbers go through decimal. "12.7" truncates to 12, and 1e20 exceeds
                // long.MaxValue and is clamped to it. A number outside the decimal range fails to
                // parse and gives 0.
                return zahl > long.MaxValue ? long.MaxValue : zahl < long.MinValue ? long.MinValue : (long)zahl;
            default:
                return 0;
        }
    }

    private Task<JsonElement> GetAsync(Uri url, string adminKey, CancellationToken ct)
    {
        // The admin key is sent as a bearer token on each request; nothing is stored on the client
        // between calls.
        var request = HttpJson.Request(url, new Dictionary<string, string> { ["Authorization"] = "Bearer " + adminKey });
        return HttpJson.GetAsync(_client, request, Meldungen, ct);
    }

    /// <summary>
    /// OhneFehler and OhneFehlerWert are split by class and struct constraints because T? means a
    /// nullable reference in one and Nullable&lt;T&gt; in the other. Both turn only ProviderError
    /// into null.
    /// </summary>
    private static async Task<T?> OhneFehler<T>(Func<Task<T>> lauf) where T : class
    {
        try { return await lauf().ConfigureAwait(false); } catch (ProviderError) { return null; }
    }

    private static async Task<T?> OhneFehlerWert<T>(Func<Task<T>> lauf) where T : struct
    {
        try { return await lauf().ConfigureAwait(false); } catch (ProviderError) { return null; }
    }

    private static void Addiere(Dictionary<string, decimal> ziel, string key, decimal wert) =>
            ziel[key] = ziel.TryGetValue(key, out var alt) ? alt + wert : wert;

    private static List<CostLine> Zeilen(Dictionary<string, decimal> month, Dictionary<string, decimal> total, Func<string, string> name)
    {
        // The union of both key sets ensures a key that appears in only one dictionary still gets
        // a line, with 0 for the missing side.
        var lines = total.Keys.Concat(month.Keys)
            .ToHashSet(StringComparer.Ordinal)
            .Select(key => new CostLine(key, name(key), month.GetValueOrDefault(key), total.GetValueOrDefault(key)))
            .ToList();
        lines.Sort((links, rechts) => links.Month != rechts.Month
            ? rechts.Month.CompareTo(links.Month)
            : rechts.Total.CompareTo(links.Total));
        return lines;
    }

    /// <summary>
    /// Returns null instead of throwing when the element is not an object, because TryGetProperty
    /// throws on other value kinds.
    /// </summary>
    private static JsonElement? Feld(JsonElement objekt, string name) =>
        objekt.ValueKind == JsonValueKind.Object && objekt.TryGetProperty(name, out var wert) ? wert : null;
    private static JsonElement? Objekt(JsonElement objekt, string name) =>
        Feld(objekt, name) is { ValueKind: JsonValueKind.Object } wert ? wert : null;
    private static string? Text(JsonElement objekt, string name) =>
        Feld(objekt, name) is { ValueKind: JsonValueKind.String } wert ? wert.GetString() : null;

    /// <summary>
    /// Only an array-valued field is enumerated. Any other kind of value is not treated as a list.
    /// </summary>
    private static IEnumerable<JsonElement> Liste(JsonElement objekt, string name) =>
        Feld(objekt, name) is { ValueKind: JsonValueKind.Array } wert ? wert.EnumerateArray() : default;
}
