/*
 * Exercises the Claude and ChatGPT/Codex cards without a network. Each test gives a usage client,
 * a sign-in flow or a card model an HttpClient built on AntwortHandler. It then checks both the
 * requests that handler recorded and what the card shows. Tokens pass through
 * InMemoryCredentialStore, so the sign-in tests also check the key a token is stored under and
 * whether a card built on that store counts as signed in. Card models are driven through
 * Kartenabruf, which waits for the card's change event. The file-based Codex fallback reads from a
 * temporary home folder that each test gets for itself.
 */
using System.Net;
using System.Text;
using System.Web;
using AICockpit.Core;
using AICockpit.Core.Abstractions;
using AICockpit.Oberflaeche;
using AICockpit.Oberflaeche.Modell;
using AICockpit.Platform;

namespace AICockpit.Tests;

// Die Texte der Karten hängen an der eingestellten Sprache, die andere Tests umschalten.
[Collection("Sprache")]
public sealed class ClaudeCodexTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own empty home folder;
    /// Dispose removes it with all contents.
    /// </summary>
    private readonly string _home = Directory.CreateTempSubdirectory("karten-").FullName;

    public void Dispose() => Directory.Delete(_home, true);

    // ----- Claude -----

    [Fact]
    public async Task Claude_Nutzung_ergibt_die_Zeilen_der_Karte_mit_Zeitmarke_Tempo_und_Tarif()
    {
        // A fixed clock makes the elapsed share of each window exact: the five-hour window resets
        // two hours after this moment, so 180 of 300 minutes have passed.
        var jetzt = new DateTimeOffset(2025, 6, 1, 12, 0, 0, TimeSpan.Zero);
        // The utilizations come in as a number and as a string ("80.5"), so the parser has to
        // accept both forms; the scoped weekly entry becomes the single WeeklyScoped window.
        string nutzung = """
            {"five_hour":{"utilization":42,"resets_at":"2025-06-01T14:00:00Z"},
             "seven_day":{"utilization":"80.5","resets_at":"2025-06-02T12:00:00Z"},
             "limits":[{"kind":"weekly_scoped","scope":{"model":{"display_name":"Opus"}},"utilization":95,"resets_at":"2025-06-04T12:00:00Z"}]}
            """;
        // One handler serves both calls: the profile address gets the tier JSON, every other
        // request gets the usage JSON.
        var handler = new AntwortHandler(anfrage => AntwortHandler.Json(anfrage.RequestUri == ClaudeUsageClient.ProfileUrl
            ? """{"organization":{"rate_limit_tier":"default_claude_max_5x"}}"""
            : nutzung));
        var abfrage = new ClaudeUsageClient(new HttpClient(handler));

        // The token is passed in directly, and the fixed time feeds the window calculations.
        var limits = await abfrage.FetchAsync("zugang", jetzt);
        var tarif = await abfrage.FetchTierAsync("zugang");

        // Only the first recorded request is checked for the bearer header.
        Assert.Equal("Bearer zugang", handler.Anfragen[0].Headers.GetValues("Authorization").Single());
        // The raw tier string from the profile is turned into a readable tier name.
        Assert.Equal("Max 5×", tarif);
        // Die Zeilen so, wie die Karte sie baut: Schwellen und Zeitmarke aus den Vorgaben der Einstellungen.
        var einstellungen = new Einstellungen();
        // Builds a line the same way the card does, so the colour, time mark and projection rules
        // run exactly as in the UI.
        Limitzeile Zeile(LimitWindow fenster) => new(fenster.Label, fenster, einstellungen.WarnThreshold,
            einstellungen.CriticalThreshold, ProzentAnzeige.Verbraucht, zeitmarke: einstellungen.ZeigeZeitmarke, jetzt: jetzt);
        var fuenf = Zeile(limits.FiveHour!);
        var woche = Zeile(limits.Weekly!);
        var opus = Zeile(Assert.Single(limits.WeeklyScoped));

        // With the default thresholds (75 and 90, as the notification tests use them), 42 stays on
        // the accent colour, 80.5 passes the warning and 95 the critical level.
        Assert.Equal((42d, "accent"), (fuenf.Prozent, fuenf.Farbschluessel));
        Assert.Equal((80.5, "orange"), (woche.Prozent, woche.Farbschluessel));
        Assert.Equal(("Opus", 95d, "red"), (opus.Titel, opus.Prozent, opus.Farbschluessel));
        // 180 von 300 Minuten vergangen: die Marke steht bei 60 %, 42 % liegen unter dem Plan.
        Assert.Equal(0.6, fuenf.ZeitmarkeVor, 3);
        Assert.False(fuenf.UeberPlan);
        // The scoped weekly line is four days (5760 of 10080 minutes) into its window, about 57 %,
        // yet already 95 % used, so it is over plan.
        Assert.True(opus.UeberPlan);
        // Tempo: 42 % nach 3 Stunden reichen bis zum Ablauf für 70 %; die Woche für knapp 94 %.
        Assert.Equal(70, fuenf.Tempo!.AmEnde, 3);
        Assert.Null(fuenf.Tempo.VollUm);
        // The week: 80.5 × 10080 / 8640 ≈ 93.9 %, under the critical level, so no projection
        // warning.
        Assert.False(woche.HochrechnungWarnt);
        // 95 % nach vier Tagen: in gut fünf Stunden voll, lange vor dem Ablauf.
        Assert.Equal(jetzt.AddMinutes(5 / (95.0 / 5760)).ToUnixTimeSeconds(), opus.Tempo!.VollUm!.Value.ToUnixTimeSeconds());
        Assert.True(opus.HochrechnungWarnt);
    }

    [Fact]
    public async Task Claude_Anmeldung_ueber_den_Rueckkanal_legt_die_Tokens_fuer_die_Karte_ab()
    {
        // Filled by the token handler below, so the test can inspect the body of the code
        // exchange.
        string? tokenanfrage = null;
        var handler = new AntwortHandler(anfrage =>
        {
            // The handler delegate is synchronous, so the body is read with .Result.
            tokenanfrage = anfrage.Content!.ReadAsStringAsync().Result;
            return AntwortHandler.Json("""{"access_token":"neu","refresh_token":"erneuern","expires_in":3600}""");
        });
        // A second, real client plays the browser and calls the local callback that SignInAsync
        // opens.
        using var browser = new HttpClient();
        Task<string>? rueckruf = null;

        // Der "Browser" ruft den Rückkanal mit Code und State aus der Anmeldeadresse.
        var tokens = await new ClaudeAuth(new HttpClient(handler)).SignInAsync(adresse =>
        {
            // The query of the sign-in address carries the redirect target and the state value
            // that the callback has to return.
            var angaben = HttpUtility.ParseQueryString(adresse.Query);
            // Only the host is replaced; the port and path of the redirect target stay.
            var rueckweg = new UriBuilder(angaben["redirect_uri"]!) { Host = "127.0.0.1" }.Uri;
            // The state is echoed back unchanged; the code "abc" must then show up in the token
            // exchange.
            rueckruf = browser.GetStringAsync(new Uri(rueckweg, "?code=abc&state=" + angaben["state"]));
        });
        // Awaiting the callback response makes sure the browser side has finished before the
        // assertions.
        await rueckruf!;

        // The exchange is sent as JSON and carries the code from the callback together with a PKCE
        // verifier.
        Assert.Contains("\"code\":\"abc\"", tokenanfrage);
        Assert.Contains("\"code_verifier\":", tokenanfrage);
        var ablage = new InMemoryCredentialStore();
        // Tokens for the first account are read back below under the key "claude-oauth".
        ablage.WriteTokens(tokens, Konto.Zugang(KontoKennung.Eins));
        Assert.Equal("erneuern", ablage.ReadTokens("claude-oauth")!.RefreshToken);
        // The card reads its tokens from the same store; a stored refresh token is enough for it
        // to count as signed in with no access problem.
        using var karte = new ClaudeModell(ablage, new Einstellungen(), KontoKennung.Eins);
        Assert.True(karte.Angemeldet);
        Assert.Null(karte.Zugangsproblem);
    }

    [Fact]
    public async Task Claude_abgewiesener_Zugang_und_Erneuerung_behalten_den_Refresh_Token()
    {
        // A 401 from the usage endpoint surfaces as a ProviderError of kind Unauthorized, not as a
        // plain HTTP exception.
        var abgewiesen = await Assert.ThrowsAsync<ProviderError>(() => new ClaudeUsageClient(new HttpClient(
            new AntwortHandler(_ => AntwortHandler.Json("{}", HttpStatusCode.Unauthorized)))).FetchAsync("alt"));
        Assert.Equal(ProviderErrorKind.Unauthorized, abgewiesen.Kind);

        // Die Antwort der Erneuerung trägt keinen neuen Refresh-Token: der alte bleibt.
        var erneuert = await new ClaudeAuth(new HttpClient(new AntwortHandler(
            _ => AntwortHandler.Json("""{"access_token":"neu","expires_in":3600}""")))).RefreshAsync(
            new OAuthTokens("alt", "erneuern", DateTimeOffset.UtcNow.AddHours(-1)));
        // expires_in of 3600 seconds places the new expiry an hour ahead, so the refreshed token
        // is not expired.
        Assert.Equal(("neu", "erneuern", false), (erneuert.AccessToken, erneuert.RefreshToken, erneuert.IsExpired));

        // Eine abgelehnte Erneuerung ist wieder "abgewiesen": die Karte bittet dann um neue Anmeldung.
        var abgelehnt = await Assert.ThrowsAsync<ProviderError>(() => new ClaudeAuth(new HttpClient(new AntwortHandler(
            _ => AntwortHandler.Json("""{"error":"invalid_grant"}""", HttpStatusCode.BadRequest)))).RefreshAsync(erneuert));
        // A 400 with invalid_grant is mapped to the same Unauthorized kind as a rejected access
        // token.
        Assert.Equal(ProviderErrorKind.Unauthorized, abgelehnt.Kind);
    }

    // ----- ChatGPT/Codex -----

    [Fact]
    public async Task ChatGpt_Karte_mit_hinterlegtem_Token_zeigt_Fenster_Tarif_und_Guthaben()
    {
        var ablage = new InMemoryCredentialStore();
        // The account id on the token is what the usage request must send as a header.
        ablage.WriteCodexToken(new CodexToken("zugang", "erneuern", accountId: "konto-1"));
        // Routes by path: the usage endpoint, the credit-usage events, and every other address
        // answers with the list of available credits.
        var handler = new AntwortHandler(anfrage => anfrage.RequestUri!.AbsolutePath switch
        {
            "/backend-api/wham/usage" => AntwortHandler.Json("""
                {"plan_type":"plus","credits":{"balance":"42.5"},"rate_limit":{
                 "primary_window":{"used_percent":30,"limit_window_seconds":18000,"reset_at":4102444800},
                 "secondary_window":{"used_percent":60,"limit_window_seconds":604800,"reset_at":4102444800}}}
                """),
            "/backend-api/wham/usage/credit-usage-events" => AntwortHandler.Json("""{"data":[{"credit_amount":12.5}]}"""),
            _ => AntwortHandler.Json("""{"credits":[{"status":"available","expires_at":"2099-01-01T00:00:00Z"}]}"""),
        });
        // The temporary home keeps the card away from any real session logs on the machine.
        using var karte = new CodexModell(new Einstellungen(), ablage, new PathProvider(_home, _home), new HttpClient(handler));

        // The fetch is asynchronous; Kartenabruf returns only once the card reports its change.
        await Kartenabruf.AbrufenAsync(karte);

        Assert.Null(karte.Fehler);
        Assert.Equal("konto-1", handler.Anfragen[0].Headers.GetValues("ChatGPT-Account-Id").Single());
        // 18000 seconds are five hours and 604800 seconds are seven days, so the two windows get
        // those titles in that order.
        Assert.Equal([(Texte.FensterFuenfStunden, 30d), (Texte.FensterSiebenTage, 60d)],
            karte.Zeilen.Select(z => (z.Titel, z.Prozent)));
        // The plan "plus" is shown as "Plus", the balance and the consumed credits become credit
        // texts, and the single available credit entry is counted as one window reset.
        Assert.Equal([(Texte.WertTarif, "Plus"), (Texte.WertGuthabenCodex, Texte.Credits(42.5m)),
                (Texte.WertVerbraucht, Texte.Credits(12.5m)), (Texte.WertFensterReset, Texte.Anzahl(1))],
            karte.Werte.Select(w => (w.Titel, w.Wert)));
    }

    [Fact]
    public async Task ChatGpt_Karte_ohne_Token_und_App_Server_liest_das_neueste_Sitzungsprotokoll()
    {
        // One session-log line whose five-hour and weekly percentages are filled in through the
        // placeholders.
        static string Zeile(string fuenf, string woche) =>
            """{"timestamp":"2025-06-01T10:00:00Z","type":"event_msg","payload":{"type":"token_count","rate_limits":{"plan_type":"pro","primary":{"used_percent":FUENF,"window_minutes":300,"resets_at":1748779200},"secondary":{"used_percent":WOCHE,"window_minutes":10080,"resets_at":1749200000}}}}"""
                .Replace("FUENF", fuenf).Replace("WOCHE", woche);
        // Logs are sorted into nested year/month/day folders under .codex/sessions in the home
        // folder.
        var tag = Directory.CreateDirectory(Path.Combine(_home, ".codex", "sessions", "2025", "06", "01")).FullName;
        var aelter = Path.Combine(tag, "rollout-2025-06-01T08-00-00-a.jsonl");
        File.WriteAllText(aelter, Zeile("90", "90") + "\n");
        // The older log gets a write time two hours back, so only the newer log counts as the
        // latest.
        File.SetLastWriteTimeUtc(aelter, DateTime.UtcNow.AddHours(-2));
        // The newer log ends with a line without rate limits, so the values have to come from its
        // earlier token_count line.
        File.WriteAllText(Path.Combine(tag, "rollout-2025-06-01T10-00-00-b.jsonl"),
            Zeile("12.5", "48") + "\n" + """{"type":"event_msg","payload":{"type":"agent_message"}}""" + "\n");
        // Any network call would throw here; with no stored token the card must not call the
        // network at all.
        var handler = new AntwortHandler(_ => throw new InvalidOperationException("kein Abruf ohne Token"));
        // A codex binary that does not exist means the app server cannot start, which leaves the
        // session log as the source.
        var einstellungen = new Einstellungen { CodexBinaryPath = Path.Combine(_home, "fehlt", "codex") };
        using var karte = new CodexModell(einstellungen, new InMemoryCredentialStore(), new PathProvider(_home, _home), new HttpClient(handler));

        await Kartenabruf.AbrufenAsync(karte);

        Assert.Empty(handler.Anfragen);
        Assert.False(karte.Angemeldet);
        // 12.5 and 48 come from the newer log, not the 90s from the older one.
        Assert.Equal([12.5, 48], karte.Zeilen.Select(z => z.Prozent));
        Assert.Contains(karte.Werte, w => w.Titel == Texte.WertQuelle && w.Wert == Texte.QuelleSitzungsprotokoll);
        // Die Werte aus dem Protokoll stehen neben dem Hinweis, dass Codex nicht angemeldet ist.
        Assert.Equal(Texte.CodexNichtAngemeldet, karte.Fehler);
    }

    [Fact]
    public async Task ChatGpt_Anmeldung_mit_Geraetecode_legt_den_Token_unter_codex_oauth_ab()
    {
        var ablauf = DateTimeOffset.UtcNow.AddHours(1);
        // The access token's exp claim is what ExpiresAt is read from later.
        var zugang = Jwt("{\"exp\":" + ablauf.ToUnixTimeSeconds() + "}");
        // The ID token carries the account id and plan type under a namespaced claim; the stored
        // token takes both from there.
        var kennung = Jwt("""{"https://api.openai.com/auth":{"chatgpt_account_id":"konto-7","chatgpt_plan_type":"plus"}}""");
        // Counts polls, so the first poll can answer "not yet approved".
        var nachfragen = 0;
        string? tausch = null;
        var handler = new AntwortHandler(anfrage => anfrage.RequestUri!.AbsolutePath switch
        {
            "/api/accounts/deviceauth/usercode" => AntwortHandler.Json("""{"device_auth_id":"geraet-1","user_code":"ABCD-EFGH","interval":"5"}"""),
            // Beim ersten Nachfragen ist noch nicht freigegeben.
            "/api/accounts/deviceauth/token" => ++nachfragen == 1
                ? AntwortHandler.Json("{}", HttpStatusCode.Forbidden)
                : AntwortHandler.Json("""{"authorization_code":"frei","code_verifier":"pruef"}"""),
            _ => Tausch(anfrage),
        });
        HttpResponseMessage Tausch(HttpRequestMessage anfrage)
        {
            // Captures the form body of the code exchange for the assertions below.
            tausch = anfrage.Content!.ReadAsStringAsync().Result;
            return AntwortHandler.Json($$"""{"access_token":"{{zugang}}","refresh_token":"erneuern","id_token":"{{kennung}}"}""");
        }
        var anmeldung = new CodexAuth(new HttpClient(handler));

        var code = await anmeldung.FordereCodeAsync();
        // The interval arrives as the string "5" and becomes a five-second polling interval.
        Assert.Equal(("ABCD-EFGH", TimeSpan.FromSeconds(5)), (code.Benutzercode, code.Takt));
        // Polling must be repeated by the caller; each FrageNachAsync call makes one request.
        Assert.IsType<CodexAuth.Nachfrage.NochNicht>(await anmeldung.FrageNachAsync(code));
        var freigabe = Assert.IsType<CodexAuth.Nachfrage.Freigegeben>(await anmeldung.FrageNachAsync(code));
        var token = await anmeldung.TauscheAsync(freigabe.Wert);
        var ablage = new InMemoryCredentialStore();
        ablage.WriteCodexToken(token);

        // Unlike the Claude flow, this exchange sends form-encoded fields.
        Assert.Contains("code=frei", tausch);
        Assert.Contains("code_verifier=pruef", tausch);
        // The token is stored under the key "codex-oauth".
        var gelesen = ablage.ReadCodexToken("codex-oauth")!;
        Assert.Equal((zugang, "erneuern", "konto-7", "plus"), (gelesen.AccessToken, gelesen.RefreshToken, gelesen.AccountId, gelesen.PlanType));
        // Compared in whole seconds, since exp in a JWT has only second precision.
        Assert.Equal(ablauf.ToUnixTimeSeconds(), gelesen.ExpiresAt!.Value.ToUnixTimeSeconds());
        // Das ID-Token kommt nicht in die Ablage.
        Assert.Null(gelesen.IdToken);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task ChatGpt_Karte_erneuert_den_Token_einmal_und_bittet_sonst_um_neue_Anmeldung(bool abgelaufen)
    {
        // Abgelaufen: vor dem Abruf erneuert, der neue Token wird angenommen. Sonst: der Abruf wird
        // abgewiesen, einmal erneuert, wieder abgewiesen.
        var neu = Jwt("{\"exp\":" + DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds() + "}");
        var ablage = new InMemoryCredentialStore();
        // The stored expiry is an hour in the past or in the future, depending on the case.
        ablage.WriteCodexToken(new CodexToken("alt", "erneuern", expiresAt: DateTimeOffset.UtcNow.AddHours(abgelaufen ? -1 : 1)));
        var erneuerungen = 0;
        var handler = new AntwortHandler(anfrage =>
        {
            // Requests to the auth host are token refreshes; they are counted and always answered
            // with the new token.
            if (anfrage.RequestUri!.Host == "auth.openai.com")
            {
                erneuerungen++;
                return AntwortHandler.Json($$"""{"access_token":"{{neu}}"}""");
            }
            // Only in the expired case is the new token accepted; otherwise every usage call is
            // rejected, even with the new token.
            return abgelaufen && anfrage.Headers.GetValues("Authorization").Single() == "Bearer " + neu
                ? AntwortHandler.Json("""{"rate_limit":{"primary_window":{"used_percent":30,"limit_window_seconds":18000}}}""")
                : AntwortHandler.Json("{}", HttpStatusCode.Unauthorized);
        });
        using var karte = new CodexModell(new Einstellungen(), ablage, new PathProvider(_home, _home), new HttpClient(handler));

        await Kartenabruf.AbrufenAsync(karte);

        // Exactly one refresh in both cases: before the fetch when expired, or after the first
        // 401. A second 401 does not trigger another refresh.
        Assert.Equal(1, erneuerungen);
        // The refreshed token is written back to the store even when the following fetch still
        // fails.
        Assert.Equal(neu, ablage.ReadCodexToken()!.AccessToken);
        if (abgelaufen)
        {
            Assert.Null(karte.Fehler);
            Assert.Equal([30d], karte.Zeilen.Select(z => z.Prozent));
        }
        else
        {
            // The card then shows the access message and the sign-in hint instead of windows.
            Assert.Equal(Texte.ZugangCodex, karte.Fehler);
            Assert.True(karte.ZeigtZugangshinweis);
            Assert.Empty(karte.Zeilen);
        }
    }

    /// <summary>Ein unsigniertes JWT mit der gegebenen Nutzlast.</summary>
    private static string Jwt(string nutzlast) =>
        "e30." + Convert.ToBase64String(Encoding.UTF8.GetBytes(nutzlast)).TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".sig";
}
