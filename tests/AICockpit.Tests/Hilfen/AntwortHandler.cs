using System.Net;
using System.Text;

namespace AICockpit.Tests;

/// <summary>
/// Beantwortet jede Anfrage eines <see cref="HttpClient"/> mit einer vorbereiteten Antwort, ohne Netz.
/// Die gestellten Anfragen bleiben in <see cref="Anfragen"/> zum Nachsehen.
/// </summary>
public sealed class AntwortHandler(Func<HttpRequestMessage, HttpResponseMessage> antwort) : HttpMessageHandler
{
    public List<HttpRequestMessage> Anfragen { get; } = [];

    /// <summary>Eine JSON-Antwort mit dem gegebenen Status.</summary>
    public static HttpResponseMessage Json(string inhalt, HttpStatusCode status = HttpStatusCode.OK)
        => new(status) { Content = new StringContent(inhalt, Encoding.UTF8, "application/json") };

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Anfragen.Add(request);
        return Task.FromResult(antwort(request));
    }
}
