using System.Net.Http;
using System.Text.Json;

namespace AICockpit.Core;

/// <summary>
/// Das, was xAI für ein Team ausweist, über die Management-API: Guthaben und, wo gesetzt, der
/// Ausgabendeckel. Dafür braucht es einen Management-Schlüssel, weil er die Abrechnung lesen darf; der
/// gewöhnliche API-Schlüssel darf das nicht.
/// </summary>
public sealed class XAIClient
{
    /// <summary>Der Rechner der Management-API.</summary>
    public const string Basis = "https://management-api.x.ai";

    /// <summary>Das Guthaben eines Teams: von hier kommt <c>total.val</c> in Cent.</summary>
    public static Uri GuthabenUrl(string mannschaft) => new(
        $"{Basis}/v1/billing/teams/{Uri.EscapeDataString(mannschaft)}/prepaid/balance");

    /// <summary>Der Ausgabendeckel eines Teams: von hier kommt <c>spendingLimits</c>.</summary>
    public static Uri DeckelUrl(string mannschaft) => new(
        $"{Basis}/v1/billing/teams/{Uri.EscapeDataString(mannschaft)}/postpaid/spending-limits");

    /// <summary>Die Mannschaften, die der Schlüssel sehen darf — niemand rät eine Kennung.</summary>
    public static readonly Uri TeamsUrl = new($"{Basis}/auth/teams");

    /// <summary>Der gewöhnliche API-Schlüssel kommt hier nie an: es ist der Schlüssel der Management-API, den es braucht.</summary>
    private static readonly HttpJson.Messages Meldungen = new(
        Subject: "xAI",
        Unauthorized: "xAI nimmt diesen Schlüssel nicht an — es braucht einen Management-Schlüssel aus der Konsole " +
                             "unter Settings → Management Keys, nicht den gewöhnlichen API-Schlüssel (xai-…).",
        NotFound: "xAI kennt diese Mannschaft nicht — die Kennung passt nicht zum Schlüssel.");

    private readonly HttpClient _client;

    /// <summary>
    /// Without an injected client a session is created that follows no redirects and times out
    /// after 20 seconds.
    /// </summary>
    public XAIClient(HttpClient? client = null) =>
        _client = client ?? SecureSession.CreateNoRedirects(TimeSpan.FromSeconds(20));

    /// <summary>Was xAI für diese Mannschaft ausweist — Guthaben, und der Deckel, wo einer gesetzt ist.</summary>
    public record Stand(decimal Guthaben, decimal? Deckel, decimal? DeckelAutomatisch, DateTimeOffset FetchedAt)
    {
        /// <summary>
        /// Der Anteil des Deckels, der ausgegeben ist, als Fenster in Prozent — wo ein Deckel gesetzt ist. Wo
        /// keiner gesetzt ist, fehlt das Fenster.
        /// </summary>
        public LimitWindow? Fenster
        {
            get
            {
                // A missing, zero or negative cap yields no window, which also keeps the division
                // below from dividing by zero.
                if (Deckel is not decimal deckel || deckel <= 0) return null;
                // Spent share is cap minus remaining balance over the cap, e.g. cap 50.00 and
                // balance 12.50 give 37.50 / 50 = 75 %; a balance above the cap counts as nothing
                // spent.
                var ausgegeben = (double)(Math.Max(deckel - Guthaben, 0) / deckel) * 100d;
                // The clamp holds the percentage within 0 to 100 even when the balance is
                // negative.
                return new LimitWindow("Ausgabendeckel", Math.Clamp(ausgegeben, 0, 100));
            }
        }
    }

    /// <summary>Eine Mannschaft, die der Schlüssel sehen darf: ihre Kennung und der Name, den xAI ihr gibt.</summary>
    public record Mannschaft(string Kennung, string Name);

    /// <summary>
    /// Die Mannschaften, die der Schlüssel sehen darf. Der Schlüssel trägt keine Mannschaft in sich; ein
    /// Anbieter ohne eigene wählt eine aus dieser Liste — geraten wird sie nicht.
    /// </summary>
    public async Task<IReadOnlyList<Mannschaft>> MannschaftenAsync(string managementKey, CancellationToken ct = default) =>
        ParseMannschaften(await GetAsync(TeamsUrl, managementKey, ct).ConfigureAwait(false));

    internal static IReadOnlyList<Mannschaft> ParseMannschaften(JsonElement wurzel)
    {
        var liste = new List<Mannschaft>();
        foreach (var team in Liste(wurzel, "teams"))
        {
            var kennung = Text(team, "teamId");
            // Teams without a non-empty id are skipped; a missing name falls back to the id so
            // every entry has a display text.
            if (kennung is { Length: > 0 }) liste.Add(new Mannschaft(kennung, Text(team, "name") ?? kennung));
        }
        return liste;
    }

    /// <summary>
    /// Der Stand zu einer Mannschaft. Das Guthaben ist die Pflicht; der Deckel ist die Kür — scheitert sein
    /// Abruf, fehlt nur der Deckel, nicht der ganze Stand.
    /// </summary>
    public async Task<Stand> StandAsync(string managementKey, string mannschaft, DateTimeOffset? now = null, CancellationToken ct = default)
    {
        // The balance request starts before the cap request is awaited, so both run at once; a
        // failure of the balance request surfaces only at the later await, after the cap has been
        // read.
        var guthabenLauf = GetAsync(GuthabenUrl(mannschaft), managementKey, ct); // zweigleisig: beide Abrufe laufen zugleich
        var (deckel, automatisch) = await DeckelAsync(managementKey, mannschaft, ct).ConfigureAwait(false);
        var guthaben = ParseGuthaben(await guthabenLauf.ConfigureAwait(false));
        return new Stand(guthaben, deckel, automatisch, now ?? DateTimeOffset.UtcNow);
    }

    private async Task<(decimal? Deckel, decimal? Automatisch)> DeckelAsync(string managementKey, string mannschaft, CancellationToken ct)
    {
        try
        {
            return ParseDeckel(await GetAsync(DeckelUrl(mannschaft), managementKey, ct).ConfigureAwait(false));
        }
        catch (ProviderError)
        {
            // Only a provider error is swallowed here; cancellation and other exceptions still
            // propagate and fail the whole call.
            return (null, null); // ohne Deckel — der Abruf als Ganzes scheitert nicht
        }
    }

    /// <summary>Der Cent-Knoten, den xAI schreibt: <c>{ "val": "2371",… }</c> — der Zahlenkern als Zeichenkette.</summary>
    internal static decimal? Cent(JsonElement? knoten)
    {
        if (knoten is not { ValueKind: JsonValueKind.Object } k) return null;
        if (!k.TryGetProperty("val", out var val)) return null;
        var text = val.ValueKind switch
        {
            JsonValueKind.String => val.GetString(),
            JsonValueKind.Number => val.GetRawText(),
            _ => null,
        };
        // Invariant culture with float style accepts "2371" as well as "2371.5" or exponent forms
        // regardless of the machine's locale; anything unparsable becomes null rather than zero.
        return text is not null && decimal.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var cent)
            ? cent : (decimal?)null;
    }

    /// <summary>
    /// Converts cents to currency units, e.g. 2371 becomes 23.71; null stays null.
    /// </summary>
    internal static decimal? AusCent(decimal? cent) => cent is null ? null : cent.Value / 100m;

    /// <summary>
    /// Das Guthaben: <c>total</c>, in Cent, negativ gelesen — xAI schreibt das Restguthaben als Schuld gegen sich.
    /// </summary>
    internal static decimal ParseGuthaben(JsonElement antwort) => -AusCent(Cent(Feld(antwort, "total"))) ?? 0m;

    /// <summary>
    /// Der Deckel: <c>effectiveSl</c> ist die Grenze, die gilt, <c>hardSlAuto</c> die automatische. Ein Deckel
    /// von null oder weniger heißt ungesetzt, und dann bleibt die Stelle leer.
    /// </summary>
    internal static (decimal? Deckel, decimal? Automatisch) ParseDeckel(JsonElement antwort)
    {
        // Without a spendingLimits object neither the cap nor the automatic limit is reported.
        if (Objekt(antwort, "spendingLimits") is not { } limits) return (null, null);
        var effektiv = AusCent(Cent(Feld(limits, "effectiveSl")));
        // Only the effective limit is dropped when not positive; the automatic limit is passed
        // through as read, including zero or negative values.
        return (effektiv is > 0 ? effektiv : null, AusCent(Cent(Feld(limits, "hardSlAuto"))));
    }

    private Task<JsonElement> GetAsync(Uri url, string managementKey, CancellationToken ct)
    {
        var anfrage = HttpJson.Request(url, new Dictionary<string, string>
        {
            ["Authorization"] = $"Bearer {managementKey}",
            ["Content-Type"] = "application/json",
        });
        return HttpJson.GetAsync(_client, anfrage, Meldungen, ct);
    }

    private static JsonElement? Feld(JsonElement objekt, string name) =>
        objekt.ValueKind == JsonValueKind.Object && objekt.TryGetProperty(name, out var wert) ? wert : null;

    private static JsonElement? Objekt(JsonElement objekt, string name) =>
        Feld(objekt, name) is { ValueKind: JsonValueKind.Object } wert ? wert : null;

    private static string? Text(JsonElement objekt, string name) =>
        Feld(objekt, name) is { ValueKind: JsonValueKind.String } t ? t.GetString() : null;

    private static IEnumerable<JsonElement> Liste(JsonElement objekt, string name) =>
        Feld(objekt, name) is { ValueKind: JsonValueKind.Array } liste ? liste.EnumerateArray() : Enumerable.Empty<JsonElement>();
}
