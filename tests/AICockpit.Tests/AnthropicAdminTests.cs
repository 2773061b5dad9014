using System.Globalization;
using System.Net;
using AICockpit.Core;

namespace AICockpit.Tests;

public sealed class AnthropicAdminTests
{
    // Der Abruf rechnet Tage und Monat in Ortszeit; die Eimer beginnen daher mittags Ortszeit,
    // damit der Test in jeder Zeitzone auf denselben Kalendertag fällt.
    private static string Mittag(int monat, int tag) =>
        new DateTimeOffset(new DateTime(2025, monat, tag, 12, 0, 0, DateTimeKind.Local)).UtcDateTime
            .ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    [Fact]
    public async Task Kostenbericht_liefert_Tag_Monat_Gesamt_Zeilen_und_Tagesreihe()
    {
        // Beträge in Cent, als Zeichenfolge oder Zahl; die zweite Seite kommt über next_page.
        string seite1 = $$"""
            {"data":[
              {"starting_at":"{{Mittag(5, 20)}}","results":[{"amount":"1250","currency":"usd","description":"Claude Sonnet"}]},
              {"starting_at":"{{Mittag(6, 2)}}","results":[
                {"amount":"300","currency":"USD","description":"Claude Sonnet"},
                {"amount":200,"currency":"USD","description":"Claude Haiku"}]}
            ],"has_more":true,"next_page":"seite-2"}
            """;
        string seite2 = $$"""
            {"data":[{"starting_at":"{{Mittag(6, 15)}}","results":[{"amount":"150","currency":"USD","description":"Claude Haiku"}]}],
             "has_more":false,"next_page":null}
            """;
        // Ohne Gruppierung nach description nennt die API keine Zeilen; der Abruf muss sie erbitten.
        var handler = new AntwortHandler(anfrage => !anfrage.RequestUri!.Query.Contains("group_by[]=description")
            ? AntwortHandler.Json("{}", HttpStatusCode.BadRequest)
            : AntwortHandler.Json(anfrage.RequestUri.Query.Contains("page=seite-2") ? seite2 : seite1));
        var jetzt = new DateTimeOffset(new DateTime(2025, 6, 15, 18, 0, 0, DateTimeKind.Local));

        var kosten = await new AnthropicAdminClient(new HttpClient(handler)).FetchAsync("sk-ant-admin-test", jetzt);

        Assert.Equal(2, handler.Anfragen.Count);
        Assert.Equal("sk-ant-admin-test", handler.Anfragen[0].Headers.GetValues("x-api-key").Single());
        Assert.Equal(1.50m, kosten.Today);
        Assert.Equal(6.50m, kosten.Month);
        Assert.Equal(19.00m, kosten.Total);
        Assert.Equal(new DateTime(2025, 5, 20), kosten.Since!.Value.DateTime);
        Assert.Equal("USD", kosten.Currency);
        Assert.Equal(jetzt, kosten.FetchedAt);
        // Nach Monatsverbrauch geordnet: Haiku 3,50 vor Sonnet 3,00 (Sonnet gesamt 15,50).
        Assert.Equal(new[] { ("Claude Haiku", 3.50m, 3.50m), ("Claude Sonnet", 3.00m, 15.50m) },
            kosten.Lines.Select(z => (z.Name, z.Month, z.Total)));
        Assert.Equal(new[] { (new DateTime(2025, 5, 20), 12.5), (new DateTime(2025, 6, 2), 5.0), (new DateTime(2025, 6, 15), 1.5) },
            kosten.Daily.Select(w => (w.At.DateTime, w.Value)));
    }

    // Ein 401 räumt die Karte (ApiKartenTests); ein 403 nennt eigens den fehlenden Admin-Schlüssel.
    [Fact]
    public async Task Schluessel_ohne_Kostenrecht_meldet_Unauthorized_mit_Anthropic_Text()
    {
        var handler = new AntwortHandler(_ => AntwortHandler.Json("""{"type":"error"}""", HttpStatusCode.Forbidden));

        var fehler = await Assert.ThrowsAsync<ProviderError>(
            () => new AnthropicAdminClient(new HttpClient(handler)).FetchAsync("falsch", DateTimeOffset.Now));

        Assert.Equal(ProviderErrorKind.Unauthorized, fehler.Kind);
        Assert.StartsWith("Der Schlüssel darf keine Kostendaten lesen", fehler.Detail);
    }
}
