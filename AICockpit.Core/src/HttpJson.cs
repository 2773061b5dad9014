/*
 * Fetches a JSON object over HTTP and turns each failure into a ProviderError whose kind and text
 * come from a caller-supplied Messages record. GetAsync runs AttemptAsync, and if the error is
 * worth retrying it waits 1.5 seconds and sends one copy of the request built by Clone.
 * AttemptAsync maps transport exceptions and status codes to error kinds, and WurzelObjekt accepts
 * only an object root. RetryAfter reads the Retry-After header as seconds or as an HTTP date.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace AICockpit.Core;

public static class HttpJson
{
    public static async Task<JsonElement> GetAsync(HttpClient client, HttpRequestMessage request, Messages messages, CancellationToken ct = default)
    {
        try
        {
            return await AttemptAsync(client, request, messages, ct).ConfigureAwait(false);
        }
        catch (ProviderError error) when (error.IsWorthRetrying)
        {
            // Kurze Atempause, dann eine einzige zweite Anfrage – nie hämmern
            await Task.Delay(TimeSpan.FromMilliseconds(1_500), ct).ConfigureAwait(false);

            // A fresh message is needed because HttpClient refuses to send the same
            // HttpRequestMessage twice; the copy carries method, URI and headers only.
            using var second = Clone(request);
            return await AttemptAsync(client, second, messages, ct).ConfigureAwait(false);
        }
    }

    private static HttpRequestMessage Clone(HttpRequestMessage original)
    {
        var clone = new HttpRequestMessage(original.Method, original.RequestUri);
        foreach (var header in original.Headers)
            clone.Headers.TryAddWithoutValidation(header.Key, header.Value);

        return clone;
    }

    private static async Task<JsonElement> AttemptAsync(HttpClient client, HttpRequestMessage request, Messages messages, CancellationToken ct)
    {
        HttpResponseMessage response;
        string body;

        try
        {
            response = await client.SendAsync(request, ct).ConfigureAwait(false);
            body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        }
        catch (TaskCanceledException error) when (!ct.IsCancellationRequested)
        {
            // A TaskCanceledException while the caller's token is not cancelled comes from a
            // client timeout, so it counts as transient; real cancellation propagates unchanged.
            throw ProviderError.Transient(error.Message);
        }
        catch (HttpRequestException error)
        {
            throw ProviderError.Network(error.Message);
        }

        using (response)
        {
            // Only 200 yields a result; every other status, other 2xx codes included, throws.
            switch ((int) response.StatusCode)
            {
                case 200:
                    return WurzelObjekt(body);

                case 401:
                    // A prepared UnauthorizedSatz takes precedence over the plain Unauthorized
                    // text.
                    throw messages.UnauthorizedSatz is { } gesperrt
                        ? ProviderError.Unauthorized(gesperrt)
                        : ProviderError.Unauthorized(messages.Unauthorized);

                case 403:
                    {
                        var abgelehnt = ProviderError.Unauthorized(messages.Forbidden ?? messages.Unauthorized);
                        // Precedence for 403 is Forbidden text, then UnauthorizedSatz, then
                        // Unauthorized text; for example, Forbidden null with UnauthorizedSatz set
                        // gives the Satz.
                        throw messages.Forbidden is null && messages.UnauthorizedSatz is { } gesperrtAnlass
                            ? ProviderError.Unauthorized(gesperrtAnlass)
                            : abgelehnt;
                    }

                // Without a NotFound text, 404 falls through to default and becomes a network
                // error.
                case 404 when messages.NotFound is not null:
                    throw ProviderError.Unavailable(messages.NotFound);

                case 429:
                    // Text precedence is RateLimited, then RateLimitedSatz, then a generic
                    // sentence built from Subject; the server's Retry-After delay goes along in
                    // each case.
                    throw messages.RateLimited is not null
                        ? ProviderError.RateLimited(messages.RateLimited, RetryAfter(response))
                        : ProviderError.RateLimited(messages.RateLimitedSatz ?? CoreTexte.DrosseltGeradeSatz(messages.Subject), RetryAfter(response));

                case >= 500 and <= 599:
                    throw ProviderError.Transient(CoreTexte.AntworteteMitHttpSatz(messages.Subject, (int) response.StatusCode));

                default:
                    throw ProviderError.Network(CoreTexte.AntworteteMitHttpSatz(messages.Subject, (int) response.StatusCode));
            }
        }
    }

    private static JsonElement WurzelObjekt(string koerper)
    {
        try
        {
            using var dokument = JsonDocument.Parse(koerper, JsonOptionen.Lesen);
            // Clone copies the element out of the document, which is disposed when this block
            // ends; arrays, scalars and malformed text all end as a transient error.
            return dokument.RootElement.ValueKind == JsonValueKind.Object
                ? dokument.RootElement.Clone()
                : throw new JsonException();
        }
        catch (JsonException)
        {
            throw ProviderError.Transient("kein JSON-Objekt");
        }
    }

    public static TimeSpan? RetryAfter(HttpResponseMessage antwort, DateTimeOffset? jetzt = null)
        => antwort.Headers.TryGetValues("Retry-After", out var werte)
            ? RetryAfter(werte.FirstOrDefault(), jetzt)
            : (TimeSpan?) null;

    public static TimeSpan? RetryAfter(string? roh, DateTimeOffset? jetzt = null)
    {
        var text = roh?.Trim();
        if (string.IsNullOrEmpty(text))
            return null;

        // Delta-seconds form, with negatives clamped to zero: "2.5" gives 2.5 seconds, "-3" gives
        // zero.
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var sekunden))
            return TimeSpan.FromSeconds(Math.Max(0, sekunden));

        if (DateTimeOffset.TryParseExact(
            text,
            ["r", "ddd, dd MMM yyyy HH:mm:ss zzz", "ddd, dd MMM yyyy HH:mm:ss 'UTC'"],
            CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
            out var bis))
        {
            // HTTP-date form: a date 30 seconds after jetzt gives 30 seconds, and a past date
            // gives zero; jetzt defaults to the current UTC time.
            var warte = bis - (jetzt ?? DateTimeOffset.UtcNow);
            return warte > TimeSpan.Zero ? warte : TimeSpan.Zero;
        }

        return null;
    }

    public static HttpRequestMessage Request(Uri url, IReadOnlyDictionary<string, string> headers)
    {
        // Headers skip validation, so values are added as given.
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        foreach (var (key, value) in headers)
            request.Headers.TryAddWithoutValidation(key, value);

        return request;
    }

    /// <summary>
    /// Subject feeds the generic sentences; the optional texts fall back in the order AttemptAsync
    /// uses.
    /// </summary>
    public sealed record Messages(
        string Subject,
        string Unauthorized,
        string? Forbidden = null,
        string? NotFound = null,
        string? RateLimited = null,
        KernSatz? UnauthorizedSatz = null,
        KernSatz? RateLimitedSatz = null
    );
}
