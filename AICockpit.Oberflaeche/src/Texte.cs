using System.Globalization;
using AICockpit.Core;
using AICockpit.Core.Abstractions;
using AICockpit.Core.Verbrauch;
using AICockpit.Oberflaeche.Modell;

namespace AICockpit.Oberflaeche;

/// <summary>
/// Alle Texte der Oberfläche, je auf Deutsch und Englisch; welche gilt, bestimmt <see cref="Sprache"/>.
/// Zahlen, Beträge und Zeiten folgen der Kultur der gewählten Sprache: de-CH oder en-GB, wie im Kostenbericht.
/// </summary>
public static class Texte
{
    private static readonly CultureInfo KulturDeutsch = CultureInfo.GetCultureInfo("de-CH");
    private static readonly CultureInfo KulturEnglisch = CultureInfo.GetCultureInfo("en-GB");

    /// <summary>Die Kultur der gewählten Sprache.</summary>
    private static CultureInfo Kultur => Sprache.IstDeutsch ? KulturDeutsch : KulturEnglisch;

    /// <summary>Der Text in der gewählten Sprache.</summary>
    private static string T(string deutsch, string englisch) => Sprache.IstDeutsch ? deutsch : englisch;

    /// <summary>Das Muster in der gewählten Sprache, mit deren Kultur gefüllt.</summary>
    private static string F(string deutsch, string englisch, params object?[] werte) =>
        string.Format(Kultur, T(deutsch, englisch), werte);

    // ────────────────────────────────────────────────────────────── Allgemein

    public static string AppName => "AI-Cockpit";
    public static string Anmelden => T("Anmelden", "Sign in");
    public static string Abmelden => T("Abmelden", "Sign out");
    public static string ErneutVersuchen => T("Erneut versuchen", "Try again");
    public static string KnopfSichern => T("Sichern", "Save");
    public static string KnopfEntfernen => T("Entfernen", "Remove");
    public static string KnopfWaehlen => T("Wählen …", "Choose …");
    public static string KnopfZuruecksetzen => T("Zurücksetzen", "Reset");
    public static string KnopfAllesZuruecksetzen => T("Alles zurücksetzen …", "Reset everything …");
    public static string KnopfZustandPruefen => T("Zustand prüfen", "Check status");
    public static string WaehrungDollar => "USD";
    public static string ZahlUnleserlich => T(
        "Diese Zahl lässt sich nicht lesen — bitte mit Punkt schreiben, etwa 12.50.",
        "This number can't be read — please use a decimal point, e.g. 12.50.");

    // ────────────────────────────────────────────────────────────── Zahlen, Beträge, Zeiten

    /// <summary>Ein Anteil in ganzen Prozent, wie ihn die Anzeige wählt: verbraucht oder verbleibend.</summary>
    public static string Anteil(double prozent, ProzentAnzeige anzeige) =>
        Prozent(ProzentAnzeigeRegel.Gerundet(anzeige.Wert(prozent)));

    /// <summary>Der Anteil mit dem Wort, das sagt, was er zählt: «42 % verbraucht» oder «58 % frei».</summary>
    public static string AnteilMitWort(double prozent, ProzentAnzeige anzeige) =>
        anzeige == ProzentAnzeige.Verbleibend
            ? F("{0} frei", "{0} left", Anteil(prozent, anzeige))
            : F("{0} verbraucht", "{0} used", Anteil(prozent, anzeige));

    private static string Prozent(double wert) => F("{0:0} %", "{0:0}%", wert);

    /// <summary>Eine ganze Zahl mit Tausendertrennung.</summary>
    public static string Anzahl(int anzahl) => anzahl.ToString("N0", Kultur);

    /// <summary>Eine grosse Zahl kurz: 1234 als «1.2k» bzw. «1.2 Tsd.», 3,4 Millionen als «3.4M» bzw. «3.4 Mio.».</summary>
    public static string Kompakt(long wert)
    {
        var betrag = Math.Abs((double)wert);
        if (betrag < 1_000)
        {
            return wert.ToString("N0", Kultur);
        }
        var (teiler, deutsch, englisch) = betrag < 1_000_000 ? (1e3, " Tsd.", "k")
            : betrag < 1_000_000_000 ? (1e6, " Mio.", "M")
            : (1e9, " Mrd.", "B");
        // Below 100 of a unit one decimal is kept, so 12_345 gives 12.3k but 123_456 gives 123k.
        return (wert / teiler).ToString(betrag / teiler < 100 ? "0.#" : "0", Kultur) + T(deutsch, englisch);
    }

    /// <summary>Ein Geldbetrag mit zwei Nachkommastellen: Dollar als «$12.50», jede andere Währung mit ihrem Code davor.</summary>
    public static string Geld(decimal betrag, string waehrung)
    {
        var code = (waehrung ?? string.Empty).Trim().ToUpperInvariant();
        var zahl = Math.Abs(betrag).ToString("N2", Kultur);
        var vorzeichen = betrag < 0 ? "-" : string.Empty;
        return code switch
        {
            "USD" => vorzeichen + "$" + zahl,
            "" => vorzeichen + zahl,
            _ => code + " " + vorzeichen + zahl,
        };
    }

    /// <summary>KI-Credits von ChatGPT, ohne überflüssige Nachkommastellen.</summary>
    public static string Credits(decimal anzahl) => F("{0:#,##0.##} Credits", "{0:#,##0.##} credits", anzahl);

    /// <summary>
    /// Der Inhalt eines Betragsfelds in der Schreibweise, die <c>Einstellungen.Betragswert</c> wieder liest:
    /// mit Punkt und höchstens zwei Nachkommastellen; 0 oder nichts bleibt leer.
    /// </summary>
    public static string Betragsfeld(double wert) =>
        double.IsFinite(wert) && wert > 0 ? wert.ToString("0.##", CultureInfo.InvariantCulture) : string.Empty;

    /// <summary>
    /// Ein Zeitpunkt in Ortszeit: heute nur die Uhrzeit, innert einer Woche mit dem Wochentag, sonst mit Datum.
    /// </summary>
    public static string Zeitpunkt(DateTimeOffset zeitpunkt)
    {
        var lokal = zeitpunkt.ToLocalTime();
        var tage = Math.Abs((lokal.Date - DateTimeOffset.Now.Date).TotalDays);
        var muster = tage < 1 ? "HH:mm"
            : tage < 7 ? "ddd HH:mm"
            : T("d. MMM, HH:mm", "d MMM, HH:mm");
        return lokal.ToString(muster, Kultur);
    }

    /// <summary>Ein Tag in Ortszeit mit Jahr.</summary>
    public static string Datum(DateTimeOffset tag) => tag.ToLocalTime().ToString(T("d. MMM yyyy", "d MMM yyyy"), Kultur);

    /// <summary>Eine Dauer, grob: Minuten, Stunden mit Minuten oder Tage mit Stunden.</summary>
    private static string Dauer(TimeSpan dauer)
    {
        var minuten = (long)Math.Round(Math.Max(0, dauer.TotalMinutes));
        if (minuten < 1)
        {
            return "< 1 min";
        }
        if (minuten < 60)
        {
            return F("{0} min", "{0} min", minuten);
        }
        var stunden = minuten / 60;
        minuten %= 60;
        if (stunden < 24)
        {
            return minuten == 0
                ? F("{0} Std.", "{0} h", stunden)
                : F("{0} Std. {1} min", "{0} h {1} min", stunden, minuten);
        }
        var tage = stunden / 24;
        stunden %= 24;
        return stunden == 0
            ? F("{0} Tg.", "{0} d", tage)
            : F("{0} Tg. {1} Std.", "{0} d {1} h", tage, stunden);
    }

    /// <summary>Wie lange etwas her ist: «vor 5 min», unter einer Minute «gerade eben».</summary>
    public static string Vor(TimeSpan her) =>
        her < TimeSpan.FromMinutes(1) ? T("gerade eben", "just now") : F("vor {0}", "{0} ago", Dauer(her));

    /// <summary>Die Hochrechnung aus dem Verlauf: wann das Limit bei gleichem Verbrauch voll ist.</summary>
    public static string VollIn(TimeSpan bis) => F("voll in {0}", "full in {0}", Dauer(bis));

    /// <summary>Die Hochrechnung aus dem Tempo des Fensters.</summary>
    public static string TempoText(Tempo tempo)
    {
        ArgumentNullException.ThrowIfNull(tempo);
        if (tempo.VollUm is { } voll)
        {
            return voll <= DateTimeOffset.UtcNow
                ? T("Limit erreicht", "Limit reached")
                : F("bei diesem Tempo voll um {0}", "at this pace full at {0}", Zeitpunkt(voll));
        }
        return F("bei diesem Tempo {0} bis zur Zurücksetzung", "at this pace {0} by the reset",
            Prozent(Math.Round(Math.Min(tempo.AmEnde, 100))));
    }

    /// <summary>Wie Verbrauch und verstrichene Zeit des Fensters zueinander stehen, in Prozentpunkten.</summary>
    public static string Planlage(Zeitmarke marke)
    {
        ArgumentNullException.ThrowIfNull(marke);
        var punkte = Math.Round(Math.Abs(marke.Abweichung));
        return marke.Lage switch
        {
            AICockpit.Core.Planlage.UeberPlan => F("{0:0} Pkt. über Plan", "{0:0} pts over plan", punkte),
            AICockpit.Core.Planlage.UnterPlan => F("{0:0} Pkt. unter Plan", "{0:0} pts under plan", punkte),
            _ => T("im Plan", "on plan"),
        };
    }

    /// <summary>Die Zurücksetzung eines Fensters, das noch läuft, mit der Zeit bis dahin.</summary>
    public static string ZuruecksetzungMitRest(string zeitpunkt, TimeSpan rest) =>
        F("Zurücksetzung {0} (in {1})", "Resets {0} (in {1})", zeitpunkt, Dauer(rest));

    /// <summary>Wie viel heute über dem Üblichen liegt, etwa «2.4× so viel wie üblich».</summary>
    public static string Ausreisser(double faktor) => F("{0:0.#}× so viel wie üblich", "{0:0.#}× the usual", faktor);

    // ────────────────────────────────────────────────────────────── Fehler des Kerns

    /// <summary>
    /// Der Fehler in der gewählten Sprache. Deutsch ist die Meldung des Kerns selbst; englisch wird der Satz
    /// des Kerns aus Vorlage und Werten neu gebildet, in derselben Form wie <see cref="ProviderError.UserMessage"/>.
    /// Freien Text, etwa die Meldung eines Anbieters oder des Systems, gibt es nur, wie er kam.
    /// </summary>
    public static string Fehlertext(Exception fehler)
    {
        ArgumentNullException.ThrowIfNull(fehler);
        if (fehler is not ProviderError anbieter)
        {
            return Sprache.IstDeutsch ? fehler.Message : Englisch(fehler.Message, []);
        }
        if (Sprache.IstDeutsch)
        {
            return anbieter.UserMessage;
        }
        var satz = anbieter.Satz is { } kern ? Englisch(kern.Vorlage, kern.Werte) : Englisch(anbieter.Detail, []);
        if (anbieter.Kind == ProviderErrorKind.Decoding)
        {
            return Englisch(CoreTexte.MusterUnerwartetesFormat, [satz]);
        }
        return anbieter.WarteMinuten switch
        {
            null => satz,
            1 => Englisch(CoreTexte.MusterFruehestensInEinerMinute, [satz]),
            { } minuten => Englisch(CoreTexte.MusterFruehestensInMinuten, [satz, minuten.ToString(CultureInfo.InvariantCulture)]),
        };
    }

    /// <summary>Ein Teilabruf der OpenAI-Kosten, der fehlschlug, in der gewählten Sprache.</summary>
    public static string Teilfehlertext(OpenAIUsageClient.Teilfehler teilfehler)
    {
        ArgumentNullException.ThrowIfNull(teilfehler);
        var grund = Fehlertext(teilfehler.Ursache);
        return Sprache.IstDeutsch
            ? string.Format(Kultur, teilfehler.Vorlage, grund)
            : Englisch(teilfehler.Vorlage, [grund]);
    }

    /// <summary>
    /// Ein Satz des Kerns auf Englisch: die Vorlage aus der Tafel, die Werte ebenso, soweit sie Wörter des
    /// Kerns sind. Ohne Eintrag bleibt der deutsche Satz.
    /// </summary>
    private static string Englisch(string vorlage, IReadOnlyList<string> werte)
    {
        var uebersetzt = werte.Select(wert => (object?)(Kernsaetze.TryGetValue(wert, out var wort) ? wort : wert)).ToArray();
        return Kernsaetze.TryGetValue(vorlage, out var englisch)
            ? string.Format(KulturEnglisch, englisch, uebersetzt)
            : werte.Count == 0 ? vorlage : string.Format(KulturEnglisch, vorlage, uebersetzt);
    }

    /// <summary>Die Fehlersätze des Kerns und die Wörter darin, auf Englisch.</summary>
    private static readonly IReadOnlyDictionary<string, string> Kernsaetze =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [CoreTexte.MusterUnerwartetesFormat] = "Unexpected format: {0}",
            [CoreTexte.MusterFruehestensInEinerMinute] = "{0} — retry in one minute at the earliest",
            [CoreTexte.MusterFruehestensInMinuten] = "{0} — retry in {1} minutes at the earliest",
            [CoreTexte.KeinJsonObjekt] = "not a JSON object",
            [CoreTexte.MusterDrosseltGerade] = "{0} is throttling right now — too many requests",
            [CoreTexte.MusterAntworteteMitHttp] = "{0} answered with HTTP {1}",
            [CoreTexte.Zeitueberschreitung] = "Timed out",
            [CoreTexte.VerbindungFehlgeschlagen] = "Connection failed",
            [CoreTexte.KeineKontingenteInDerAntwort] = "no limits in the response",
            [CoreTexte.MusterCodexProgrammNichtGefunden] = "Codex program not found at {0}",
            [CoreTexte.MusterCodexDienstStartFehlgeschlagen] = "The Codex service could not be started: {0}",
            [CoreTexte.CodexDienstBeendet] = "Codex service stopped",
            [CoreTexte.CodexDienstNeuGestartet] = "Codex service restarted",
            [CoreTexte.CodexDienstHatSichBeendet] = "Codex service has exited",
            [CoreTexte.CodexDienstLaeuftNicht] = "Codex service is not running",
            [CoreTexte.CodexNimmtNichtsEntgegen] = "Codex service no longer accepts requests",
            [CoreTexte.CodexAntwortetNicht] = "Codex service is not responding",
            [CoreTexte.CodexUnbekannterFehler] = "unknown error",
            [CoreTexte.MusterCodexFehler] = "Codex: {0}",
            [CoreTexte.ClaudeAnmeldungAbgelaufen] = "Claude sign-in expired — please sign in again",
            [CoreTexte.KeineBekanntenFenster] = "no known windows in the response",
            [CoreTexte.OpenAiSchluesselUngueltig] = "OpenAI key invalid",
            [CoreTexte.OpenAiOhneLeserecht] = "The key may not read usage data — an admin key is needed",
            [CoreTexte.MusterProjekteNichtAbrufbar] = "Projects could not be fetched: {0}",
            [CoreTexte.MusterKostenJeModellNichtAbrufbar] = "Costs by model could not be fetched: {0}",
            [CoreTexte.AnthropicAdminSchluesselUngueltig] = "Anthropic admin key invalid",
            [CoreTexte.AnthropicOhneKostenrecht] = "The key may not read cost data — an admin key from the Claude Console is needed",
            [CoreTexte.AnthropicOhneKostenbericht] = "Anthropic does not offer this cost report for this account",
            [CoreTexte.MusterKimiSchluesselPasstNicht] = "{0}: key invalid — does it belong to the selected platform?",
            [CoreTexte.KeineKontostandsdaten] = "no balance data in the response",
            [CoreTexte.KeinKontingent] = "no quota in the response",
            [CoreTexte.DeepSeekSchluesselUngueltig] = "DeepSeek key invalid",
            [CoreTexte.KontostandUnlesbar] = "unreadable balance in the response",
            [CoreTexte.OpenRouterSchluesselPasstNicht] = "OpenRouter does not accept this key — it comes from openrouter.ai under Keys.",
            [CoreTexte.OpenRouterEndpunktUnbekannt] = "OpenRouter does not know this endpoint — the interface has probably changed.",
            [CoreTexte.KeineSchluesseldaten] = "no key data in the response",
            [CoreTexte.XaiSchluesselPasstNicht] = "xAI does not accept this key — it needs a management key from the console under Settings → Management Keys, not the ordinary API key (xai-…).",
            [CoreTexte.XaiMannschaftUnbekannt] = "xAI does not know this team — the ID does not match the key.",
            [CoreTexte.TokenPasstNicht] = "GitHub does not accept this token — it needs a fine-grained personal access token from the GitHub settings (Developer settings → Fine-grained tokens).",
            [CoreTexte.OhneAbrechnungsrecht] = "The token may not read the billing report — when creating it, set the permission «Plan» to «Read-only» under «Account permissions».",
            [CoreTexte.BerichtUnbekannt] = "GitHub does not know this billing report — the token probably lacks the account permission «Plan: Read-only».",
            [CoreTexte.OhneZeitraum] = "GitHub answered without a period — the response does not match the billing report.",
            [CoreTexte.ChatGptAnmeldungAbgelaufen] = "ChatGPT sign-in expired — please sign in again",
            [CoreTexte.AbrufAbgebrochen] = "The request was cancelled",
            [CoreTexte.KeinCodeErhalten] = "No code received",
            [CoreTexte.AnmeldungGehoertNichtZuDieserAnfrage] = "The sign-in does not belong to this request",
            [CoreTexte.KeinRefreshToken] = "No refresh token — please sign in again",
            [CoreTexte.KeinAccessTokenInDerAntwort] = "no access_token in the response",
            [CoreTexte.MusterAnmeldungFehlgeschlagenHttp] = "Sign-in failed (HTTP {0}) {1}",
            [CoreTexte.MusterSystemLieferteKeinenZufall] = "The system provided no randomness ({0})",
            [CoreTexte.MusterAnmeldungNichtAbgeschlossen] = "The sign-in was not completed within {0} minutes",
            [CoreTexte.RueckkanalBereitsGeschlossen] = "Callback already closed",
            [CoreTexte.MusterAnmeldungAbgelehnt] = "Sign-in declined: {0}",
            [CoreTexte.RuecksprungOhneCode] = "The redirect contained no code",
            [CoreTexte.AntwortGehoertNichtZuDieserAnmeldung] = "The response does not belong to this sign-in",
            [CoreTexte.KeinAnmeldecode] = "no sign-in code in the response",
            [CoreTexte.UnvollstaendigeFreigabe] = "incomplete authorisation",
            [CoreTexte.AnmeldungAbgebrochen] = "The sign-in was cancelled",
            [CoreTexte.CodeAnmeldungNichtVerfuegbar] = "OpenAI is not accepting sign-in by code right now. Please try again later.",
            [CoreTexte.WasAnmeldung] = "Sign-in",
            [CoreTexte.WasErneuerung] = "Token refresh",
            [CoreTexte.WasCodeanforderung] = "Code request",
            [CoreTexte.MusterAnmeldungAbgewiesen] = "The sign-in was rejected (HTTP {0}).",
            [CoreTexte.MusterAnmeldungFehlgeschlagen] = "{0} failed (HTTP {1})",
            [CoreTexte.MusterOpenAiAntwortete] = "OpenAI answered with HTTP {0}",
        };

    /// <summary>Warum die Anmeldeablage von Windows nicht herausgibt, was sie hält.</summary>
    public static string Ablagegrund(string grund) => grund switch
    {
        Ablagegruende.ZugriffVerweigert => T(
            "Windows verweigert den Zugriff auf die Anmeldeablage.",
            "Windows denied access to the credential store."),
        Ablagegruende.KeineAnmeldesitzung => T(
            "Die Anmeldeablage ist ohne Windows-Anmeldesitzung nicht erreichbar.",
            "The credential store is not available without a Windows logon session."),
        _ when grund.StartsWith(Ablagegruende.Win32Vorsilbe, StringComparison.Ordinal) => F(
            "Die Anmeldeablage meldet Fehler {0}.",
            "The credential store reports error {0}.",
            grund[Ablagegruende.Win32Vorsilbe.Length..]),
        _ => F("Die Anmeldeablage ist nicht lesbar ({0}).", "The credential store cannot be read ({0}).", grund),
    };

    // ────────────────────────────────────────────────────────────── Anmeldung

    public static string AnmeldungLaeuft => T("Anmeldung läuft im Browser …", "Signing in in the browser …");
    public static string AnmeldungFehlgeschlagen(string grund) => F("Anmeldung fehlgeschlagen: {0}", "Sign-in failed: {0}", grund);
    public static string ClaudeAngemeldet => T("Angemeldet", "Signed in");
    public static string NichtAngemeldet => T("Nicht angemeldet", "Not signed in");
    public static string ChatGptAnmelden => T("Mit ChatGPT anmelden", "Sign in with ChatGPT");
    public static string ChatGptAnmeldungUnlesbar => T(
        "Die gespeicherte ChatGPT-Anmeldung ist nicht lesbar — bitte neu anmelden.",
        "The stored ChatGPT sign-in cannot be read — please sign in again.");
    public static string ZugangsdatenVerweigert => T(
        "Windows verweigert den Zugriff auf die gespeicherte Anmeldung.",
        "Windows denied access to the stored sign-in.");
    public static string ZugangsdatenUnlesbar => T(
        "Die gespeicherte Anmeldung ist nicht lesbar — bitte neu anmelden.",
        "The stored sign-in cannot be read — please sign in again.");

    /// <summary>Die Rückkanalseite im Browser in der gewählten Sprache; englisch mit englischen Fehlersätzen.</summary>
    public static Rueckkanalseite Rueckkanalseite => Sprache.IstDeutsch
        ? Rueckkanalseite.Deutsch
        : Rueckkanalseite.Englisch with { Fehlertext = Fehlertext };

    // ────────────────────────────────────────────────────────────── Panel

    public static string DemoBand => T("Demomodus — alle Zahlen sind erfunden.", "Demo mode — all figures are made up.");
    public static string FilterTitel => T("Karten filtern", "Filter cards");
    public static string FilterAlle => T("Alle", "All");
    public static string FilterLimits => T("Limits", "Limits");
    public static string FilterKosten => T("Kosten", "Costs");
    public static string FilterSitzungen => T("Sitzungen", "Sessions");
    public static string FilterNichtsEingeblendet => T(
        "In dieser Ansicht ist keine Karte eingeblendet — Karten lassen sich unter Einstellungen → Anzeige einschalten.",
        "No card is shown in this view — cards can be switched on under Settings → Display.");
    public static string KennzahlVeraltet => T(
        "Letzter bekannter Wert — der jüngste Abruf ist gescheitert.",
        "Last known value — the latest refresh failed.");
    public static string KontenOeffnen => T("Zugänge öffnen", "Open accounts");

    /// <summary>Die Summe der Gesamtkosten, ohne Währung.</summary>
    public static string GesamtkostenBetrag(decimal summe) => summe.ToString("N2", Kultur);
    public static string GesamtkostenZeile(string betrag) => F("Gesamtkosten im Monat: {0}", "Total costs this month: {0}", betrag);
    public static string GesamtkostenZeile(string waehrung, string betrag) =>
        F("Gesamtkosten im Monat: {0} {1}", "Total costs this month: {0} {1}", waehrung, betrag);
    public static string GesamtkostenGemischt => T(
        "Abokosten in dieser Währung und API-Kosten in Dollar werden ohne Umrechnung zusammengezählt.",
        "Subscription costs in this currency and API costs in dollars are added up without conversion.");

    /// <summary>Die API-Ausgaben des Monats in Dollar, für die Budgetzeile.</summary>
    public static string BudgetBetrag(decimal ausgaben) => Geld(ausgaben, "USD");

    /// <summary>Das Budget in Dollar, ohne Nachkommastellen, wo es keine hat.</summary>
    public static string BudgetGrenze(decimal budget) =>
        (budget < 0 ? "-$" : "$") + Math.Abs(budget).ToString("#,##0.##", Kultur);

    public static string BudgetZeile(string ausgaben, string budget) => F("Budget: {0} von {1}", "Budget: {0} of {1}", ausgaben, budget);
    public static string BudgetAnteil(int prozent) =>
        F("{0} % des Monatsbudgets verbraucht", "{0}% of the monthly budget used", prozent);

    /// <summary>Ein Dollarbetrag für die Mitteilung zum Budget.</summary>
    public static string BudgetDollar(decimal betrag) => Geld(betrag, "USD");

    public static string MeldungBudgetWarnung => T("Budget bald erreicht", "Budget nearly reached");
    public static string MeldungBudgetErreicht => T("Budget erreicht", "Budget reached");
    public static string MeldungBudgetText(string ausgaben, string budget) =>
        F("API-Kosten in diesem Monat: {0} von {1}.", "API costs this month: {0} of {1}.", ausgaben, budget);

    public static string NeueFassungBand(Fassung fassung) =>
        F("AI-Cockpit {0} ist verfügbar.", "AI-Cockpit {0} is available.", fassung);
    public static string NeueFassungHerunterladen => T("Herunterladen", "Download");
    public static string NeueFassungSpaeter => T("Später", "Later");
    public static string NeueFassungUeberspringen => T("Überspringen", "Skip");

    /// <summary>Die Meldung auf der Statusseite eines Anbieters; die Beschreibung ist dessen eigener Text.</summary>
    public static string StoerungText(string anbieter, string beschreibung) =>
        F("{0} meldet: {1}", "{0} reports: {1}", anbieter, beschreibung);

    // ────────────────────────────────────────────────────────────── Menü des Symbols

    public static string MenuePanel => T("Panel öffnen", "Open panel");
    public static string MenueAktualisieren => T("Jetzt aktualisieren", "Refresh now");
    public static string MenueVerbrauch => T("Verbrauch …", "Usage …");
    public static string MenueEinstellungen => T("Einstellungen …", "Settings …");
    public static string MenueNeueFassung => T("Neue Fassung herunterladen …", "Download new version …");
    public static string MenueBeenden => T("Beenden", "Quit");

    // ────────────────────────────────────────────────────────────── Karten: Namen

    public static string AnbieterClaude => "Claude";
    public static string AnbieterChatGpt => "ChatGPT";
    public static string AnbieterOpenAi => T("OpenAI-API", "OpenAI API");
    public static string AnbieterAnthropic => T("Anthropic-API", "Anthropic API");
    public static string AnbieterKimi => "Kimi";
    public static string AnbieterOpenRouter => "OpenRouter";
    public static string AnbieterXai => "xAI";
    public static string AnbieterCopilot => "GitHub Copilot";
    public static string AnbieterDeepSeek => "DeepSeek";
    public static string AnbieterSitzungen => T("Sitzungen", "Sessions");
    public static string EtikettGratisstufe => T("Gratisstufe", "Free tier");
    public static string EtikettKimiInternational => "International";
    public static string EtikettKimiChina => "China";

    // ────────────────────────────────────────────────────────────── Karten: Zeilen und Werte

    public static string FensterFuenfStunden => T("5 Stunden", "5 hours");
    public static string FensterSiebenTage => T("7 Tage", "7 days");

    /// <summary>Das Wochenfenster eines Modells; «Modell» aus dem Kern geht durch die Übersetzung.</summary>
    public static string FensterSiebenTageModell(string modell) =>
        F("7 Tage · {0}", "7 days · {0}", Sprache.AusDemKern(modell));

    public static string FensterCodingKontingent => T("Coding-Kontingent", "Coding quota");
    public static string FensterGuthabenOpenAi => T("Guthaben verbraucht", "Credit used");
    public static string FensterAusgabendeckel => T("Ausgabendeckel", "Spending cap");
    public static string FensterMonatsbudget => T("Monatsbudget", "Monthly budget");
    public static string FensterSchluesselguthaben => T("Guthaben des Schlüssels", "Key credit");
    public static string FensterResetKostenlos => T("kostenlos, ohne Ablaufdatum", "free, no expiry date");
    public static string FensterResetVerfaellt(string datum) => F("gültig bis {0}", "valid until {0}", datum);
    public static string KurzinfoZuruecksetzung(string zeitpunkt) => F("Zurücksetzung {0}", "Resets {0}", zeitpunkt);

    public static string WertHeute => T("Heute", "Today");
    public static string WertWoche => T("Woche", "Week");
    public static string WertMonat => T("Monat", "Month");
    public static string WertGesamt => T("Gesamt", "Total");
    public static string WertSeit(string zeitpunkt) => F("seit {0}", "since {0}", zeitpunkt);
    public static string WertGuthaben => T("Guthaben", "Credit");
    public static string WertGutschein => T("Gutschein", "Voucher");
    public static string WertBarguthaben => T("Aufgeladen", "Topped up");
    public static string WertUnbegrenzt => T("unbegrenzt", "unlimited");
    public static string WertEigeneSchluessel => T("Eigene Schlüssel im Monat", "Own keys this month");
    public static string WertTarif => T("Tarif", "Plan");
    public static string WertQuelle => T("Quelle", "Source");
    public static string QuelleSitzungsprotokoll => T("Codex-Sitzungsprotokoll", "Codex session log");
    public static string StandVom(string zeitpunkt) => F("Stand {0}", "as of {0}", zeitpunkt);
    public static string WertGuthabenCodex => T("Credits", "Credits");
    public static string WertVerbraucht => T("Verbraucht", "Spent");
    public static string SeitMonatsbeginn => T("seit Monatsbeginn", "since the start of the month");
    public static string WertFensterReset => T("Limit-Rücksetzungen", "Limit resets");
    public static string WertTokenMonat => T("Tokens im Monat", "Tokens this month");
    public static string TokenEinAus(string ein, string aus) => F("{0} ein · {1} aus", "{0} in · {1} out", ein, aus);
    public static string GesamtNebentext(string betrag) => F("gesamt {0}", "total {0}", betrag);
    public static string Verbunden(string erster, string zweiter) => erster + " · " + zweiter;
    public static string SchluesselAnzahl(int anzahl) =>
        anzahl == 1 ? T("1 Schlüssel", "1 key") : F("{0} Schlüssel", "{0} keys", anzahl);
    public static string WeitereZeilen(int anzahl) => F("+ {0} weitere", "+ {0} more", anzahl);
    public static string VonInsgesamt(int gezeigt, int gesamt) => F("{0} von {1}", "{0} of {1}", gezeigt, gesamt);

    public static string GuthabenAufgebraucht => T("Guthaben aufgebraucht", "Credit used up");
    public static string GuthabenNichtErfasst => T(
        "Aufladung unter Einstellungen → Sonstiges eintragen",
        "Enter your top-up under Settings → General");
    public static string GuthabenVerbraucht(string verbraucht, string aufgeladen, string seit) =>
        F("{0} von {1} verbraucht seit {2}", "{0} of {1} used since {2}", verbraucht, aufgeladen, seit);

    public static string RhythmusMonatlich => T("monatlich", "monthly");
    public static string RhythmusWoechentlich => T("wöchentlich", "weekly");
    public static string RhythmusTaeglich => T("täglich", "daily");
    public static string RhythmusZeile(string rhythmus) => F("wird {0} zurückgesetzt", "resets {0}", rhythmus);

    public static string BerichtHtml => T("Bericht (HTML)", "Report (HTML)");
    public static string BerichtCsv => T("Export (CSV)", "Export (CSV)");
    public static string BerichtFilterHtml => T("HTML-Bericht", "HTML report");
    public static string BerichtFilterCsv => T("CSV-Datei", "CSV file");

    public static string KeineKontingente => T("Das Konto meldet keine Kontingente.", "The account reports no limits.");
    public static string CodexKeineLimits => T("Codex hat keine Limits geliefert.", "Codex delivered no limits.");
    public static string CodexNichtAngemeldet => T(
        "Codex ist nicht angemeldet — mit ChatGPT anmelden oder «codex login» ausführen.",
        "Codex is not signed in — sign in with ChatGPT or run «codex login».");
    public static string CodexNichtGefunden => T(
        "Das Codex-Programm wurde nicht gefunden — den Pfad unter Einstellungen → Codex setzen.",
        "The Codex program was not found — set its path under Settings → Codex.");

    public static string DeepSeekAufrufe => T("API-Aufrufe", "API calls");
    public static string DeepSeekGesperrt => T("gesperrt — das Guthaben reicht nicht", "blocked — the balance is insufficient");

    // Copilot
    public static string CopilotAnfragenzahl(double anzahl) => anzahl.ToString("#,##0.##", Kultur);

    /// <summary>Was der Zähler der Copilot-Karte zählt: Premium-Anfragen oder KI-Credits.</summary>
    public static string CopilotZaehler(CopilotClient.Abrechnung weg) => weg == CopilotClient.Abrechnung.AiCredits
        ? T("KI-Credits im Monat", "AI credits this month")
        : T("Premium-Anfragen im Monat", "Premium requests this month");

    public static string CopilotKurz(string anzahl, CopilotClient.Abrechnung weg) => weg == CopilotClient.Abrechnung.AiCredits
        ? F("{0} Credits", "{0} credits", anzahl)
        : F("{0} Anfragen", "{0} requests", anzahl);

    public static string CopilotVomAboGedeckt => T("vom Abo gedeckt", "covered by the plan");
    public static string CopilotZusaetzlichBerechnet => T("zusätzlich berechnet", "billed on top");
    public static string CopilotMehrverbrauch => T("Mehrkosten", "Extra cost");

    /// <summary>Der Tag, an dem GitHub den Zähler neu beginnt: Monatsanfang in UTC.</summary>
    public static string CopilotStichtag(DateTimeOffset stichtag) =>
        stichtag.UtcDateTime.ToString(T("d. MMMM", "d MMMM"), Kultur);

    public static string CopilotZaehlerBeginntNeu(string tag) => F("Der Zähler beginnt am {0} neu", "The counter restarts on {0}", tag);
    public static string CopilotNurPrivateAbos => T(
        "Nur persönliche Abos — Plätze einer Organisation zählen hier nicht.",
        "Personal plans only — seats of an organisation are not counted here.");
    public static string CopilotOhneAnmeldename => T(
        "GitHub nennt zu diesem Token keinen Anmeldenamen.",
        "GitHub returns no login name for this token.");
    public static string CopilotKeinToken => T(
        "Kein GitHub-Token hinterlegt — unter Einstellungen → Zugänge eintragen.",
        "No GitHub token stored — add one under Settings → Accounts.");
    public static string CopilotZugangPruefen => T(
        "GitHub nimmt das Token nicht an — bitte den Zugang prüfen.",
        "GitHub does not accept the token — please check the access.");

    // Fehlende Schlüssel und abgewiesene Zugänge
    public static string KeinSchluesselOpenAi => T(
        "Kein OpenAI-Admin-Schlüssel hinterlegt — unter Einstellungen → Zugänge eintragen.",
        "No OpenAI admin key stored — add one under Settings → Accounts.");
    public static string KeinSchluesselAnthropic => T(
        "Kein Anthropic-Admin-Schlüssel hinterlegt — unter Einstellungen → Zugänge eintragen.",
        "No Anthropic admin key stored — add one under Settings → Accounts.");
    public static string AnthropicNichtDasAbo => T(
        "Er zeigt die API-Kosten der Organisation, nicht das Claude-Abo.",
        "It shows the organisation's API costs, not the Claude subscription.");
    public static string KeinSchluesselKimi => T(
        "Weder Kimi-API-Schlüssel noch Coding-Token hinterlegt — unter Einstellungen → Zugänge eintragen.",
        "Neither a Kimi API key nor a coding token stored — add one under Settings → Accounts.");
    public static string KeinSchluesselOpenRouter => T(
        "Kein OpenRouter-Schlüssel hinterlegt — unter Einstellungen → Zugänge eintragen.",
        "No OpenRouter key stored — add one under Settings → Accounts.");
    public static string KeinSchluesselDeepSeek => T(
        "Kein DeepSeek-Schlüssel hinterlegt — unter Einstellungen → Zugänge eintragen.",
        "No DeepSeek key stored — add one under Settings → Accounts.");
    public static string KeinSchluesselXai => T(
        "Kein xAI-Management-Schlüssel hinterlegt — unter Einstellungen → Zugänge eintragen.",
        "No xAI management key stored — add one under Settings → Accounts.");
    public static string XaiKeineMannschaft => T(
        "Der Schlüssel sieht kein xAI-Team.",
        "The key does not see any xAI team.");
    public static string ZugangClaude => T(
        "Die Claude-Anmeldung ist abgelaufen — bitte neu anmelden.",
        "The Claude sign-in has expired — please sign in again.");
    public static string ZugangCodex => T(
        "Die ChatGPT-Anmeldung ist abgelaufen — bitte neu anmelden.",
        "The ChatGPT sign-in has expired — please sign in again.");
    public static string ZugangOpenAi => T(
        "OpenAI nimmt den Admin-Schlüssel nicht an — bitte prüfen.",
        "OpenAI does not accept the admin key — please check it.");
    public static string ZugangAnthropic => T(
        "Anthropic nimmt den Admin-Schlüssel nicht an — bitte prüfen.",
        "Anthropic does not accept the admin key — please check it.");
    public static string ZugangKimi => T(
        "Kimi nimmt den API-Schlüssel nicht an — gehört er zur gewählten Plattform?",
        "Kimi does not accept the API key — does it belong to the selected platform?");
    public static string ZugangKimiCoding => T(
        "Kimi nimmt das Coding-Token nicht an — bitte prüfen.",
        "Kimi does not accept the coding token — please check it.");
    public static string ZugangOpenRouter => T(
        "OpenRouter nimmt den Schlüssel nicht an — bitte prüfen.",
        "OpenRouter does not accept the key — please check it.");
    public static string ZugangDeepSeek => T(
        "DeepSeek nimmt den Schlüssel nicht an — bitte prüfen.",
        "DeepSeek does not accept the key — please check it.");
    public static string ZugangXai => T(
        "xAI nimmt den Management-Schlüssel nicht an — bitte prüfen.",
        "xAI does not accept the management key — please check it.");

    // Sitzungen
    public static string SitzungenKeine => T("Keine laufenden Sitzungen", "No running sessions");
    public static string SitzungenWeitere(int anzahl) =>
        anzahl == 1 ? T("+ 1 weitere Sitzung", "+ 1 more session") : F("+ {0} weitere Sitzungen", "+ {0} more sessions", anzahl);

    /// <summary>Der Zustand einer Sitzung; deutsch in den Worten des Kerns.</summary>
    public static string SitzungZustand(SessionState zustand) => Sprache.IstDeutsch
        ? zustand.Label()
        : zustand switch
        {
            SessionState.Working => "working",
            SessionState.Waiting => "waiting for you",
            _ => "idle",
        };

    // ────────────────────────────────────────────────────────────── Kurzfassung, Kennzahlen, Ring

    public static string KurzFuenfStunden => T("5 Std.", "5h");
    public static string KurzSiebenTage => T("7 Tage", "7d");
    public static string KurzWert(string name, string wert) => name + " " + wert;

    /// <summary>Die eingeklappte Kurzfassung einer Karte: die Teile, durch Mittelpunkte getrennt.</summary>
    public static string Kurzfassung(IEnumerable<string> teile) => string.Join(" · ", teile);

    public static string KennzahlFenster(string titel, string fenster) => titel + " · " + fenster;
    public static string KennzahlMonat(string anbieter) => F("{0} · Monat", "{0} · month", anbieter);
    public static string KennzahlGuthaben(string anbieter) => F("{0} · Guthaben", "{0} · credit", anbieter);
    public static string KennzahlOpenAi => "OpenAI";
    public static string KennzahlAnthropic => "Anthropic";
    public static string KennzahlCopilot => T("Copilot-Anfragen", "Copilot requests");
    public static string KennzahlSitzungen => T("Sitzungen", "Sessions");

    /// <summary>Der Name einer Kennzahlenkachel in der Auswahl der Einstellungen.</summary>
    public static string Kennzahlkachel(string kachel) => kachel switch
    {
        Kennzahlenkachel.Claude5h => KennzahlFenster(AnbieterClaude, KurzFuenfStunden),
        Kennzahlenkachel.Claude7d => KennzahlFenster(AnbieterClaude, KurzSiebenTage),
        Kennzahlenkachel.Claude7dModelle => KennzahlFenster(AnbieterClaude, T("7 Tage je Modell", "7d per model")),
        Kennzahlenkachel.ChatGpt5h => KennzahlFenster(AnbieterChatGpt, KurzFuenfStunden),
        Kennzahlenkachel.OpenAiMonat => KennzahlMonat(KennzahlOpenAi),
        Kennzahlenkachel.OpenAiGuthaben => KennzahlGuthaben(KennzahlOpenAi),
        Kennzahlenkachel.AnthropicMonat => KennzahlMonat(KennzahlAnthropic),
        Kennzahlenkachel.Sitzungen => KennzahlSitzungen,
        Kennzahlenkachel.CopilotAnfragen => KennzahlCopilot,
        _ => kachel,
    };

    // ────────────────────────────────────────────────────────────── Kurzinfo des Symbols

    public static string KurzinfoNichtAngemeldet => T("Claude: nicht angemeldet", "Claude: not signed in");
    public static string KurzinfoWirdGeladen => T("Wird geladen …", "Loading …");
    public static string KurzinfoKeineKontingente => T("Keine Kontingente gemeldet", "No limits reported");
    public static string KurzinfoZeile(string fenster, double prozent, ProzentAnzeige anzeige) =>
        fenster + ": " + AnteilMitWort(prozent, anzeige);
    public static string KurzinfoGuthabenChatGpt(string guthaben) => F("ChatGPT-Guthaben: {0}", "ChatGPT credit: {0}", guthaben);

    /// <summary>
    /// Hängt die Zusatzzeile an, wenn sie noch unter die Höchstlänge passt; der Grundtext selbst wird wenn
    /// nötig mit Auslassungszeichen gekürzt.
    /// </summary>
    public static string KurzinfoAnhaengen(string basis, string? zusatz, int hoechstLaenge)
    {
        if (zusatz is { Length: > 0 } && basis.Length + 1 + zusatz.Length <= hoechstLaenge)
        {
            return basis + "\n" + zusatz;
        }
        return basis.Length <= hoechstLaenge ? basis : basis[..(hoechstLaenge - 1)] + "…";
    }

    // ────────────────────────────────────────────────────────────── Einstellungen: Fenster und Seiten

    public static string EinstellungenTitel => T("AI-Cockpit — Einstellungen", "AI-Cockpit — Settings");
    public static string EinstellungenNichtGesichert => T(
        "Die Einstellungen liessen sich nicht speichern — Änderungen gehen beim Beenden verloren.",
        "The settings could not be saved — changes will be lost on exit.");
    public static string EinstellungenSchliessen => T("Schliessen", "Close");
    public static string EinstellungenSuchen => T("Einstellungen durchsuchen", "Search settings");
    public static string SeiteKonten => T("Zugänge", "Accounts");
    public static string SeiteAnzeige => T("Anzeige", "Display");
    public static string SeiteAktualisierung => T("Aktualisierung", "Refresh");
    public static string SeiteHinweise => T("Mitteilungen", "Notifications");
    public static string SeiteSitzungen => T("Sitzungen", "Sessions");
    public static string SeiteCodex => "Codex";
    public static string SeiteSonstiges => T("Sonstiges", "General");
    public static string SeiteDiagnose => T("Diagnose", "Diagnostics");
    public static string SeiteUeber => T("Über", "About");

    // ────────────────────────────────────────────────────────────── Einstellungen: Zugänge

    public static string KontenKopf => T(
        "Hier richtest du ein, woher AI-Cockpit seine Zahlen holt: Abos meldest du im Browser an, für die " +
        "übrigen Dienste hinterlegst du einen Schlüssel. Beides liegt in der Windows-Anmeldeinformationsverwaltung.",
        "Set up where AI-Cockpit gets its figures from: subscriptions are signed in through the browser, the " +
        "other services take a key. Both are kept in the Windows Credential Manager.");
    public static string AbschnittDemo => T("Vorführung", "Demo");
    public static string DemoSchalter => T("Demomodus", "Demo mode");
    public static string DemoErlaeuterung => T(
        "Zeigt erfundene Zahlen statt der Abfragen — zum Ausprobieren ohne Zugänge.",
        "Shows made-up figures instead of querying — to try things out without accounts.");
    public static string KontenGruppeAbo => T("Abos", "Subscriptions");
    public static string KontenGruppeSchluessel => T("Mit Schlüssel", "With a key");
    public static string KontenZurueck => T("‹ Alle Zugänge", "‹ All accounts");
    public static string KontenWasEsBringt => T("Was es bringt", "What you get");
    public static string KontenWieAnmelden => T("So meldest du dich an", "How to sign in");
    public static string KontenWoEsIhnGibt => T("Wo es den Schlüssel gibt", "Where to get the key");
    public static string KontenChatGpt => "ChatGPT";
    public static string KontenOhneKarte => T(
        "Die ChatGPT-Karte ist nicht geladen; die Anmeldung steht bereit, sobald sie da ist.",
        "The ChatGPT card is not loaded; sign-in becomes available once it is.");
    public static string KontenChatGptAnmeldung => T(
        "«Mit ChatGPT anmelden» öffnet die Anmeldung von OpenAI im Browser. AI-Cockpit liest danach dieselben " +
        "Codex-Limits, die ChatGPT unter Einstellungen → Nutzung zeigt.",
        "«Sign in with ChatGPT» opens the OpenAI sign-in in the browser. AI-Cockpit then reads the same Codex " +
        "limits that ChatGPT shows under Settings → Usage.");
    public static string KontoName => T("Name", "Name");
    public static string KontoNameLeer => T("leer: Vorgabename", "empty: default name");
    public static string KontonamenErlaeuterung => T(
        "Der Name steht auf der Karte und in den Mitteilungen; er hält zwei Abos auseinander.",
        "The name appears on the card and in notifications; it keeps two subscriptions apart.");
    public static string Claude2Erlaeuterung => T(
        "Ein zweites Claude-Abo erscheint als eigene Karte, sobald es angemeldet ist.",
        "A second Claude subscription appears as a card of its own once it is signed in.");

    public static string AbschnittOpenAi => T("OpenAI-API", "OpenAI API");
    public static string AbschnittAnthropic => T("Anthropic-API", "Anthropic API");
    public static string AbschnittKimi => "Kimi";
    public static string AbschnittOpenRouter => "OpenRouter";
    public static string AbschnittXai => "xAI";
    public static string AbschnittCopilot => "GitHub Copilot";
    public static string AbschnittDeepSeek => "DeepSeek";

    public static string FeldOpenAiAdmin => T("Admin-Schlüssel", "Admin key");
    public static string FeldAnthropicAdmin => T("Admin-Schlüssel", "Admin key");
    public static string FeldOpenRouter => T("API-Schlüssel", "API key");
    public static string FeldXai => T("Management-Schlüssel", "Management key");
    public static string FeldGithubToken => T("Fine-grained Token", "Fine-grained token");
    public static string FeldDeepSeek => T("API-Schlüssel", "API key");
    public static string FeldKimiApi => T("API-Schlüssel (Guthaben)", "API key (balance)");
    public static string FeldKimiCoding => T("Coding-Token (Kontingent)", "Coding token (quota)");

    public static string SchluesselHinterlegt => T("Schlüssel hinterlegt", "Key stored");
    public static string SchluesselKeiner => T("Kein Schlüssel hinterlegt", "No key stored");
    public static string SchluesselGesichert => T("Schlüssel gesichert", "Key saved");
    public static string SchluesselNichtGesichert => T("Der Schlüssel liess sich nicht sichern.", "The key could not be saved.");

    public static string KimiRegionTitel => T("Plattform", "Platform");
    public static string KimiRegionInternational => CoreTexte.KimiRegionInternational;
    public static string KimiRegionChina => CoreTexte.KimiRegionChina;
    public static string KimiCodingErlaeuterung => T(
        "Das Coding-Token gehört zum Kimi-Coding-Abo und zeigt dessen Kontingent; der API-Schlüssel zeigt das " +
        "Guthaben der Plattform. Eines von beiden genügt.",
        "The coding token belongs to the Kimi Coding plan and shows its quota; the API key shows the platform " +
        "balance. Either one is enough.");

    public static string ClaudeErlaeuterung => T(
        "«Anmelden» öffnet die Anmeldung von Claude im Browser. AI-Cockpit liest danach dieselben Limits, die " +
        "claude.ai unter Einstellungen → Nutzung zeigt.",
        "«Sign in» opens the Claude sign-in in the browser. AI-Cockpit then reads the same limits that " +
        "claude.ai shows under Settings → Usage.");
    public static string OpenAiErlaeuterung => T(
        "Einen Admin-Schlüssel legt ein Inhaber der Organisation in der OpenAI-Plattform unter Settings → " +
        "Organization → Admin keys an. Ein gewöhnlicher API-Schlüssel reicht nicht.",
        "An owner of the organisation creates an admin key on the OpenAI platform under Settings → " +
        "Organization → Admin keys. An ordinary API key is not enough.");
    public static string AnthropicErlaeuterung => T(
        "Den Admin-Schlüssel (sk-ant-admin…) legt ein Admin der Organisation in der Claude-Konsole unter " +
        "Settings → Admin keys an.",
        "An admin of the organisation creates the admin key (sk-ant-admin…) in the Claude Console under " +
        "Settings → Admin keys.");
    public static string KimiApiErlaeuterung => T(
        "Den API-Schlüssel gibt es in der Kimi-Plattform unter API Keys — auf der Plattform, die oben gewählt ist.",
        "The API key is available on the Kimi platform under API Keys — on the platform selected above.");
    public static string OpenRouterErlaeuterung => T(
        "Den Schlüssel gibt es auf openrouter.ai unter Keys.",
        "The key is available on openrouter.ai under Keys.");
    public static string XaiErlaeuterung => T(
        "In der xAI-Konsole unter Settings → Management Keys einen Management-Schlüssel anlegen; ein " +
        "gewöhnlicher API-Schlüssel (xai-…) reicht nicht.",
        "Create a management key in the xAI console under Settings → Management Keys; an ordinary API key " +
        "(xai-…) is not enough.");
    public static string CopilotErlaeuterung => T(
        "In den GitHub-Einstellungen unter Developer settings → Fine-grained tokens ein Token anlegen und ihm " +
        "unter «Account permissions» das Recht «Plan: Read-only» geben.",
        "Create a token in the GitHub settings under Developer settings → Fine-grained tokens and give it the " +
        "permission «Plan: Read-only» under «Account permissions».");
    public static string DeepSeekErlaeuterung => T(
        "Den API-Schlüssel gibt es in der DeepSeek-Plattform unter API keys.",
        "The API key is available on the DeepSeek platform under API keys.");

    /// <summary>Die Unterzeile eines Dienstes in der Liste der Zugänge: wie er angebunden wird und was er zeigt.</summary>
    public static string KontoUnterzeile(KontoDienst dienst) => dienst switch
    {
        KontoDienst.Claude => T("Abo · Anmeldung im Browser", "Subscription · sign-in in the browser"),
        KontoDienst.Claude2 => T("Zweites Abo · Anmeldung im Browser", "Second subscription · sign-in in the browser"),
        KontoDienst.ChatGpt => T("Abo · Anmeldung mit ChatGPT", "Subscription · sign-in with ChatGPT"),
        KontoDienst.OpenAi => T("Admin-Schlüssel · Kosten der Organisation", "Admin key · organisation costs"),
        KontoDienst.Anthropic => T("Admin-Schlüssel · Kosten der Organisation", "Admin key · organisation costs"),
        KontoDienst.Kimi => T("API-Schlüssel oder Coding-Token · Guthaben und Kontingent", "API key or coding token · balance and quota"),
        KontoDienst.OpenRouter => T("API-Schlüssel · Guthaben und Kosten", "API key · credit and costs"),
        KontoDienst.Xai => T("Management-Schlüssel · Guthaben und Ausgabendeckel", "Management key · balance and spending cap"),
        KontoDienst.Copilot => T("Fine-grained Token · Anfragen im Monat", "Fine-grained token · requests this month"),
        _ => T("API-Schlüssel · Guthaben", "API key · balance"),
    };

    /// <summary>Was ein Dienst auf seiner Karte zeigt.</summary>
    public static string KontoNutzen(KontoDienst dienst) => dienst switch
    {
        KontoDienst.Claude or KontoDienst.Claude2 => T(
            "Die Limits des Claude-Abos: das 5-Stunden-Fenster, die Woche und die Wochenfenster einzelner Modelle, " +
            "mit Zurücksetzung, Zeitmarke und Hochrechnung.",
            "The limits of the Claude subscription: the 5-hour window, the week and the weekly windows of single " +
            "models, with reset time, time marker and projection."),
        KontoDienst.ChatGpt => T(
            "Die Codex-Limits des ChatGPT-Abos: 5 Stunden und Woche, dazu Tarif, Credits und Limit-Rücksetzungen.",
            "The Codex limits of the ChatGPT subscription: 5 hours and week, plus plan, credits and limit resets."),
        KontoDienst.OpenAi => T(
            "Die API-Kosten der OpenAI-Organisation: heute, im Monat und gesamt, je Modell und Projekt, dazu " +
            "Ausgabendeckel, Guthaben und ein Bericht als HTML oder CSV.",
            "The API costs of the OpenAI organisation: today, this month and in total, by model and project, plus " +
            "spending cap, credit and a report as HTML or CSV."),
        KontoDienst.Anthropic => T(
            "Die API-Kosten der Anthropic-Organisation: heute, im Monat und gesamt, je Posten.",
            "The API costs of the Anthropic organisation: today, this month and in total, by item."),
        KontoDienst.Kimi => T(
            "Das Guthaben der Kimi-Plattform und das Kontingent des Kimi-Coding-Abos.",
            "The balance of the Kimi platform and the quota of the Kimi Coding plan."),
        KontoDienst.OpenRouter => T(
            "Das Guthaben des Schlüssels und die Kosten für heute, die Woche, den Monat und gesamt.",
            "The key's credit and the costs for today, the week, the month and in total."),
        KontoDienst.Xai => T(
            "Das Guthaben des xAI-Teams und wie weit der Ausgabendeckel ausgeschöpft ist.",
            "The balance of the xAI team and how much of the spending cap is used."),
        KontoDienst.Copilot => T(
            "Die Premium-Anfragen oder KI-Credits des laufenden Monats, je Modell, mit den Mehrkosten.",
            "The premium requests or AI credits of the current month, by model, with the extra cost."),
        _ => T(
            "Das Guthaben des DeepSeek-Kontos und ob es für Aufrufe reicht.",
            "The balance of the DeepSeek account and whether it covers API calls."),
    };

    /// <summary>Die Falle eines Dienstes, vor der sein Blatt warnt; <c>null</c>, wo es keine gibt.</summary>
    public static string? KontoFalle(KontoDienst dienst) => dienst switch
    {
        KontoDienst.OpenAi => T(
            "Das ist nicht das ChatGPT-Abo: Gezeigt werden die API-Kosten einer Organisation, und es braucht " +
            "einen Admin-Schlüssel.",
            "This is not the ChatGPT subscription: it shows the API costs of an organisation and needs an " +
            "admin key."),
        KontoDienst.Anthropic => T(
            "Das ist nicht das Claude-Abo: Gezeigt werden die API-Kosten einer Organisation, und es braucht " +
            "einen Admin-Schlüssel.",
            "This is not the Claude subscription: it shows the API costs of an organisation and needs an " +
            "admin key."),
        KontoDienst.Xai => T(
            "Es braucht einen Management-Schlüssel, nicht den gewöhnlichen API-Schlüssel (xai-…).",
            "It needs a management key, not the ordinary API key (xai-…)."),
        KontoDienst.Copilot => CopilotNurPrivateAbos,
        _ => null,
    };

    /// <summary>Der Stand eines Zugangs als kurzes Wort auf seiner Pille; die Vorschau zeigt das Ende des Schlüssels.</summary>
    public static string KontoStatusText(KontoStatus status)
    {
        ArgumentNullException.ThrowIfNull(status);
        return status.Art switch
        {
            KontoStatusArt.Aktiv => T("Aktiv", "Active"),
            KontoStatusArt.Vorschau => status.Vorschau ?? T("Aktiv", "Active"),
            KontoStatusArt.Abgelaufen => T("Neu anmelden", "Sign in again"),
            KontoStatusArt.Fehler => T("Fehler", "Error"),
            KontoStatusArt.Verweigert => T("Verweigert", "Denied"),
            KontoStatusArt.Fehlt => T("Nicht eingerichtet", "Not set up"),
            _ => T("Prüfen", "Check"),
        };
    }

    // ────────────────────────────────────────────────────────────── Einstellungen: Anzeige

    public static string AbschnittErscheinungsbild => T("Erscheinungsbild", "Appearance");
    public static string ErscheinungDunkel => T("Dunkel", "Dark");
    public static string ErscheinungHell => T("Hell", "Light");
    public static string ErscheinungSystem => T("Wie Windows", "Same as Windows");
    public static string ErscheinungErlaeuterung => T(
        "«Wie Windows» folgt der hellen oder dunklen Darstellung des Systems, auch beim Wechsel.",
        "«Same as Windows» follows the system's light or dark mode, including when it changes.");

    public static string AbschnittProzentwerte => T("Prozentwerte", "Percentages");
    public static string ProzentAnzeigeVerbraucht => T("Verbrauchten Anteil zeigen", "Show the share used");
    public static string ProzentAnzeigeVerbleibend => T("Verbleibenden Anteil zeigen", "Show the share left");
    public static string ProzentAnzeigeErlaeuterung => T(
        "Gilt für Karten, Kennzahlen, Ring und Kurzinfo. Die Farben folgen immer dem Verbrauch.",
        "Applies to cards, key figures, ring and tooltip. The colours always follow the usage.");
    public static string ZeitmarkeSchalter => T("Zeitmarke im Balken zeigen", "Show the time marker in the bar");
    public static string ZeitmarkeErlaeuterung => T(
        "Die Marke zeigt, wie viel Zeit des Fensters verstrichen ist. Liegt der Verbrauch darüber, bist du über " +
        "dem Plan.",
        "The marker shows how much of the window's time has passed. If usage is beyond it, you are over plan.");

    public static string AbschnittKarten => T("Karten", "Cards");
    public static string KarteCodex => "ChatGPT (Codex)";
    public static string KarteOpenAi => T("OpenAI-API", "OpenAI API");
    public static string KarteAnthropic => T("Anthropic-API", "Anthropic API");
    public static string KarteKimi => "Kimi";
    public static string KarteOpenRouter => "OpenRouter";
    public static string KarteXai => "xAI";
    public static string KarteCopilot => "GitHub Copilot";
    public static string KarteDeepSeek => "DeepSeek";
    public static string KarteSitzungen => T("Laufende Sitzungen", "Running sessions");
    public static string KartenErlaeuterung => T(
        "Claude steht immer im Panel; ein zweites Claude-Abo erscheint, sobald es angemeldet ist.",
        "Claude is always in the panel; a second Claude subscription appears once it is signed in.");

    public static string AbschnittAufbau => T("Aufbau", "Layout");
    public static string AufbauSparklines => T("Verlaufslinien zeigen", "Show sparklines");
    public static string AufbauSparklinesOhneVerlauf => T(
        "Die Verlaufslinien brauchen den aufgezeichneten Verlauf (Sonstiges → Verlauf).",
        "Sparklines need the recorded history (General → History).");
    public static string AufbauKennzahlen => T("Kennzahlenleiste zeigen", "Show the key figures bar");
    public static string AufbauImmerAusgeklappt => T("Karten immer ausgeklappt", "Always expand cards");
    public static string AufbauErlaeuterung => T(
        "Eingeklappte Karten zeigen nur ihre Kurzfassung; ein Klick auf den Kopf klappt sie auf.",
        "Collapsed cards show only their summary; a click on the header expands them.");

    public static string AbschnittKennzahlen => T("Kennzahlen", "Key figures");
    public static string KennzahlNachOben(string kachel) => F("{0} nach oben schieben", "Move {0} up", kachel);
    public static string KennzahlNachUnten(string kachel) => F("{0} nach unten schieben", "Move {0} down", kachel);
    public static string KennzahlZusammenstellung => T("Zusammenstellung", "Selection");
    public static string KennzahlErlaeuterung => F(
        "Die Leiste zeigt die ersten {0} eingeschalteten Kacheln in dieser Reihenfolge.",
        "The bar shows the first {0} tiles that are switched on, in this order.",
        Kennzahlenauswahl.MaxKacheln);

    public static string AbschnittAbokosten => T("Abokosten", "Subscription costs");
    public static string AbokostenChatGpt => "ChatGPT";
    public static string AbokostenWaehrung => T("Währung", "Currency");
    public static string AbokostenSchalter => T("Gesamtkosten im Panel zeigen", "Show total costs in the panel");
    public static string AbokostenErlaeuterung => T(
        "Die Gesamtkosten zählen die Abos und die API-Kosten des laufenden Monats zusammen. Der Schalter lässt " +
        "sich nutzen, sobald ein Abobetrag eingetragen ist; Beträge mit Punkt schreiben, etwa 21.50.",
        "Total costs add up the subscriptions and the API costs of the current month. The switch can be used " +
        "once a subscription amount is entered; write amounts with a decimal point, e.g. 21.50.");

    public static string AbschnittBudget => T("Budget", "Budget");
    public static string BudgetTitel => T("Monatsbudget", "Monthly budget");
    public static string BudgetErlaeuterung => F(
        "Gilt für die API-Kosten des Monats (OpenAI, Anthropic, OpenRouter, Copilot). Ab {0:0} % und beim " +
        "Erreichen kommt eine Mitteilung; 0 schaltet das Budget ab.",
        "Applies to the month's API costs (OpenAI, Anthropic, OpenRouter, Copilot). At {0:0}% and on reaching " +
        "it a notification appears; 0 switches the budget off.",
        Kostenbremse.WarnAnteil * 100);

    public static string AbschnittSprache => T("Sprache", "Language");
    public static string SpracheEnglisch => "English";
    public static string SpracheDeutsch => "Deutsch";
    public static string SpracheNeustart => T("Jetzt neu starten", "Restart now");
    public static string SpracheErlaeuterung => T(
        "Die neue Sprache gilt nach einem Neustart von AI-Cockpit.",
        "The new language takes effect after AI-Cockpit restarts.");

    public static string AbschnittRing => T("Ring im Infobereich", "Tray ring");
    public static string RingQuelle => T("Der Ring zeigt", "The ring shows");
    public static string RingErlaeuterung => T(
        "Der Ring im Infobereich füllt sich mit diesem Wert und färbt sich an den Schwellen.",
        "The ring in the notification area fills with this value and changes colour at the thresholds.");

    public static string KartenanordnungTitel => T("Kartenanordnung", "Card order");
    public static string KartenanordnungErlaeuterung => T(
        "Karten lassen sich im Panel an ihrem Kopf an eine andere Stelle oder in die andere Spalte ziehen.",
        "Cards can be dragged by their header to another place or into the other column of the panel.");

    // ────────────────────────────────────────────────────────────── Einstellungen: Aktualisierung

    public static string AktualisierungKopf => T(
        "Wie oft AI-Cockpit die Werte abruft. Kürzere Abstände zeigen frischere Zahlen, fragen die Anbieter aber öfter.",
        "How often AI-Cockpit fetches the values. Shorter intervals show fresher figures but query the providers more often.");
    public static string TaktClaude => "Claude";
    public static string TaktCodex => "ChatGPT (Codex)";
    public static string TaktOpenAi => T("OpenAI-API", "OpenAI API");
    public static string TaktAnthropic => T("Anthropic-API", "Anthropic API");
    public static string TaktKimi => "Kimi";
    public static string TaktOpenRouter => "OpenRouter";
    public static string TaktXai => "xAI";
    public static string TaktCopilot => "GitHub Copilot";
    public static string TaktDeepSeek => "DeepSeek";
    public static string TaktSitzungen => T("Sitzungen", "Sessions");

    /// <summary>Der Abstand einer Reglerzeile: Sekunden, ganze Minuten oder beides.</summary>
    public static string TaktAnzeige(double sekunden)
    {
        var ganz = (int)Math.Round(sekunden);
        if (ganz < 60)
        {
            return F("alle {0} s", "every {0} s", ganz);
        }
        return ganz % 60 == 0
            ? F("alle {0} min", "every {0} min", ganz / 60)
            : F("alle {0} min {1} s", "every {0} min {1} s", ganz / 60, ganz % 60);
    }

    public static string TaktErlaeuterungSitzungen => T(
        "Die Sitzungen kommen aus lokalen Dateien und fragen keinen Anbieter.",
        "Sessions come from local files and query no provider.");
    public static string TaktErlaeuterungFehler => F(
        "Nach Fehlschlägen wartet AI-Cockpit mit jedem weiteren länger bis zum nächsten Versuch, höchstens {0:0} Minuten.",
        "After failures AI-Cockpit waits longer with each one before the next attempt, at most {0:0} minutes.",
        Quellenzustand.Rueckzugsdeckel.TotalMinutes);
    public static string TaktErlaeuterungDrosselung => F(
        "Drosselt ein Anbieter die Abfragen, verdoppelt sich sein Abstand bis höchstens {0:0} Minuten und geht " +
        "nach {1:0} Minuten ohne Drosselung stufenweise zurück.",
        "If a provider throttles the queries, its interval doubles up to at most {0:0} minutes and steps back " +
        "after {1:0} minutes without throttling.",
        Abfragetakt.Deckel.TotalMinutes, Abfragetakt.Erholungsfrist.TotalMinutes);

    // ────────────────────────────────────────────────────────────── Einstellungen: Mitteilungen

    public static string HinweiseSenden => T("Mitteilungen zeigen", "Show notifications");
    public static string HinweiseErlaeuterung => T(
        "AI-Cockpit meldet sich über Windows-Mitteilungen, wenn ein Limit eine Schwelle erreicht.",
        "AI-Cockpit uses Windows notifications when a limit reaches a threshold.");
    public static string AbschnittSchwellen => T("Schwellen", "Thresholds");
    public static string SchwelleWarnung(double prozent) => F("Warnung ab {0:0} %", "Warning at {0:0}%", prozent);
    public static string SchwelleKritisch(double prozent) => F("Kritisch ab {0:0} %", "Critical at {0:0}%", prozent);
    public static string SchwellenErlaeuterung => T(
        "Ab der Warnschwelle werden Balken und Ring orange, ab der kritischen Schwelle rot; beim Erreichen kommt " +
        "eine Mitteilung.",
        "From the warning threshold bars and ring turn orange, from the critical threshold red; reaching one " +
        "brings a notification.");
    public static string AbschnittKontextfenster => T("Kontextfenster", "Context window");
    public static string KontextWarnen => T("Warnen, wenn sich der Kontext einer Sitzung füllt", "Warn when a session's context fills up");
    public static string KontextSchwelle(double prozent) => F("Warnen ab {0:0} % Kontext", "Warn at {0:0}% context", prozent);
    public static string KontextErlaeuterung => T(
        "Gilt für laufende Sitzungen der Coding-Agenten: Ihr Balken wird ab dieser Belegung orange.",
        "Applies to running coding-agent sessions: their bar turns orange from this fill level.");
    public static string AbschnittWeitereHinweise => T("Weitere Mitteilungen", "More notifications");
    public static string HinweisSitzungWartet => T("Wenn eine Sitzung auf dich wartet", "When a session is waiting for you");
    public static string HinweisSitzungWartetErlaeuterung => T(
        "Meldet, sobald eine Sitzung eine Rückfrage stellt oder eine Bestätigung braucht.",
        "Notifies as soon as a session asks a question or needs a confirmation.");
    public static string HinweisHochrechnung => T(
        "Wenn ein Limit vor der Zurücksetzung voll wird",
        "When a limit will run out before it resets");
    public static string HinweisHochrechnungErlaeuterung => T(
        "Rechnet den bisherigen Verbrauch hoch und meldet, wenn das Limit in den nächsten Stunden voll wäre.",
        "Projects the usage so far and notifies if the limit would run out within the next hours.");

    // ────────────────────────────────────────────────────────────── Einstellungen: Sitzungen

    public static string SitzungenHoechstens(double anzahl)
    {
        var ganz = (int)Math.Round(anzahl);
        return ganz == 1
            ? T("Höchstens 1 Sitzung zeigen", "Show at most 1 session")
            : F("Höchstens {0} Sitzungen zeigen", "Show at most {0} sessions", ganz);
    }

    public static string SitzungenHoechstensErlaeuterung => T(
        "Weitere Sitzungen stehen als Zahl unter der Liste.",
        "Further sessions are shown as a count below the list.");
    public static string SitzungenAktivFenster(double sekunden) =>
        F("Sichtbar bis {0:0} min nach der letzten Meldung", "Shown until {0:0} min after the last message", sekunden / 60);
    public static string SitzungenAktivErlaeuterung => T(
        "Eine Sitzung ohne neue Meldung verschwindet nach dieser Zeit aus der Liste.",
        "A session without a new message disappears from the list after this time.");

    // ────────────────────────────────────────────────────────────── Einstellungen: Codex

    public static string CodexPfadTitel => T("Codex-Programm", "Codex program");
    public static string CodexPfadLeer => T(
        "Kein Pfad gesetzt — AI-Cockpit sucht Codex im PATH und in den üblichen Installationsordnern.",
        "No path set — AI-Cockpit looks for Codex in the PATH and in the usual installation folders.");
    public static string CodexPfadErlaeuterung => T(
        "Ohne ChatGPT-Anmeldung liest die ChatGPT-Karte die Limits über «codex app-server» und aus den " +
        "Sitzungsprotokollen von Codex. Ein Pfad mit Ordner gilt genau so; ein blosser Name wird gesucht.",
        "Without a ChatGPT sign-in the ChatGPT card reads the limits through «codex app-server» and from Codex' " +
        "session logs. A path with a folder is used as it is; a bare name is searched for.");
    public static string CodexPfadShim => T(
        "Bei einer Installation über npm ist codex.cmd in %APPDATA%\\npm das Programm.",
        "With an installation through npm, the program is codex.cmd in %APPDATA%\\npm.");
    public static string CodexDateiwahlTitel => T("Codex-Programm wählen", "Choose the Codex program");
    public static string CodexDateiwahlFilter => T(
        "Programme (*.exe;*.cmd;*.bat)|*.exe;*.cmd;*.bat|Alle Dateien (*.*)|*.*",
        "Programs (*.exe;*.cmd;*.bat)|*.exe;*.cmd;*.bat|All files (*.*)|*.*");

    // ────────────────────────────────────────────────────────────── Einstellungen: Sonstiges

    public static string AbschnittTastenkuerzel => T("Tastenkürzel", "Keyboard shortcut");
    public static string TastenkuerzelEin => T("Panel mit einem Tastenkürzel öffnen", "Open the panel with a keyboard shortcut");
    public static string TastenkuerzelBuchstabe => T("Buchstabe", "Letter");

    /// <summary>Die ganze Kombination des Tastenkürzels; ohne Buchstaben gilt A wie beim Registrieren.</summary>
    public static string TastenkuerzelKombination(string buchstabe) => F(
        "Kürzel: Strg+Alt+Umschalt+{0}",
        "Shortcut: Ctrl+Alt+Shift+{0}",
        buchstabe is { Length: > 0 } ? buchstabe[..1].ToUpperInvariant() : "A");

    public static string TastenkuerzelErlaeuterung => T(
        "Das Kürzel öffnet das Panel aus jedem Programm heraus.",
        "The shortcut opens the panel from any program.");

    public static string AbschnittVerlauf => T("Verlauf", "History");
    public static string VerlaufAufzeichnen => T("Verlauf aufzeichnen", "Record history");
    public static string VerlaufAufbewahrung(double tage) => F("{0:0} Tage aufbewahren", "Keep for {0:0} days", tage);
    public static string VerlaufErlaeuterung => T(
        "Der Verlauf speist die Verlaufslinien und die Hochrechnung; er bleibt auf diesem Rechner.",
        "The history feeds the sparklines and the projection; it stays on this computer.");

    public static string AbschnittZuruecksetzen => T("Zurücksetzen", "Reset");
    public static string ZuruecksetzenTitel => T("Alles zurücksetzen?", "Reset everything?");
    public static string ZuruecksetzenFrage => T(
        "Alle Einstellungen kehren zur Vorgabe zurück, und alle hinterlegten Schlüssel und Anmeldungen werden " +
        "gelöscht. Das lässt sich nicht rückgängig machen.",
        "All settings return to their defaults, and all stored keys and sign-ins are deleted. This cannot be undone.");
    public static string ZuruecksetzenBestaetigen => T("Alles zurücksetzen", "Reset everything");
    public static string ZuruecksetzenErlaeuterung => T(
        "Setzt alle Einstellungen zurück und löscht die hinterlegten Schlüssel und Anmeldungen.",
        "Resets all settings and deletes the stored keys and sign-ins.");

    public static string AbschnittOpenAiGeld => T("OpenAI: Budget und Guthaben", "OpenAI: budget and credit");
    public static string OpenAiBudgetTitel => T("Monatsbudget", "Monthly budget");
    public static string OpenAiBudgetErlaeuterung => T(
        "Gilt, wenn das OpenAI-Konto keinen eigenen Ausgabendeckel meldet: Die Karte misst dann die Monatskosten " +
        "an diesem Budget. Leer oder 0 heisst kein Budget.",
        "Applies when the OpenAI account reports no spending cap of its own: the card then measures the monthly " +
        "costs against this budget. Empty or 0 means no budget.");
    public static string OpenAiGuthabenTitel => T("Aufgeladenes Guthaben", "Credit topped up");
    public static string OpenAiGuthabenDatum => T("Aufgeladen am", "Topped up on");
    public static string OpenAiGuthabenUebernehmen => T("Übernehmen", "Apply");
    public static string OpenAiGuthabenZuruecksetzen => T("Zurücksetzen", "Reset");
    public static string OpenAiGuthabenErlaeuterung => T(
        "OpenAI nennt das Restguthaben nicht. Trag den letzten Aufladebetrag und seinen Tag ein; die Karte zieht " +
        "die Kosten seit diesem Tag ab.",
        "OpenAI does not report the remaining credit. Enter the last top-up amount and its day; the card " +
        "subtracts the costs since that day.");

    public static string AbschnittStart => T("Start", "Startup");
    public static string StartBeimAnmelden => T("Beim Anmelden an Windows starten", "Start when signing in to Windows");
    public static string StartNichtGesetzt => T("Der Autostart liess sich nicht ändern.", "The startup entry could not be changed.");
    public static string StartErlaeuterung => T(
        "AI-Cockpit startet dann still im Infobereich.",
        "AI-Cockpit then starts quietly in the notification area.");

    // ────────────────────────────────────────────────────────────── Einstellungen: Diagnose und Über

    public static string AbschnittDiagnose => T("Diagnose", "Diagnostics");
    public static string DiagnoseErlaeuterung => T(
        "Der Bericht fasst Fassung, System und den Zustand jeder Karte zusammen — hilfreich, wenn etwas nicht stimmt.",
        "The report sums up version, system and the state of every card — helpful when something is wrong.");
    public static string DiagnoseErzeugen => T("Bericht erzeugen", "Create report");
    public static string DiagnoseKopieren => T("Kopieren", "Copy");
    public static string DiagnoseDatenschutz => T(
        "Der Bericht enthält keine Schlüssel oder Tokens, nur ob sie hinterlegt sind. Er verlässt den Rechner nur, " +
        "wenn du ihn weitergibst.",
        "The report contains no keys or tokens, only whether they are stored. It leaves this computer only if " +
        "you pass it on.");

    public static string UeberFassung(string fassung) => F("Fassung {0}", "Version {0}", fassung);
    public static string AbschnittNeueFassung => T("Neue Fassungen", "Updates");
    public static string NeueFassungSchalter => T("Nach neuen Fassungen suchen", "Check for new versions");
    public static string NeueFassungErlaeuterung => T(
        "Einmal am Tag fragt AI-Cockpit bei GitHub nach einer neuen Fassung und zeigt sie im Panel an. " +
        "Heruntergeladen wird nichts von selbst.",
        "Once a day AI-Cockpit asks GitHub for a new version and shows it in the panel. Nothing is downloaded " +
        "by itself.");
    public static string AbschnittVerbindungen => T("Verbindungen", "Connections");
    public static string UeberVerbindungen => T(
        "AI-Cockpit verbindet sich nur mit den Anbietern, für die ein Zugang hinterlegt ist, mit deren " +
        "Statusseiten und, wenn eingeschaltet, mit GitHub für neue Fassungen.",
        "AI-Cockpit connects only to the providers that have access stored, to their status pages and, if " +
        "switched on, to GitHub for new versions.");
    public static string AbschnittAblage => T("Ablage", "Storage");
    public static string UeberAblage(string ordner) => F(
        "Die Einstellungen liegen in {0}; Schlüssel und Anmeldungen in der Windows-Anmeldeinformationsverwaltung.",
        "The settings are kept in {0}; keys and sign-ins in the Windows Credential Manager.",
        ordner);
    public static string AbschnittHerkunft => T("Herkunft", "About");
    public static string UeberHerkunft => T(
        "AI-Cockpit ist ein unabhängiges Werkzeug und gehört zu keinem der angezeigten Anbieter; deren Namen und " +
        "Marken gehören ihren Inhabern.",
        "AI-Cockpit is an independent tool and belongs to none of the providers shown; their names and " +
        "trademarks belong to their owners.");

    // ────────────────────────────────────────────────────────────── Verbrauch

    public static string VerbrauchTitel => T("Verbrauch", "Usage");
    public static string VerbrauchKnopfHinweis => T(
        "Verbrauch nach Projekten, Tagen und Stunden",
        "Usage by project, day and hour");

    /// <summary>Der Name eines Zeitraums im Verbrauchsfenster.</summary>
    public static string VerbrauchZeitraum(Zeitraum zeitraum) => zeitraum switch
    {
        Zeitraum.Heute => T("Heute", "Today"),
        Zeitraum.Tage7 => T("7 Tage", "7 days"),
        Zeitraum.Tage30 => T("30 Tage", "30 days"),
        Zeitraum.Tage90 => T("90 Tage", "90 days"),
        Zeitraum.Tage180 => T("180 Tage", "180 days"),
        Zeitraum.Tage365 => T("365 Tage", "365 days"),
        Zeitraum.JahrBisher => T("Dieses Jahr", "This year"),
        Zeitraum.Alles => T("Alles", "All"),
        _ => zeitraum.ToString(),
    };

    public static string VerbrauchVerteilenNach => T("Anteile verteilen nach", "Split shares by");
    public static string VerbrauchGegenwert => T("Gegenwert", "Equivalent");
    public static string VerbrauchRoheTokens => T("Rohe Tokens", "Raw tokens");
    public static string VerbrauchVerteilenHinweis => T(
        "Wie sich die gemessenen Fensteranteile auf die Projekte verteilen: nach Gegenwert zu API-Listenpreisen " +
        "oder nach rohen Tokens.",
        "How the measured window shares are split across projects: by equivalent at API list prices or by raw tokens.");
    public static string VerbrauchAnonymisieren => T("Anonymisieren", "Anonymise");
    public static string VerbrauchAnonymisierenHinweis => T(
        "Projektnamen in Ansicht und Export durch «AI Project 1, 2, …» ersetzen",
        "Replace project names in view and export with «AI Project 1, 2, …»");
    public static string VerbrauchCsv => T("CSV exportieren", "Export CSV");
    public static string VerbrauchAnalyse => T("Rückschau (HTML)", "Review (HTML)");
    public static string VerbrauchAnalyseHinweis => T(
        "Eine ausführliche Rückschau als HTML-Seite",
        "A detailed review as an HTML page");
    public static string VerbrauchAbbrechen => T("Abbrechen", "Cancel");
    public static string VerbrauchVerstanden => T("Verstanden", "Got it");
    public static string VerbrauchLiest(int fertig, int gesamt) =>
        F("Lese Protokolle … {0} von {1} Dateien", "Reading logs … {0} of {1} files", fertig, gesamt);
    public static string VerbrauchLiestOhneZahl => T("Lese Protokolle …", "Reading logs …");
    public static string VerbrauchDemo => T("Demomodus — die Zahlen sind erfunden.", "Demo mode — the figures are made up.");
    public static string VerbrauchAus => T(
        "Die Sicherung ist ausgeschaltet — unten einschalten, um den Verbrauch aufzuzeichnen.",
        "Recording is switched off — switch it on below to record usage.");
    public static string VerbrauchKeineOrdner => T(
        "Keine Protokollordner von Claude Code oder Codex gefunden.",
        "No log folders of Claude Code or Codex found.");
    public static string VerbrauchFehler(string fehler) => F("Fehler: {0}", "Error: {0}", fehler);
    public static string VerbrauchHinweisRueckwirkend(int tage) => tage == 1
        ? T("Die Protokolle reichten 1 Tag zurück; ab jetzt sichert AI-Cockpit den Verbrauch laufend.",
            "The logs reached back 1 day; from now on AI-Cockpit records usage continuously.")
        : F("Die Protokolle reichten {0} Tage zurück; ab jetzt sichert AI-Cockpit den Verbrauch laufend.",
            "The logs reached back {0} days; from now on AI-Cockpit records usage continuously.", tage);
    public static string VerbrauchRueckwirkendAb(DateTimeOffset ab) =>
        F("Rückwirkend gefunden ab {0}", "Found retroactively from {0}", Datum(ab));
    public static string VerbrauchGesichertSeit(DateTimeOffset seit) => F("Gesichert seit {0}", "Recorded since {0}", Datum(seit));
    public static string VerbrauchAktualisiert(TimeSpan her) => F("aktualisiert {0}", "updated {0}", Vor(her));
    public static string VerbrauchKeineDaten => T("Keine Daten in diesem Zeitraum.", "No data in this period.");
    public static string VerbrauchAntworten => T("Antworten", "Responses");
    public static string VerbrauchZuege => T("Züge", "Turns");
    public static string VerbrauchProjekte => T("Projekte", "Projects");
    public static string VerbrauchProjekt => T("Projekt", "Project");
    public static string VerbrauchHeuteJeStunde => T("Heute je Stunde", "Today by hour");
    public static string VerbrauchJeTag => T("Je Tag", "By day");
    public static string VerbrauchAchseUsd => T("USD (Gegenwert)", "USD (equivalent)");
    public static string VerbrauchHeatmap => T("Wochentag × Stunde (Ortszeit)", "Weekday × hour (local time)");

    /// <summary>Die Wochentage der Heatmap, kurz, mit dem Montag zuerst.</summary>
    public static IReadOnlyList<string> VerbrauchWochentage => Sprache.IstDeutsch ? WochentageDeutsch : WochentageEnglisch;

    private static readonly string[] WochentageDeutsch = ["Mo", "Di", "Mi", "Do", "Fr", "Sa", "So"];
    private static readonly string[] WochentageEnglisch = ["Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun"];

    public static string VerbrauchAnteil5h => T("Anteil 5h (%-Pkt.)", "5h share (pp)");
    public static string VerbrauchAnteil7d => T("Anteil 7d (%-Pkt.)", "7d share (pp)");
    public static string VerbrauchModellmix => T("Modellmix", "Model mix");
    public static string VerbrauchOhneMessung => T("ohne Messung", "not measured");
    public static string VerbrauchNichtZuordenbar => T("nicht zuordenbar", "not attributable");
    public static string VerbrauchUnbekannt => T("Unbekannt", "Unknown");
    public static string VerbrauchAndere => T("Andere", "Other");
    public static string VerbrauchAnteileGeschaetzt => T("Anteile am Fenster sind Schätzungen.", "Window shares are estimates.");
    public static string VerbrauchFussSchaetzung => T(
        "Die Anteile am 5-Stunden- und am 7-Tage-Fenster sind aus den Messungen geschätzt.",
        "The shares of the 5-hour and 7-day windows are estimated from the measurements.");
    public static string VerbrauchFussGegenwert => T(
        "Gegenwert zu API-Listenpreisen — keine Rechnung.",
        "Equivalent at API list prices — not an invoice.");
    public static string VerbrauchFussBegriffe => T(
        "«ohne Messung»: Tokens aus Stunden ohne Messpunkt — AI-Cockpit lief nicht, oder die Zeit liegt vor der " +
        "ersten Messung. «nicht zuordenbar»: gemessener Zuwachs ohne lokale Tokens — etwa im Web oder auf einem " +
        "anderen Gerät. %-Pkt. = Prozentpunkte des jeweiligen Fensters.",
        "«not measured»: tokens from hours without a measurement — AI-Cockpit was not running, or the time lies " +
        "before the first measurement. «not attributable»: measured increase without local tokens — e.g. on the " +
        "web or another device. pp = percentage points of the respective window.");

    public static string VerbrauchAblage => T("Ablage", "Storage");
    public static string VerbrauchSichern => T("Verbrauch laufend sichern", "Keep recording usage");
    public static string VerbrauchSichernHinweis => T(
        "Liest die lokalen Protokolle von Claude Code und Codex und legt Token-Zahlen je Stunde, Projekt und " +
        "Modell ab — keine Inhalte.",
        "Reads the local logs of Claude Code and Codex and stores token counts per hour, project and model — " +
        "no content.");
    public static string VerbrauchAufbewahrung => T("Aufbewahren", "Keep");
    public static string VerbrauchFrist(int tage) => F("{0} Tage", "{0} days", tage);

    /// <summary>Wie viel Platz die Ablage belegt.</summary>
    public static string VerbrauchGroesse(long bytes)
    {
        var groesse = bytes < 1024L * 1024 ? F("{0:0} KB", "{0:0} KB", bytes / 1024.0)
            : bytes < 1024L * 1024 * 1024 ? F("{0:0.0} MB", "{0:0.0} MB", bytes / (1024.0 * 1024))
            : F("{0:0.0} GB", "{0:0.0} GB", bytes / (1024.0 * 1024 * 1024));
        return F("Belegt {0}", "Uses {0}", groesse);
    }

    public static string VerbrauchLoeschen => T("Alles löschen …", "Delete everything …");
    public static string VerbrauchLoeschenFrage => T("Verbrauchsablage löschen?", "Delete the usage storage?");
    public static string VerbrauchLoeschenErklaerung => T(
        "Alle gesicherten Verbrauchsdaten werden gelöscht. Die Protokolle von Claude Code und Codex bleiben, wie sie sind.",
        "All recorded usage data is deleted. The logs of Claude Code and Codex stay as they are.");
    public static string VerbrauchLoeschenKnopf => T("Löschen", "Delete");
    public static string VerbrauchDateiname(string datum) => F("AI-Cockpit Verbrauch {0}", "AI-Cockpit usage {0}", datum);
    public static string VerbrauchFilterHtml => T("HTML-Seite", "HTML page");
    public static string VerbrauchFilterCsv => T("CSV-Datei", "CSV file");
    public static string VerbrauchExportFehler => T("Export fehlgeschlagen", "Export failed");
}
