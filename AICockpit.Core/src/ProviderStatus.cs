using System.Net.Http;
using System.Text.Json;

namespace AICockpit.Core;

/// <summary>
/// Liest die öffentliche <b>Anbieterseite</b> — die von den Anbietern selbst betriebene
/// Statusseite auf den von ihnen verwalteten Seitenadressen.
/// </summary>
/// <remarks>
/// Ein überlanger Text wird gekürzt — und einer ohne verwertbaren Text weist man ab, statt ihn zu
/// liefern (<see cref="Parse"/>).
/// </remarks>
public static class ProviderStatus
{
    /// <summary>Die Anbieterseite Anthropics.</summary>
    public static readonly Uri ClaudeUrl = new("https://status.claude.com/api/v2/status.json");

    /// <summary>Die Anbieterseite OpenAIs.</summary>
    public static readonly Uri OpenAiUrl = new("https://status.openai.com/api/v2/status.json");

    /// <summary>Die Anbieterseite Kimis.</summary>
    public static readonly Uri KimiUrl = new("https://status.moonshot.cn/api/v2/status.json");

    /// <summary>Die Anbieterseite GitHubs.</summary>
    public static readonly Uri GitHubUrl = new("https://www.githubstatus.com/api/v2/status.json");

    /// <summary>Die Anbieterseite Anthropics zum Besuchen — ohne den Datenteil.</summary>
    public static readonly Uri ClaudeSeite = new("https://status.claude.com");

    /// <summary>Die Anbieterseite OpenAIs zum Besuchen.</summary>
    public static readonly Uri OpenAiSeite = new("https://status.openai.com");

    /// <summary>Die Anbieterseite Kimis zum Besuchen.</summary>
    public static readonly Uri KimiSeite = new("https://status.moonshot.cn");

    /// <summary>Die Anbieterseite GitHubs zum Besuchen.</summary>
    public static readonly Uri GitHubSeite = new("https://www.githubstatus.com");

    /// <summary>Höchstdauer einer Statusabfrage.</summary>
    public static readonly TimeSpan Zeitgrenze = TimeSpan.FromSeconds(15);

    /// <summary>Abstand zwischen zwei Abfragen.</summary>
    public static readonly TimeSpan Takt = TimeSpan.FromMinutes(5);

    /// <summary>Die Quellen in fester Reihenfolge.</summary>
    public static readonly IReadOnlyList<Quelle> Quellen =
    [
        new("Anthropic", ClaudeUrl, ClaudeSeite, ["claude", "claude2", "anthropic"]),
        new("OpenAI", OpenAiUrl, OpenAiSeite, ["chatgpt", "openai"]),
        new("Kimi", KimiUrl, KimiSeite, ["kimi"]),
        new("GitHub", GitHubUrl, GitHubSeite, ["copilot"]),
    ];

    /// <summary>
    /// Die Quelle, zu deren Kartenarten die Karte gehört — <c>null</c>, wenn keine passt.
    /// </summary>
    public static Quelle? QuelleFuerKarte(string karte) =>
        Quellen.FirstOrDefault(q => q.Karten.Contains(karte, StringComparer.Ordinal));

    /// <summary>
    /// Eine Quelle: Anbieter, Abfrage, Seite und die Kartenarten, die sie betrifft
    /// (<see cref="ProviderStatus.QuelleFuerKarte"/>).
    /// </summary>
    /// <param name="Anbieter">Name des Anbieters, wie ihn die Ansicht zeigt.</param>
    /// <param name="Abfrage">Die Anbieterseite, wie der Anbieter sie betreibt.</param>
    /// <param name="Seite">Die Anbieterseite zum Besuchen — ohne den Datenteil, den das Cockpit holt.</param>
    /// <param name="Karten">Kartenarten, die die Meldung betrifft (<see cref="ProviderStatus.QuelleFuerKarte"/>).</param>
    public sealed record Quelle(string Anbieter, Uri Abfrage, Uri Seite, IReadOnlyList<string> Karten);

    /// <summary>Die gebündelte Meldung einer Quelle: Anbieterstufe, Kurztext und Prüfzeit.</summary>
    /// <param name="Indicator">Bündelung des Anbieters je Quelle.</param>
    /// <param name="Beschreibung">Kurzer Text des Anbieters.</param>
    /// <param name="GeprueftAm">Wann sie abgefragt wurde.</param>
    public sealed record Meldung(ProviderStatusIndicator Indicator, string Beschreibung, DateTimeOffset GeprueftAm);

    /// <summary>
    /// Created on first use and shared by every call without a client of its own; the timeout of
    /// this one client applies to all of those calls.
    /// </summary>
    private static readonly Lazy<HttpClient> Standard = new(() => SecureSession.CreateNoRedirects(Zeitgrenze));

    /// <summary>
    /// Fragt die Anbieterseite ab — <c>null</c> statt einer Ausnahme bei jedem Fehlschlag, auch bei Abbruch:
    /// Erreichbarkeit, Zeitgrenze, ein anderer Status als 200, die Form der Antwort und unbekannte Stufen.
    /// </summary>
    public static async Task<Meldung?> FetchAsync(
        Uri url,
        HttpClient? client = null,
        DateTimeOffset? now = null,
        CancellationToken ct = default)
    {
        // The check time is taken before the request, so a slow answer still carries the moment
        // the query started; tests pass their own time here.
        DateTimeOffset geprueftAm = now ?? DateTimeOffset.UtcNow;
        try
        {
            using var anfrage = new HttpRequestMessage(HttpMethod.Get, url);
            using HttpResponseMessage antwort = await (client ?? Standard.Value)
                .SendAsync(anfrage, ct).ConfigureAwait(false);
            // Redirects are not followed, so a 3xx arrives here as it is and counts as a failure
            // like any other status than 200.
            if (antwort.StatusCode != System.Net.HttpStatusCode.OK) return null;
            string koerper = await antwort.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // Parse makes its own null decisions; a 200 with an unexpected body ends as null just
            // like a network error.
            return Parse(koerper, geprueftAm);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
            or OperationCanceledException or InvalidOperationException or IOException)
        {
            // Cancellation through the token also lands here, so callers never see an exception
            // from this method, only null.
            return null;
        }
    }

    /// <summary>
    /// Liest den gemeinsamen Teil der Anbieterantwort (<c>…/api/v2/status.json</c>): Stufe und Kurztext
    /// unter <c>status</c>.
    /// </summary>
    /// <remarks>
    /// Nur eine Störung ergibt eine Meldung: die Stufe <c>None</c>, eine unbekannte Stufe, eine abweichende
    /// Form oder ein leerer Text ergeben <c>null</c>.
    /// </remarks>
    /// <param name="koerper">Der Antwortrumpf des Anbieters.</param>
    /// <param name="geprueftAm">Die Prüfzeit, die die Meldung trägt.</param>
    public static Meldung? Parse(string koerper, DateTimeOffset geprueftAm)
    {
        // Kept outside the using block: the element is cloned before the document is disposed,
        // because a plain element would point into released memory.
        JsonElement wurzel;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(koerper, JsonOptionen.Lesen);
            // A bare array, string or number at the top is a different shape, not a report, and
            // yields null instead of an exception later.
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            wurzel = doc.RootElement.Clone();
        }
        catch (JsonException)
        {
            return null;
        }

        // Each step checks the kind before reading, since GetString on a non-string element throws
        // rather than returning null.
        if (!wurzel.TryGetProperty("status", out JsonElement status)
            || status.ValueKind != JsonValueKind.Object) return null;
        // An indicator of "none" ends here too: an operational provider produces no message at
        // all, so callers treat null as "nothing to show".
        if (!status.TryGetProperty("indicator", out JsonElement roheStufe)
            || roheStufe.ValueKind != JsonValueKind.String
            || Stufe(roheStufe.GetString()) is not { } stufe
            || stufe == ProviderStatusIndicator.None) return null;
        // A missing or non-string description rejects the whole message even when the indicator
        // reports a disruption.
        if (!status.TryGetProperty("description", out JsonElement roheBeschreibung)
            || roheBeschreibung.ValueKind != JsonValueKind.String) return null;
        // Provider text is foreign input; cleaning can reduce it to nothing, e.g. a description
        // made only of control characters.
        string beschreibung = Sanitize.Line(roheBeschreibung.GetString(), beschreibungsgrenze);
        // After cleaning, an empty text would give a message with a provider name and no content,
        // so it is dropped.
        return beschreibung.Length == 0 ? null : new Meldung(stufe, beschreibung, geprueftAm);
    }

    /// <summary>
    /// Counted in text elements, not chars: a 200-element description becomes 159 elements plus
    /// "…".
    /// </summary>
    private const int beschreibungsgrenze = 160;

    /// <summary>Die Stufe einer Bündelung — <c>null</c> auch bei einer Bezeichnung, die der Anbieter neu erfindet.</summary>
    public static ProviderStatusIndicator? Stufe(string? roh) => roh switch
    {
        "none" => ProviderStatusIndicator.None,
        "minor" => ProviderStatusIndicator.Minor,
        "major" => ProviderStatusIndicator.Major,
        "critical" => ProviderStatusIndicator.Critical,
        _ => null,
    };
}
