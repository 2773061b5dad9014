using System.Globalization;
using System.Net;
using AICockpit.Core;
using AICockpit.Core.Abstractions;
using AICockpit.Oberflaeche;
using AICockpit.Oberflaeche.Modell;
using AICockpit.Platform;

namespace AICockpit.Tests;

/// <summary>
/// Die Karten der API-Anbieter, wie das Programm sie baut: ein hinterlegter Schlüssel, der Anbieter
/// antwortet über einen <see cref="AntwortHandler"/>, und die Karte zeigt die Zahlen in ihren Zeilen.
/// </summary>
public sealed class ApiKartenTests
{
    private static InMemoryCredentialStore Ablage(string konto, string schluessel)
    {
        var ablage = new InMemoryCredentialStore();
        ablage.Write(schluessel, konto);
        return ablage;
    }

    private static string Wert(Kartenmodell karte, string titel) => karte.Werte.First(w => w.Titel == titel).Wert;

    private static long Unix(DateTimeOffset zeit) => zeit.ToUnixTimeSeconds();

    // ---- OpenAI ------------------------------------------------------------------------------

    /// <summary>Die OpenAI-Admin-API: Kostenberichte (ungeteilt, je Modell, je Projekt), Projekte, Schlüssel, Token, Deckel.</summary>
    private static HttpResponseMessage OpenAi(HttpRequestMessage anfrage)
    {
        var pfad = anfrage.RequestUri!.AbsolutePath;
        var heute = new DateTimeOffset(DateTime.UtcNow.Date, TimeSpan.Zero);
        if (pfad.EndsWith("/api_keys"))
            return AntwortHandler.Json("""{"data":[{"id":"k1"},{"id":"k2"}]}""");
        if (pfad.EndsWith("/organization/projects"))
            return AntwortHandler.Json("""{"data":[{"id":"proj_a","name":"Webshop"}]}""");
        if (pfad.EndsWith("/usage/completions"))
            return AntwortHandler.Json("""{"data":[{"results":[{"input_tokens":1200,"output_tokens":300}]}]}""");
        if (pfad.EndsWith("/billing/subscription"))
            return AntwortHandler.Json("""{"hard_limit_usd":50}""");
        // Ein Eimer von heute und einer von vor 400 Tagen; jeder Bericht liest die Felder, die er braucht.
        return AntwortHandler.Json($$"""
            {"data":[
              {"start_time":{{Unix(heute)}},"results":[{"amount":{"value":4.25,"currency":"usd"},"line_item":"gpt-4o, input","project_id":"proj_a"}]},
              {"start_time":{{Unix(heute.AddDays(-400))}},"results":[{"amount":{"value":"10.00","currency":"usd"},"line_item":"gpt-4o, output","project_id":"proj_a"}]}
            ],"has_more":false}
            """);
    }

    private static async Task<OpenAiModell> OpenAiKarte()
    {
        var karte = new OpenAiModell(Ablage("openai-admin-key", "sk-admin"), new Einstellungen(),
            new HttpClient(new AntwortHandler(OpenAi)));
        await Kartenabruf.AbrufenAsync(karte);
        return karte;
    }

    [Fact]
    public async Task OpenAi_Karte_zeigt_Kosten_Token_Modelle_Projekte_und_Ausgabendeckel()
    {
        var karte = await OpenAiKarte();

        Assert.Null(karte.Fehler);
        Assert.Equal(Texte.Geld(4.25m, "USD"), Wert(karte, Texte.WertHeute));
        Assert.Equal(Texte.Geld(4.25m, "USD"), Wert(karte, Texte.WertMonat));
        Assert.Equal(Texte.Geld(14.25m, "USD"), Wert(karte, Texte.WertGesamt));
        Assert.Equal(Texte.TokenEinAus(Texte.Kompakt(1200), Texte.Kompakt(300)), Wert(karte, Texte.WertTokenMonat));
        // Je Modell (die Posten vor dem Komma zusammen) und je Projekt mit seinem Namen: Monat, daneben gesamt.
        Assert.Equal(Texte.Geld(4.25m, "USD"), Wert(karte, "gpt-4o"));
        Assert.Equal(Texte.GesamtNebentext(Texte.Geld(14.25m, "USD")), karte.Werte.First(w => w.Titel == "gpt-4o").Nebentext);
        Assert.Equal(Texte.Geld(4.25m, "USD"), Wert(karte, "Webshop"));
        // Ohne erfasste Aufladung keine Zahl als Guthaben; der Deckel des Kontos gibt den Balken.
        Assert.Equal(string.Empty, Wert(karte, Texte.WertGuthaben));
        Assert.Equal(Texte.FensterAusgabendeckel, Assert.Single(karte.Zeilen).Titel);
    }

    [Fact]
    public async Task OpenAi_Bericht_HTML_und_CSV_tragen_die_Zahlen_des_Monats()
    {
        var karte = await OpenAiKarte();
        var jetzt = DateTimeOffset.Now;

        var eingabe = karte.Berichtseingabe(jetzt)!;
        var html = CostReport.Html(eingabe);
        var csv = CostReport.Csv(eingabe);

        Assert.Equal(2, karte.Befehle.Count);
        Assert.Contains("4.25 USD", html);
        Assert.Contains("14.25 USD", html);
        Assert.Contains("Webshop", html);
        Assert.Contains("gpt-4o;4.25;14.25;USD", csv);
        Assert.Contains("Webshop;4.25;14.25;USD", csv);
        Assert.Contains(";4.25;;USD\r\n", csv);
    }

    // ---- die übrigen Karten ------------------------------------------------------------------

    [Fact]
    public async Task Anthropic_Karte_zeigt_Tag_Monat_Gesamt_und_Kostenzeilen()
    {
        static string Beginn(DateTimeOffset tag) => tag.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        var heute = new DateTimeOffset(DateTime.Today);
        var handler = new AntwortHandler(_ => AntwortHandler.Json($$"""
            {"data":[
              {"starting_at":"{{Beginn(heute)}}","results":[{"amount":"425","currency":"USD","description":"Claude Sonnet"}]},
              {"starting_at":"{{Beginn(heute.AddDays(-400))}}","results":[{"amount":1000,"currency":"USD","description":"Claude Opus"}]}
            ],"has_more":false}
            """));
        var karte = new AnthropicModell(Ablage("anthropic-admin-key", "sk-ant-admin"), new Einstellungen(), new HttpClient(handler));

        await Kartenabruf.AbrufenAsync(karte);

        Assert.Null(karte.Fehler);
        Assert.Equal(Texte.Geld(4.25m, "USD"), Wert(karte, Texte.WertHeute));
        Assert.Equal(Texte.Geld(4.25m, "USD"), Wert(karte, Texte.WertMonat));
        Assert.Equal(Texte.Geld(14.25m, "USD"), Wert(karte, Texte.WertGesamt));
        Assert.Equal(Texte.Geld(4.25m, "USD"), Wert(karte, "Claude Sonnet"));
        Assert.Equal(Texte.Geld(0m, "USD"), Wert(karte, "Claude Opus"));
    }

    [Fact]
    public async Task Kimi_Karte_zeigt_Guthaben_und_Coding_Kontingent_vom_Rechner_der_Region()
    {
        var handler = new AntwortHandler(anfrage => anfrage.RequestUri!.AbsolutePath.EndsWith("/usages")
            ? AntwortHandler.Json("""{"data":{"windows":[{"limit":"100","remaining":"25","resetTime":"2030-01-01T00:00:00Z"}]}}""")
            : AntwortHandler.Json("""{"code":0,"data":{"available_balance":49.5,"voucher_balance":10,"cash_balance":39.5}}"""));
        var ablage = Ablage("kimi-api-key", "sk-kimi");
        ablage.Write("kimi-coding-token", "kimi-coding-token");
        var karte = new KimiModell(ablage, new Einstellungen { KimiRegion = "china" }, new HttpClient(handler));

        await Kartenabruf.AbrufenAsync(karte);

        Assert.Null(karte.Fehler);
        Assert.Contains(handler.Anfragen, a => a.RequestUri!.Host == "api.moonshot.cn");
        Assert.Equal(Texte.EtikettKimiChina, karte.Etikett);
        Assert.Equal(Texte.Geld(49.5m, "CNY"), Wert(karte, Texte.WertGuthaben));
        Assert.Equal(Texte.Geld(10m, "CNY"), Wert(karte, Texte.WertGutschein));
        Assert.Equal(Texte.Geld(39.5m, "CNY"), Wert(karte, Texte.WertBarguthaben));
        Assert.Equal(Texte.FensterCodingKontingent, Assert.Single(karte.Zeilen).Titel);
        Assert.Equal(75, Assert.Single(karte.Ringwerte, r => r.Kennung == "kimi-coding").Prozent, 3);
    }

    [Fact]
    public async Task OpenRouter_Karte_zeigt_Verbrauch_und_Schluesselguthaben()
    {
        var handler = new AntwortHandler(_ => AntwortHandler.Json("""
            {"data":{"usage":12.5,"usage_daily":0.5,"usage_weekly":2,"usage_monthly":"7.25","limit":20,"limit_remaining":7.5,
                     "limit_reset":"monthly","byok_usage_monthly":0,"is_free_tier":false}}
            """));
        var karte = new OpenRouterModell(Ablage("openrouter-api-key", "sk-or"), new Einstellungen(), new HttpClient(handler));

        await Kartenabruf.AbrufenAsync(karte);

        Assert.Null(karte.Fehler);
        Assert.Equal(Texte.Geld(0.5m, "USD"), Wert(karte, Texte.WertHeute));
        Assert.Equal(Texte.Geld(2m, "USD"), Wert(karte, Texte.WertWoche));
        Assert.Equal(Texte.Geld(7.25m, "USD"), Wert(karte, Texte.WertMonat));
        Assert.Equal(Texte.Geld(12.5m, "USD"), Wert(karte, Texte.WertGesamt));
        var zeile = Assert.Single(karte.Zeilen);
        Assert.Equal(Texte.FensterSchluesselguthaben, zeile.Titel);
        Assert.Equal(Texte.RhythmusZeile(Texte.RhythmusMonatlich), zeile.Zuruecksetzung);
        Assert.Equal(62.5, Assert.Single(karte.Ringwerte).Prozent, 3);
    }

    [Fact]
    public async Task Xai_Karte_zeigt_Guthaben_und_Deckel_des_ersten_Teams_oder_des_eingestellten()
    {
        var handler = new AntwortHandler(anfrage => anfrage.RequestUri!.AbsolutePath switch
        {
            "/auth/teams" => AntwortHandler.Json("""{"teams":[{"teamId":"team-1","name":"Labor"},{"teamId":"team-2"}]}"""),
            var pfad when pfad.EndsWith("/prepaid/balance") => AntwortHandler.Json("""{"total":{"val":"-2371"}}"""),
            _ => AntwortHandler.Json("""{"spendingLimits":{"effectiveSl":{"val":"5000"},"hardSlAuto":{"val":"10000"}}}"""),
        });
        var einstellungen = new Einstellungen();
        var karte = new XaiModell(Ablage(CredentialAccount.XaiManagementKey, "xai-mgmt"), einstellungen, new HttpClient(handler));

        await Kartenabruf.AbrufenAsync(karte);

        Assert.Null(karte.Fehler);
        Assert.Equal("Bearer xai-mgmt", handler.Anfragen[0].Headers.Authorization!.ToString());
        Assert.Equal(XAIClient.GuthabenUrl("team-1"), handler.Anfragen.Last(a => a.RequestUri!.AbsolutePath.EndsWith("/balance")).RequestUri);
        Assert.Equal(Texte.Geld(23.71m, "USD"), Wert(karte, Texte.WertGuthaben));
        Assert.Equal(Texte.Geld(50m, "USD"), Wert(karte, Texte.FensterAusgabendeckel));
        Assert.Equal(Texte.FensterAusgabendeckel, Assert.Single(karte.Zeilen).Titel);
        // Der Ring, den die Anzeige-Einstellungen anbieten: ausgegeben ist (50 − 23,71) / 50.
        Assert.Equal(52.58, Assert.Single(karte.Ringwerte, r => r.Kennung == "xai-deckel").Prozent, 2);

        // Ein eingestelltes Team gilt ohne Frage nach den Teams.
        einstellungen.XaiTeamId = "team-9";
        handler.Anfragen.Clear();
        await Kartenabruf.AbrufenAsync(karte);

        Assert.DoesNotContain(handler.Anfragen, a => a.RequestUri == XAIClient.TeamsUrl);
        Assert.Contains(handler.Anfragen, a => a.RequestUri == XAIClient.GuthabenUrl("team-9"));
    }

    [Fact]
    public async Task Copilot_Karte_zeigt_Anfragen_Inbegriffenes_Berechnetes_und_Modelle()
    {
        var handler = new AntwortHandler(anfrage => anfrage.RequestUri!.AbsolutePath == "/user"
            ? AntwortHandler.Json("""{"login":"octo"}""")
            : AntwortHandler.Json("""
                {"timePeriod":{"year":2025,"month":6},"usageItems":[
                  {"model":"GPT-5","unitType":"credits","grossQuantity":90,"discountQuantity":75,"netQuantity":15,"netAmount":0.6},
                  {"model":"Claude Sonnet 4","unitType":"credits","grossQuantity":30,"discountQuantity":25,"netQuantity":5,"netAmount":0.2}]}
                """));
        var karte = new CopilotModell(Ablage("github-token", "github_pat_x"), new Einstellungen(), new HttpClient(handler));

        await Kartenabruf.AbrufenAsync(karte);

        Assert.Null(karte.Fehler);
        Assert.Contains(handler.Anfragen, a => a.RequestUri == CopilotClient.KreditUrl("octo"));
        Assert.Equal(Texte.CopilotAnfragenzahl(120), Wert(karte, Texte.CopilotZaehler(CopilotClient.Abrechnung.AiCredits)));
        Assert.Equal(Texte.CopilotAnfragenzahl(100), Wert(karte, Texte.CopilotVomAboGedeckt));
        Assert.Equal(Texte.CopilotAnfragenzahl(20), Wert(karte, Texte.CopilotZusaetzlichBerechnet));
        Assert.Equal(Texte.Geld(0.8m, "USD"), Wert(karte, Texte.CopilotMehrverbrauch));
        Assert.Equal(Texte.CopilotAnfragenzahl(90), Wert(karte, "GPT-5"));
    }

    [Fact]
    public async Task DeepSeek_Karte_zeigt_Guthaben_Gutschein_und_Bargeld()
    {
        var handler = new AntwortHandler(_ => AntwortHandler.Json("""
            {"is_available":true,"balance_infos":[{"currency":"CNY","total_balance":"110.00","granted_balance":"10.00","topped_up_balance":"100.00"}]}
            """));
        var karte = new DeepSeekModell(Ablage("deepseek-api-key", "sk-ds"), new Einstellungen(), new HttpClient(handler));

        await Kartenabruf.AbrufenAsync(karte);

        Assert.Null(karte.Fehler);
        Assert.Equal(Texte.Geld(110m, "CNY"), Wert(karte, Texte.WertGuthaben));
        Assert.Equal(Texte.Geld(10m, "CNY"), Wert(karte, Texte.WertGutschein));
        Assert.Equal(Texte.Geld(100m, "CNY"), Wert(karte, Texte.WertBarguthaben));
    }

    // ---- Fehlerwege --------------------------------------------------------------------------

    public delegate Kartenmodell Kartenbau(ICredentialStore ablage, Einstellungen einstellungen, HttpClient netz);

    /// <summary>Jede Karte mit ihrem Schlüsselkonto, dem Text ohne Schlüssel und dem Zugangshinweis.</summary>
    public static TheoryData<Kartenbau, string, string, string> Karten() => new()
    {
        { (a, e, n) => new OpenAiModell(a, e, n), "openai-admin-key", Texte.KeinSchluesselOpenAi, Texte.ZugangOpenAi },
        { (a, e, n) => new AnthropicModell(a, e, n), "anthropic-admin-key",
            $"{Texte.KeinSchluesselAnthropic} {Texte.AnthropicNichtDasAbo}", Texte.ZugangAnthropic },
        { (a, e, n) => new KimiModell(a, e, n), "kimi-api-key", Texte.KeinSchluesselKimi, Texte.ZugangKimi },
        { (a, e, n) => new OpenRouterModell(a, e, n), "openrouter-api-key", Texte.KeinSchluesselOpenRouter, Texte.ZugangOpenRouter },
        { (a, e, n) => new XaiModell(a, e, n), CredentialAccount.XaiManagementKey, Texte.KeinSchluesselXai, Texte.ZugangXai },
        { (a, e, n) => new CopilotModell(a, e, n), "github-token", Texte.CopilotKeinToken, Texte.CopilotZugangPruefen },
        { (a, e, n) => new DeepSeekModell(a, e, n), "deepseek-api-key", Texte.KeinSchluesselDeepSeek, Texte.ZugangDeepSeek },
    };

    [Theory]
    [MemberData(nameof(Karten))]
    public async Task Ohne_Schluessel_zeigt_die_Karte_dass_sie_nicht_eingerichtet_ist(
        Kartenbau bau, string konto, string ohneSchluessel, string zugang)
    {
        _ = zugang;
        var handler = new AntwortHandler(_ => throw new InvalidOperationException("ohne Schlüssel keine Anfrage"));
        var ablage = new InMemoryCredentialStore();
        ablage.Write("   ", konto);
        var karte = bau(ablage, new Einstellungen(), new HttpClient(handler));

        await Kartenabruf.AbrufenAsync(karte);

        Assert.Empty(handler.Anfragen);
        Assert.Equal(ohneSchluessel, karte.Fehler);
        Assert.False(karte.HatInhalt);
        Assert.False(karte.ZeigtZugangshinweis);
    }

    [Theory]
    [MemberData(nameof(Karten))]
    public async Task Ein_abgewiesener_Schluessel_401_raeumt_die_Karte_und_zeigt_den_Zugangshinweis(
        Kartenbau bau, string konto, string ohneSchluessel, string zugang)
    {
        _ = ohneSchluessel;
        var handler = new AntwortHandler(_ => AntwortHandler.Json("""{"error":{"message":"invalid key"}}""", HttpStatusCode.Unauthorized));
        var karte = bau(Ablage(konto, "falsch"), new Einstellungen(), new HttpClient(handler));

        await Kartenabruf.AbrufenAsync(karte);

        Assert.NotEmpty(handler.Anfragen);
        Assert.True(karte.ZeigtZugangshinweis);
        Assert.Equal(zugang, karte.Fehler);
        Assert.False(karte.HatInhalt);
    }

    [Fact]
    public async Task Gedrosselt_429_wartet_die_genannte_Frist_ab_und_laesst_die_letzte_Zahl_stehen()
    {
        var gedrosselt = false;
        var handler = new AntwortHandler(_ =>
        {
            if (!gedrosselt)
                return AntwortHandler.Json("""{"is_available":true,"balance_infos":[{"currency":"USD","total_balance":"42.00"}]}""");
            var antwort = AntwortHandler.Json("""{"error":{"message":"rate limited"}}""", HttpStatusCode.TooManyRequests);
            antwort.Headers.Add("Retry-After", "800");
            return antwort;
        });
        var karte = new DeepSeekModell(Ablage("deepseek-api-key", "sk-ds"), new Einstellungen(), new HttpClient(handler));
        await Kartenabruf.AbrufenAsync(karte);

        gedrosselt = true;
        var vorher = DateTimeOffset.UtcNow;
        await Kartenabruf.AbrufenAsync(karte);

        // Die Karte wartet mindestens die genannten 800 Sekunden (der Takt allein wären 300).
        Assert.True(karte.Zustand.NaechsterVersuch >= vorher.AddSeconds(799));
        Assert.True(karte.Zustand.SollAussetzen(vorher.AddSeconds(700)));
        Assert.NotNull(karte.Fehler);
        Assert.Equal(Texte.Geld(42m, "USD"), Wert(karte, Texte.WertGuthaben));
    }
}
