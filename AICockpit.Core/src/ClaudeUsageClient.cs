/*
 * Fetches usage and account profile JSON from the provider's OAuth endpoints and turns it into
 * limit windows and a tier name. FetchAsync sends a bearer-token GET and hands the root element to
 * Parse. Parse looks for a five-hour window, a weekly window and model-scoped weekly windows; the
 * scoped ones come from a limits array and from older keyed fallbacks, and Tidy then dedupes,
 * sorts and caps them. Window, Percentage and ResetDate accept several spellings of the same keys,
 * with values given as numbers or text. FetchTierAsync turns the listed request and parse errors
 * into null.
 */
using System.Net.Http.Headers;
using System.Text.Json;

namespace AICockpit.Core;

/// <summary>
/// Abfrage von <c>https://api.anthropic.com/api/oauth/usage</c> — der Endpunkt hinter Claudes
/// eigener "/usage"-Ansicht. Antwort: ein paar benannte Objekte mit <c>utilization</c> (0–100,
/// als Zahl oder Text, immer auf 0–100 geklemmt) und <c>resets_at</c> (ISO 8601 oder Unix-Zeit),
/// plus ein generisches <c>limits:[…]</c>-Array mit modellbezogenen Posten. Kommt keine bekannte
/// Form vor, gilt die Antwort als nicht auswertbar.
/// </summary>
public sealed class ClaudeUsageClient
{
    /// <summary>
    /// Used by both fetch methods; it is either injected or created once in the constructor.
    /// </summary>
    private readonly HttpClient _client;

    public static readonly Uri UsageUrl = new("https://api.anthropic.com/api/oauth/usage");
    public static readonly Uri ProfileUrl = new("https://api.anthropic.com/api/oauth/profile");

    /// <summary>
    /// The usage fetch and the profile fetch pass this same message set to HttpJson.GetAsync.
    /// </summary>
    private static readonly HttpJson.Messages Meldungen = new("Claude-Usage", "Claude-Anmeldung abgelaufen — bitte neu anmelden", "Claude-Anmeldung abgelaufen — bitte neu anmelden", null, null, null, CoreTexte.DrosseltGeradeSatz("Claude"));

    /// <summary>Obergrenze der modellbezogenen Fenster — gegen überfüllte Antworten.</summary>
    internal const int MaximumScopedWindows = 12;

    /// Rückfalle für ältere Formen der Antwort.
    private static readonly (string Name, string Anzeige)[] Rueckfallschluessel =
    {
        ("seven_day_opus", "Opus"),
        ("seven_day_sonnet", "Sonnet"),
        ("weekly_scoped", "Modell"),
        ("seven_day_scoped", "Modell"),
    };

    /// Die bekannten Schreibarten eines Prozentsatzes.
    private static readonly string[] Prozentschluessel =
    {
        "utilization",
        "used_percent",
        "usedPercent",
        "percent_used",
        "usage_percent",
        "percent",
    };

    /// Die bekannten Schreibarten des Rücksetzdatums.
    private static readonly string[] Zurueckgesetztschluessel =
    {
        "resets_at",
        "resetsAt",
        "reset_at",
    };

    public ClaudeUsageClient(HttpClient? client = null)
    {
        // An injected client is used as is; otherwise SecureSession creates one with a 20-second
        // span.
        _client = client ?? SecureSession.CreateNoRedirects(TimeSpan.FromSeconds(20));
    }

    /// <summary>Holt die aktuelle Nutzung und wertet sie aus.</summary>
    public async Task<ClaudeLimits> FetchAsync(string accessToken, DateTimeOffset? now = null, CancellationToken ct = default)
    {
        using var request = HttpJson.Request(UsageUrl, new Dictionary<string, string>
        {
            ["Authorization"] = $"Bearer {accessToken}",
            ["anthropic-beta"] = "oauth-2025-04-20",
            ["Content-Type"] = "application/json",
        });
        // Errors from GetAsync propagate to the caller here, unlike in FetchTierAsync.
        var root = await HttpJson.GetAsync(_client, request, Meldungen, ct).ConfigureAwait(false);
        // A null now falls back to the current UTC time, which ends up in the returned
        // ClaudeLimits.
        return Parse(root, now ?? DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Fragt das Konto nach dem Tarif. Schlägt die Abfrage fehl, bleibt der Tarif unbekannt (<c>null</c>).
    /// </summary>
    public async Task<string?> FetchTierAsync(string accessToken, CancellationToken ct = default)
    {
        // Only the listed exception types are caught, so any other type propagates. Because
        // OperationCanceledException is among them, cancelling through ct yields null instead of
        // throwing.
        try
        {
            using var request = HttpJson.Request(ProfileUrl, new Dictionary<string, string>
            {
                ["Authorization"] = $"Bearer {accessToken}",
                ["anthropic-beta"] = "oauth-2025-04-20",
                ["Content-Type"] = "application/json",
            });
            return ParseTier(await HttpJson.GetAsync(_client, request, Meldungen, ct).ConfigureAwait(false));
        }
        catch (Exception exception) when (exception is ProviderError
            or HttpRequestException or TaskCanceledException or OperationCanceledException
            or JsonException)
        {
            // bleibt unbekannt — vorerst behauptet nichts einen Tarif
            return null;
        }
    }

    /// <summary>
    /// Der Tarif aus der Anbieter-Antwort: organization.rate_limit_tier, rückfällig organization.seat_tier
    /// oder, wenn auf der Organisation nichts hängt, die Ableitung vom Nutzerkonto
    /// (has_claude_max/has_claude_pro). Den Anzeigenamen liefert <see cref="ClaudeAccount"/>.
    /// </summary>
    public static string? ParseTier(JsonElement wurzel)
    {
        // A non-object root gives null rather than a decoding error, unlike Parse.
        if (wurzel.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        string? rateTier = null;
        if (wurzel.TryGetProperty("organization", out var organization)
            && organization.ValueKind == JsonValueKind.Object)
        {
            // rate_limit_tier wins over seat_tier. A value that is not a JSON string counts as
            // absent.
            rateTier = Zeichenkette(organization, "rate_limit_tier")
                       ?? Zeichenkette(organization, "seat_tier");
        }
        if (rateTier is null
            && wurzel.TryGetProperty("account", out var account)
            && account.ValueKind == JsonValueKind.Object)
        {
            // has_claude_max is checked first, so an account with both flags set yields "max".
            // Only the JSON literal true counts: the text "true" or the number 1 does not.
            if (Wahr(account, "has_claude_max"))
            {
                rateTier = "max";
            }
            else if (Wahr(account, "has_claude_pro"))
            {
                rateTier = "pro";
            }
        }
        return string.IsNullOrEmpty(rateTier) ? null : ClaudeAccount.Describe(rateTier);
    }

    private static string? Zeichenkette(JsonElement objekt, string name) =>
        objekt.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;

    /// <summary>
    /// Any kind other than JsonValueKind.True, including a missing property, reads as false.
    /// </summary>
    private static bool Wahr(JsonElement objekt, string name) =>
        objekt.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Auswertung einer Antwort als Text. Wirft einen Decoding-Fehler, wenn der Text kein
    /// JSON-Objekt ist oder keine bekannte Posten-Form vorkommt.
    /// </summary>
    public static ClaudeLimits Parse(string json, DateTimeOffset? now = null)
    {
        JsonDocument document;
        try
        {
            // Only JsonException is translated into a decoding error; anything else thrown here
            // propagates unchanged.
            document = JsonDocument.Parse(json, JsonOptionen.Lesen);
        }
        catch (JsonException)
        {
            throw ProviderError.Decoding("kein JSON-Objekt");
        }
        // Disposes the document on both exits, the non-object throw and the normal return.
        using (document)
        {
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                throw ProviderError.Decoding("kein JSON-Objekt");
            }
            // Parsing happens inside the using because JsonElement values are invalid once the
            // document is disposed. The result must therefore carry only copied values, as Window
            // builds them.
            return Parse(document.RootElement, now ?? DateTimeOffset.UtcNow);
        }
    }

    internal static ClaudeLimits Parse(JsonElement root, DateTimeOffset now)
    {
        var u = Objekt(root, "usage") ?? Objekt(root, "limits") ?? root;
        // Yields null when five_hour is missing or has no recognisable percentage.
        var session = Window("5 Stunden", Feld(u, "five_hour"), minutes: Zeitmarke.FuenfStunden);

        // seven_day is preferred whenever the key is present at all. If it exists without a usable
        // percentage, weekly stays null and "weekly" is not tried.
        var weeklyValue = Feld(u, "seven_day") ?? Feld(u, "weekly");
        var weekly = Window("7 Tage", weeklyValue, minutes: Zeitmarke.SiebenTage);

        var scoped = new List<LimitWindow>();
        if (u.TryGetProperty("limits", out var posten) && posten.ValueKind == JsonValueKind.Array)
        {
            foreach (var post in posten.EnumerateArray())
            {
                // Only entries whose kind is the string "weekly_scoped" are considered. Any other
                // entry, or a non-object, is skipped.
                if (post.ValueKind != JsonValueKind.Object || Text(post, "kind") != "weekly_scoped")
                {
                    continue;
                }
                var scope = Objekt(post, "scope");
                var model = scope is { } sc ? Objekt(sc, "model") : null;
                var name = model is { } mo ? Text(mo, "display_name") : null;
                // The label must come from a string scope.model.display_name; entries without one
                // are dropped.
                if (name is null)
                {
                    continue;
                }
                var bezeichnung = Sanitize.Line(name, 40);
                // Names that sanitise to an empty label are dropped, so no window gets a blank
                // label.
                if (bezeichnung.Length == 0)
                {
                    continue;
                }
                // Entries without a known percentage give null here and are skipped silently.
                var window = Window(bezeichnung, post, minutes: Zeitmarke.SiebenTage);
                if (window is not null)
                {
                    scoped.Add(window);
                }
            }
        }

        // Fallback keys are read even when the array already produced windows. Overlapping labels
        // are resolved later by Tidy.
        foreach (var (schluessel, rueckfall) in Rueckfallschluessel)
        {
            if (Feld(u, schluessel) is not { } rohWert)
            {
                continue;
            }

            // An object lacking both utilization and used_percent is read as a map from model name
            // to window. For example, {"spark":{"utilization":40}} becomes the label "Spark" with
            // 40.
            if (rohWert.ValueKind == JsonValueKind.Object &&
                !rohWert.TryGetProperty("utilization", out _) &&
                !rohWert.TryGetProperty("used_percent", out _))
            {
                foreach (var eintrag in rohWert.EnumerateObject())
                {
                    if (Window(GrossGeschrieben(eintrag.Name), eintrag.Value, minutes: Zeitmarke.SiebenTage) is { } rueckfallfenster)
                    {
                        scoped.Add(rueckfallfenster);
                    }
                }
            }
            else if (Window(rueckfall, rohWert, minutes: Zeitmarke.SiebenTage) is { } rueckfallfenster)
            {
                scoped.Add(rueckfallfenster);
            }
        }

        // Throws only when all three sources are empty, so a response with nothing but scoped
        // windows is still accepted.
        if (session == null && weekly == null && scoped.Count == 0)
        {
            throw ProviderError.Decoding("keine bekannten Fenster in der Antwort");
        }
        // Only the scoped list is tidied; session and weekly pass through as found.
        return new(session, weekly, Tidy(scoped), now);
    }

    /// <summary>
    /// Entfernt Fenster mit gleichem Namen (ohne Groß-/Kleinschreibung; das erste gewinnt), sortiert
    /// nach Namen (CurrentCulture, bei Gleichstand ordinal) und begrenzt auf <see cref="MaximumScopedWindows"/>.
    /// </summary>
    internal static IReadOnlyList<LimitWindow> Tidy(IReadOnlyList<LimitWindow> windows)
    {
        ArgumentNullException.ThrowIfNull(windows);

        // The key is the invariant-lowercased label compared ordinally, so "Opus" and "opus"
        // collide. The first in input order wins, which puts array entries ahead of fallback
        // entries.
        var gesehen = new HashSet<string>(StringComparer.Ordinal);
        var tidy = new List<LimitWindow>();
        foreach (var posten in windows)
        {
            if (gesehen.Add(posten.Label.ToLowerInvariant()))
            {
                tidy.Add(posten);
            }
        }

        // The sort is culture-sensitive, so the order depends on the current culture. The ordinal
        // tie-break keeps the order deterministic when the culture treats two labels as equal.
        tidy.Sort((links, rechts) =>
        {
            var vergleich = string.Compare(links.Label, rechts.Label, StringComparison.CurrentCulture);
            return vergleich == 0
                ? string.CompareOrdinal(links.Label, rechts.Label)
                : vergleich;
        });
        // The cap is applied after sorting, so 15 windows keep the first 12 names and drop the
        // last three.
        return tidy.Count <= MaximumScopedWindows
            ? tidy
            : tidy.GetRange(0, MaximumScopedWindows);
    }

    /// Das Fenster eines Postens — <c>null</c>, wenn der Posten gar nicht vorliegt oder kein
    /// Objekt mit einem bekannten Prozentwert ist.
    internal static LimitWindow? Window(string label, JsonElement? value, int minutes)
    {
        // The reset date is optional; only the object shape and the percentage decide whether a
        // window exists.
        if (value is not { ValueKind: JsonValueKind.Object } dict || Percentage(dict) is not { } percent)
        {
            return null;
        }

        return new(label, percent, ResetDate(dict), minutes);
    }

    /// Der erste gefundene, bekannte Prozent-Schlüssel; sonst used/limit, falls beide vorliegen.
    internal static double? Percentage(JsonElement dict)
    {
        // Key order matters: the first key with a parsable value wins. A key that is present but
        // unparsable falls through to the next one.
        foreach (var schluessel in Prozentschluessel)
        {
            if (Feld(dict, schluessel) is { } roh && Numeric(roh) is { } wert)
            {
                return Clamped(wert);
            }
        }
        // Fallback from counts: used 30 with limit 120 gives 25. A limit of zero or below is
        // skipped, which avoids dividing by zero.
        if (Feld(dict, "used") is { } verwendet &&
            Numeric(verwendet) is { } genutzt &&
            Feld(dict, "limit") is { } geteilt &&
            Numeric(geteilt) is { } grenze &&
            grenze > 0)
        {
            return Clamped(genutzt / grenze * 100d);
        }
        return null;
    }

    /// Klemmt auf 0–100; NaN wird 0.
    internal static double Clamped(double value) =>
        double.IsNaN(value) ? 0 : Math.Min(Math.Max(value, 0), 100);

    /// Rücksetzdatum: ISO-8601-Text oder Unix-Zeit in Sekunden bzw. Millisekunden.
    internal static DateTimeOffset? ResetDate(JsonElement dict)
    {
        // As with percentages, a key that is present but unusable moves on to the next spelling.
        foreach (var schluessel in Zurueckgesetztschluessel)
        {
            if (Feld(dict, schluessel) is not { } roh)
            {
                continue;
            }

            // A string that is not ISO 8601 still reaches Numeric, so "1700000000" is read as Unix
            // seconds.
            if (roh.ValueKind == JsonValueKind.String &&
                Iso8601.Date(roh.GetString()) is { } datum)
            {
                return datum;
            }

            if (Numeric(roh) is { } zahl && double.IsFinite(zahl))
            {
                // Values above 1e11 are treated as milliseconds. For example, 1.7e12 becomes 1.7e9
                // seconds.
                return DateTimeOffset.UnixEpoch.AddSeconds(zahl > 1e11 ? zahl / 1000 : zahl);
            }
        }
        return null;
    }

    /// Zahl aus einer JSON-Zahl oder einem Text.
    internal static double? Numeric(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Number =>
            AusText(value.GetRawText()),
        JsonValueKind.String =>
            AusText(value.GetString()),
        _ => null,
    };

    /// <summary>
    /// JSON numbers arrive as their raw text, so both kinds share one parse path.
    /// </summary>
    private static double? AusText(string? roh)
    {
        if (string.IsNullOrWhiteSpace(roh))
        {
            return null;
        }
        // decimal is tried first for exact conversion of short decimals. Text outside decimal's
        // range, such as "1e300", falls back to double. The invariant culture requires '.', so
        // "12,5" fails both parses.
        if (decimal.TryParse(roh, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var decimalWert))
        {
            return (double)decimalWert;
        }
        return double.TryParse(roh, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var doubleWert) ? doubleWert : null;
    }

    /// <summary>
    /// Returns null when the receiver is not an object, so callers can pass any element without
    /// checking its kind first.
    /// </summary>
    private static JsonElement? Feld(JsonElement objekt, string name) =>
        objekt.ValueKind == JsonValueKind.Object && objekt.TryGetProperty(name, out var feld) ? feld : null;

    private static JsonElement? Objekt(JsonElement objekt, string name) =>
        Feld(objekt, name) is { ValueKind: JsonValueKind.Object } feld ? feld : null;

    private static string? Text(JsonElement objekt, string name) =>
        Feld(objekt, name) is { ValueKind: JsonValueKind.String } feld ? feld.GetString() : null;

    /// "spark" → "Spark"
    private static string GrossGeschrieben(string name) =>
        name.Length == 0 ? name : char.ToUpperInvariant(name[0]) + name[1..].ToLowerInvariant();
}
