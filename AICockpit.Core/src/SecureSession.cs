using System.Net.Http.Headers;

namespace AICockpit.Core;

/// <summary>
/// Ein HttpClient ohne Weiterleitungen, ohne Cookies und ohne Zwischenspeicher.
/// </summary>
public static class SecureSession
{
    /// <summary>
    /// Ohne Weiterleitung, ohne Cookies, mit Zeitgrenze (ohne Angabe 30 Sekunden) und <c>no-store</c>.
    /// </summary>
    /// <param name="timeout">Standardzeitgrenze der Gegenstelle.</param>
    public static HttpClient CreateNoRedirects(TimeSpan? timeout = null)
    {
        // Without automatic redirects a 3xx reaches the caller unchanged instead of leading to
        // another host.
        var client = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
        })
        {
            // Applies to the whole request including reading the body, unless a token cancels
            // earlier.
            Timeout = timeout ?? TimeSpan.FromSeconds(30),
        };

        // Jede Antwort kommt frisch; nichts wird zwischengespeichert.
        client.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue
        {
            NoCache = true,
            NoStore = true,
        };

        // Callers own the returned client; the handler is disposed with it.
        return client;
    }
}
