/*
 * Builds fixed sample data for every provider view (Claude and Codex limits, OpenAI, Anthropic,
 * Kimi, DeepSeek, OpenRouter, xAI, Copilot) and for three sessions, so the interface has content
 * without any account or connection. Each public factory takes an optional moment and derives all
 * its timestamps as offsets from it, defaulting to the current UTC time. Reset countdowns and ages
 * therefore look the same whenever the demo is opened, and passing one shared moment keeps several
 * factories consistent. Money is written as integer cents and converted by Geld, and daily series
 * come from Tagesverlauf.
 */
namespace AICockpit.Core;

/// <summary>
/// Demo-Werte: der Kur-Mitschnitt aus der Schaufenster-Vorlage, damit die Oberfläche ohne eine
/// einzige Anmeldung oder einen einzigen Anschluss gezeigt werden kann — und damit die
/// Sitzungen-Ansicht nicht leer ist, wo sie Nutzungsarten darstellen soll.
///
/// Jeder Geldwert ist hier in Cent geschrieben und wird über <c>Geld</c> umgerechnet.
/// </summary>
public static class DemoWerte
{
  public const string ClaudeAbo = "Max 5×";
  public const string Claude2Abo = "Pro";

  // Texte der Sitzungsübersicht. Bewusst keine echten Gesprächsinhalte: die Vorlage
  // zeigt hier Platzhalter, und mit Code-Schnipseln oder englischen Aufgabensätzen zu
  // füllen wäre eine erfundene Behauptung über einen Mitschnitt.
  private const string SitzungEinsNachricht =
    "Diff durchgesehen, Fehlerbehandlung nachgezogen und einen Test für den Fall ergänzt, der letzte Woche durchgerutscht ist.";

  private const string SitzungZweiNachricht =
    "Wartet auf deine Bestätigung, bevor es weitergeht.";

  private const string SitzungDreiNachricht =
    "Seit der Übergabe ist hier nichts mehr passiert.";

  private const string AgentEinsBeschreibung =
    "Kartenlogik gegen die Tests prüfen";

  private const string AgentZweiBeschreibung =
    "Sprachdateien abgleichen";

  private const string AgentDreiBeschreibung =
    "Änderungen zusammenfassen";

  public static ClaudeLimits Claude(DateTimeOffset? jetzt = null)
  {
    // t anchors every time below: 7860 s puts the five-hour reset 2 h 11 min ahead, 280800 s puts
    // both weekly resets 3 d 6 h ahead, and FetchedAt lies 2 min 22 s in the past.
    var t = jetzt ?? DateTimeOffset.UtcNow;
    return new ClaudeLimits(
      FiveHour: new LimitWindow("5 Stunden", 63.4, t.AddSeconds(7860), WindowMinutes: Zeitmarke.FuenfStunden),
      Weekly: new LimitWindow("7 Tage", 81.7, t.AddSeconds(280800), WindowMinutes: Zeitmarke.SiebenTage),
      WeeklyScoped: new[]
      {
        new LimitWindow("Fable", 37.2, t.AddSeconds(280800), WindowMinutes: Zeitmarke.SiebenTage),
      },
      FetchedAt: t.AddSeconds(-142));
  }

  public static ClaudeLimits Claude2(DateTimeOffset? jetzt = null)
  {
    var t = jetzt ?? DateTimeOffset.UtcNow;
    // 16620 s is 4 h 37 min and 439200 s is 5 d 2 h; the empty scoped list gives this second
    // account no per-model weekly window.
    return new ClaudeLimits(
      FiveHour: new LimitWindow("5 Stunden", 12.8, t.AddSeconds(16620), WindowMinutes: Zeitmarke.FuenfStunden),
      Weekly: new LimitWindow("7 Tage", 24.1, t.AddSeconds(439200), WindowMinutes: Zeitmarke.SiebenTage),
      WeeklyScoped: Array.Empty<LimitWindow>(),
      FetchedAt: t.AddSeconds(-71));
  }

  public static CodexLimits Codex(DateTimeOffset? jetzt = null)
  {
    var t = jetzt ?? DateTimeOffset.UtcNow;
    // Resets fall 1 h 26 min and 4 d 8 h after t, and the observation is 361 s old; the credit
    // balance is passed as a string literal, unlike the decimal amounts elsewhere.
    return new CodexLimits(
      FiveHour: new LimitWindow("5 Stunden", 49.0, t.AddSeconds(5160), WindowMinutes: Zeitmarke.FuenfStunden),
      Weekly: new LimitWindow("7 Tage", 72.0, t.AddSeconds(374400), WindowMinutes: Zeitmarke.SiebenTage),
      PlanType: "plus",
      CreditBalance: "1284.50",
      ObservedAt: t.AddSeconds(-361),
      Source: CodexSource.AppServer);
  }

  public static CodexCreditClient.Status CodexGuthaben(DateTimeOffset? jetzt = null)
  {
    var t = jetzt ?? DateTimeOffset.UtcNow;
    // Geld(21550) yields 215.50, and the date lies 968400 s, that is 11 d 5 h, after t.
    return new CodexCreditClient.Status(Geld(21550), 1, t.AddSeconds(968400));
  }

  public static OpenAICosts OpenAi(DateTimeOffset? jetzt = null)
  {
    var t = jetzt ?? DateTimeOffset.UtcNow;
    return new OpenAICosts(
      Geld(287), Geld(4163), Geld(31894),
      t.AddDays(-286), "USD", t.AddSeconds(-673));
  }

  public static OpenAIUsageClient.Snapshot OpenAiSchnappschuss(DateTimeOffset? jetzt = null)
  {
    var t = jetzt ?? DateTimeOffset.UtcNow;
    return new OpenAIUsageClient.Snapshot
    {
      Costs = OpenAi(t),
      InputTokens = 4182663,
      OutputTokens = 918204,
      SpendLimit = Geld(12000),
      SoftLimit = Geld(9000),
      Projects = Array.Empty<OpenAIUsageClient.Project>(),
      Models = new[]
      {
        new CostLine("gpt-5.2", "gpt-5.2", Geld(2418), Geld(18402)),
        new CostLine("gpt-5.2-mini", "gpt-5.2-mini", Geld(1105), Geld(9166)),
        new CostLine("embeddings", "text-embedding-3", Geld(640), Geld(4326)),
      },
      Daily = Tagesverlauf(t, tage: 30, mittel: 2.9),
      SpentSinceCredit = Geld(4163),
      CreditDay = t.AddDays(-31),
      PartialErrors = Array.Empty<string>(),
    };
  }

  public static AnthropicCosts Anthropic(DateTimeOffset? jetzt = null)
  {
    var t = jetzt ?? DateTimeOffset.UtcNow;
    // The last column of the model lines, 138.20 + 44.08 + 14.05, adds up to the third amount,
    // 196.33.
    return new AnthropicCosts(
      Geld(412), Geld(2785), Geld(19633),
      t.AddDays(-198), "USD", t.AddSeconds(-528),
      new[]
      {
        new CostLine("opus", "Opus", Geld(1944), Geld(13820)),
        new CostLine("sonnet", "Sonnet", Geld(631), Geld(4408)),
        new CostLine("haiku", "Haiku", Geld(210), Geld(1405)),
      },
      Tagesverlauf(t, tage: 30, mittel: 4.1));
  }

  public static KimiClient.Balance Kimi(DateTimeOffset? jetzt = null)
  {
    var t = jetzt ?? DateTimeOffset.UtcNow;
    // The first amount is the sum of the other two: 12.00 + 26.62 = 38.62.
    return new KimiClient.Balance(Geld(3862), Geld(1200), Geld(2662),
      t.AddSeconds(-844), "USD");
  }

  public static KimiClient.CodingQuota KimiKontingent(DateTimeOffset? jetzt = null)
  {
    var t = jetzt ?? DateTimeOffset.UtcNow;
    // Remaining is written as a difference, giving 7620, and the reset lies 18 h 24 min after t.
    return new KimiClient.CodingQuota(Limit: 12000, Remaining: 12000 - 4380, ResetsAt: t.AddSeconds(66240));
  }

  public static DeepSeekClient.Stand DeepSeek(DateTimeOffset? jetzt = null)
  {
    var t = jetzt ?? DateTimeOffset.UtcNow;
    // The balance splits the same way as Kimi's: 5.00 + 22.18 = 27.18.
    return new DeepSeekClient.Stand(true, new[]
    {
      new DeepSeekClient.Guthaben("USD", Geld(2718), Geld(500), Geld(2218)),
    }, t.AddSeconds(-376));
  }

  public static OpenRouterClient.Stand OpenRouter(DateTimeOffset? jetzt = null)
  {
    var t = jetzt ?? DateTimeOffset.UtcNow;
    // Rest equals Limit minus Monat: 50.00 − 31.65 = 18.35.
    return new OpenRouterClient.Stand(
      Gesamt: Geld(14822), Heute: Geld(142), Woche: Geld(987), Monat: Geld(3165),
      Limit: Geld(5000), Rest: Geld(1835), ZuruecksetzungsRhythmus: "monthly",
      0m, false, t.AddSeconds(-492));
  }

  public static XAIClient.Stand Xai(DateTimeOffset? jetzt = null)
  {
    var t = jetzt ?? DateTimeOffset.UtcNow;
    return new XAIClient.Stand(Geld(2418), null, Geld(10000), t.AddSeconds(-233));
  }

  public static CopilotClient.Stand Copilot(DateTimeOffset? jetzt = null)
  {
    var t = jetzt ?? DateTimeOffset.UtcNow;
    // Year and month are taken from the UTC form of t, so a t of 00:30 +02:00 on the first of a
    // month still reports the previous month.
    var z = t.ToUniversalTime();
    return new CopilotClient.Stand(
      Anfragen: 412, Inbegriffen: 300, Berechnet: 112, Betrag: Geld(448),
      Modelle: new[]
      {
        new CopilotClient.Posten("GPT-5", 268, Geld(291)),
        new CopilotClient.Posten("Claude Sonnet 4", 144, Geld(157)),
      },
      Jahr: z.Year, Monat: z.Month, FetchedAt: t.AddSeconds(-318),
      null, CopilotClient.Abrechnung.PremiumAnfragen);
  }

  /// <summary>
  /// Die Sitzungen der Demo: Sitzung eins arbeitet und hat zwei Agenten, einer von ihnen läuft
  /// noch; Sitzung zwei wartet, Sitzung drei ruht.
  /// </summary>
  public static IReadOnlyList<SessionActivity> Sitzungen(DateTimeOffset? jetzt = null)
  {
    var t = jetzt ?? DateTimeOffset.UtcNow;
    // A running agent has a null end time while completed ones have one, so demo-1-b ran for 47 s.
    // Window token counts stay below the session totals, and 148200 of 200000 context tokens is
    // 74.1 %.
    return new[]
    {
      new SessionActivity(
        Id: "demo-1", Title: "AI Project 1", ProjectName: "workspace-1",
        Model: "claude-opus-5", Effort: "high", LastMessage: SitzungEinsNachricht,
        LastActivity: t.AddSeconds(-14),
        Agents: new[]
        {
          new AgentRun("demo-1-a", AgentEinsBeschreibung, "general-purpose",
            "claude-sonnet-5", "medium", t.AddSeconds(-96), null, AgentStatus.Running),
          new AgentRun("demo-1-b", AgentZweiBeschreibung, "general-purpose",
            "claude-sonnet-5", "low", t.AddSeconds(-341), t.AddSeconds(-294), AgentStatus.Completed),
        },
        State: SessionState.Working, Tokens: new SessionTokens(41800, 14600, 72300, 1842000),
        WindowTokens: new SessionTokens(18400, 6200, 31700, 812000),
        ContextTokens: 148200, ContextLimit: 200000, null, null),
      new SessionActivity(
        Id: "demo-2", Title: "AI Project 2", ProjectName: "workspace-2",
        Model: "claude-sonnet-5", Effort: "medium", LastMessage: SitzungZweiNachricht,
        LastActivity: t.AddSeconds(-137),
        Agents: new[]
        {
          new AgentRun("demo-2-a", AgentDreiBeschreibung, "general-purpose",
            "claude-sonnet-5", "medium", t.AddSeconds(-458), t.AddSeconds(-320), AgentStatus.Completed),
        },
        State: SessionState.Waiting, Tokens: new SessionTokens(16200, 7400, 28900, 704000),
        WindowTokens: new SessionTokens(7100, 2900, 12400, 341000),
        ContextTokens: 96400, ContextLimit: 200000, null, null),
      new SessionActivity(
        Id: "demo-3", Title: "AI Project 3", ProjectName: "workspace-3",
        Model: "claude-fable-5", Effort: "low", LastMessage: SitzungDreiNachricht,
        LastActivity: t.AddSeconds(-2680), Agents: Array.Empty<AgentRun>(),
        State: SessionState.Idle, Tokens: new SessionTokens(5900, 2300, 9800, 214000),
        WindowTokens: new SessionTokens(2600, 1100, 4300, 96000),
        ContextTokens: 31800, ContextLimit: 200000, null, null),
    };
  }

  /// <summary>
  /// Dividing by the decimal literal keeps the result exact and avoids integer division: 21550
  /// becomes 215.50.
  /// </summary>
  private static decimal Geld(int cent) => cent / 100.0m;

  /// <summary>
  /// Returns one sample per day, oldest first, with the last sample exactly at jetzt. Zero days
  /// yields an empty list, and a negative count makes the List constructor throw
  /// ArgumentOutOfRangeException.
  /// </summary>
  private static IReadOnlyList<UsageSample> Tagesverlauf(DateTimeOffset jetzt, int tage, double mittel)
  {
    // Feste Form aus dem Mitschnitt: wenige, getrennt stehende Ausschläge vor ruhiger Grundlast.
    var form = new[] { 0.4, 1.1, 0.7, 1.6, 0.9, 0.3, 1.9, 1.2, 0.6, 1.4 };
    var liste = new List<UsageSample>(tage);
    for (var i = 0; i < tage; i++)
    {
      // The offset counts down to zero: with tage 30, i = 0 lies 29 days back and i = 29 lies at
      // jetzt.
      var zeit = jetzt.AddSeconds(-(tage - 1 - i) * 86400.0);
      // The pattern repeats every ten days, and its average factor is 1.01; with mittel 2.9 and i
      // = 6 the value is 2.9 × 1.9 = 5.51.
      liste.Add(new UsageSample(zeit, mittel * form[i % form.Length]));
    }
    return liste;
  }
}
