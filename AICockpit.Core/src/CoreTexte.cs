/*
 * Collects the core's fixed German texts as string constants and builds finished messages from the
 * ones with placeholders. Constants prefixed Muster are composite-format patterns. For most of
 * them there is a pair of helpers: one hands the pattern and its arguments to KernSatz.Aus and
 * returns the KernSatz, and the other returns only that KernSatz's Text, so both come from the
 * same constant. A few helpers have their pattern written inline, such as the report file name and
 * the window lengths; these call string.Format with the current culture and return plain strings.
 * The class keeps no state of its own.
 */
using System.Globalization;

namespace AICockpit.Core;

/// <summary>
/// Gemeinsame deutsche Mitteilungen des Kerns — im Menü, im Fenster und in der Konsole dieselben Worte.
/// </summary>
internal static class CoreTexte
{
    /// <summary>
    /// These three labels carry no placeholders and are used as they stand; none of the helpers
    /// below reads them.
    /// </summary>
    public const string ArbeitetLabel = "arbeitet";
    public const string WartetAufDichLabel = "wartet auf dich";
    public const string RuhtLabel = "ruht";

    /// <summary>
    /// Every constant starting with Muster holds numbered placeholders, and the helper that uses it
    /// passes its arguments in placeholder order. A new placeholder therefore needs a new parameter
    /// on each helper that fills the pattern, in the same position.
    /// </summary>
    public const string MusterUnerwartetesFormat = "Unerwartetes Format: {0}";
    /// <summary>
    /// This pattern has no slot for a count, and FruehestensInMinuten has a separate pattern with
    /// {1} for the minutes. Choosing between them is up to the caller; nothing in this class checks
    /// whether the count is one.
    /// </summary>
    public const string MusterFruehestensInEinerMinute = "{0} — frühestens in einer Minute";
    public const string MusterFruehestensInMinuten = "{0} — frühestens in {1} Minuten";
    public const string KeinJsonObjekt = "kein JSON-Objekt";
    public const string MusterDrosseltGerade = "{0} drosselt gerade — zu viele Anfragen";
    public const string MusterAntworteteMitHttp = "{0} antwortete mit HTTP {1}";
    public const string Zeitueberschreitung = "Zeitüberschreitung";
    public const string VerbindungFehlgeschlagen = "Verbindung fehlgeschlagen";
    public const string KostenberichtTitel = "AI-Cockpit — Kostenbericht";
    /// <summary>
    /// Both slots take strings that are already formatted, so the month and the time of creation
    /// must be formatted before BerichtsmonatErstelltAm is called.
    /// </summary>
    public const string MusterBerichtsmonatErstelltAm = "Berichtsmonat {0} · erstellt am {1}";
    public const string SummeDesBerichtsmonats = "Summe des Berichtsmonats";
    /// <summary>
    /// The text starts with a space so it can be appended directly to a label such as
    /// SummeDesBerichtsmonats without the caller adding a separator.
    /// </summary>
    public const string BeideAnbieterZusatz = " (OpenAI + Anthropic)";
    public const string Uebersicht = "Übersicht";
    public const string SpaltePosition = "Position";
    public const string SpalteBetrag = "Betrag";
    public const string SpalteBezeichnung = "Bezeichnung";
    public const string SpalteMonat = "Monat";
    public const string SpalteGesamt = "Gesamt";
    public const string HeuteOpenAi = "Heute (OpenAI)";
    public const string MonatOpenAi = "Monat (OpenAI)";
    public const string GesamtOpenAi = "Gesamt (OpenAI)";
    public const string MonatAnthropic = "Monat (Anthropic)";
    public const string GesamtAnthropic = "Gesamt (Anthropic)";
    public const string MonatBeideAnbieter = "Monat (beide Anbieter)";
    public const string GesamtBeideAnbieter = "Gesamt (beide Anbieter)";
    public const string KostenJeModell = "Kosten je Modell";
    public const string KostenJeProjekt = "Kosten je Projekt";
    public const string KostenAnthropicApi = "Kosten Anthropic-API";
    public const string Tagesverlauf = "Tagesverlauf";
    public const string KeineDatenFuerDiesenZeitraum = "Keine Daten für diesen Zeitraum.";
    public const string KeineTageswerteFuerDiesenZeitraum = "Keine Tageswerte für diesen Zeitraum.";
    public const string MusterErzeugtVonAiCockpitAm = "Erzeugt von AI-Cockpit am {0}.";
    public const string AgentOhneBeschreibung = "Agent";
    /// <summary>
    /// These two fixed labels read the same as FensterStunden(5) and FensterTage(7). For example,
    /// FensterStunden(5) formats 5 into "{0} Stunden" and gives "5 Stunden", the same as this
    /// constant.
    /// </summary>
    public const string FensterFuenfStunden = "5 Stunden";
    public const string FensterSiebenTage = "7 Tage";
    public const string FensterOhneNamen = "Fenster";
    public const string KeineKontingenteInDerAntwort = "keine Kontingente in der Antwort";
    public const string MusterCodexProgrammNichtGefunden = "Codex-Programm nicht gefunden unter {0}";
    public const string MusterCodexDienstStartFehlgeschlagen = "Codex-Dienst liess sich nicht starten: {0}";
    public const string CodexDienstBeendet = "Codex-Dienst beendet";
    public const string CodexDienstNeuGestartet = "Codex-Dienst neu gestartet";
    public const string CodexDienstHatSichBeendet = "Codex-Dienst hat sich beendet";
    public const string CodexDienstLaeuftNicht = "Codex-Dienst läuft nicht";
    public const string CodexNimmtNichtsEntgegen = "Codex-Dienst nimmt nichts mehr entgegen";
    public const string CodexAntwortetNicht = "Codex-Dienst antwortet nicht";
    public const string CodexUnbekannterFehler = "unbekannter Fehler";
    public const string MusterCodexFehler = "Codex: {0}";
    /// <summary>
    /// These three texts are complete messages with no placeholders, so they are used without going
    /// through KernSatz.
    /// </summary>
    public const string ProzessLaeuftBereits = "Der Kindprozess läuft bereits";
    public const string ProzessOhneKennung = "Der Kindprozess lieferte keine Prozesskennung";
    public const string ProzessOhneEingabe = "Der Kindprozess hat keine offene Eingabe";
    public const string AnbieterClaudeUsage = "Claude-Usage";
    public const string AnbieterClaude = "Claude";
    public const string AnbieterOpenAi = "OpenAI";
    public const string AnbieterAnthropic = "Anthropic";
    public const string AnbieterKimi = "Kimi";
    public const string AnbieterKimiCoding = "Kimi-Coding";
    public const string AnbieterOpenRouter = "OpenRouter";
    public const string AnbieterXai = "xAI";
    public const string AnbieterDeepSeek = "DeepSeek";
    public const string AnbieterChatGpt = "ChatGPT";
    public const string AnbieterGitHub = "GitHub";
    public const string ClaudeAnmeldungAbgelaufen = "Claude-Anmeldung abgelaufen — bitte neu anmelden";
    public const string KeineBekanntenFenster = "keine bekannten Fenster in der Antwort";
    public const string FensterModell = "Modell";
    public const string AboMax20 = "Max 20×";
    public const string AboMax5 = "Max 5×";
    public const string AboTeam = "Team";
    public const string AboEnterprise = "Enterprise";
    public const string AboPro = "Pro";
    public const string AboFree = "Free";
    public const string OpenAiSchluesselUngueltig = "OpenAI-Schlüssel ungültig";
    public const string OpenAiOhneLeserecht = "Der Schlüssel hat keine Leseberechtigung für Nutzungsdaten — es braucht einen Admin-Schlüssel";
    public const string MusterProjekteNichtAbrufbar = "Projekte nicht abrufbar: {0}";
    public const string MusterKostenJeModellNichtAbrufbar = "Kosten je Modell nicht abrufbar: {0}";
    public const string UebrigePosition = "übrige";
    public const string OhneProjekt = "ohne Projekt";
    public const string AnthropicAdminSchluesselUngueltig = "Anthropic-Admin-Schlüssel ungültig";
    public const string AnthropicOhneKostenrecht = "Der Schlüssel darf keine Kostendaten lesen — es braucht einen Admin-Schlüssel aus der Claude-Konsole";
    public const string AnthropicOhneKostenbericht = "Anthropic bietet diesen Kostenbericht für dieses Konto nicht an";
    public const string KimiRegionInternational = "International (platform.kimi.ai)";
    public const string KimiRegionChina = "China (platform.kimi.com)";
    /// <summary>
    /// {0} receives the provider name passed to KimiSchluesselPasstNicht, which lets one pattern
    /// serve whichever provider label the caller passes in.
    /// </summary>
    public const string MusterKimiSchluesselPasstNicht = "{0}: Schlüssel ungültig — gehört er zur gewählten Plattform?";
    public const string KeineKontostandsdaten = "keine Kontostandsdaten in der Antwort";
    public const string KeinKontingent = "kein Kontingent in der Antwort";
    public const string DeepSeekSchluesselUngueltig = "DeepSeek-Schlüssel ungültig";
    public const string KontostandUnlesbar = "unlesbarer Kontostand in der Antwort";
    public const string OpenRouterSchluesselPasstNicht = "OpenRouter nimmt diesen Schlüssel nicht an — er stammt aus openrouter.ai unter Keys.";
    public const string OpenRouterEndpunktUnbekannt = "OpenRouter kennt diesen Endpunkt nicht — vermutlich hat sich die Schnittstelle geändert.";
    public const string KeineSchluesseldaten = "keine Schlüsseldaten in der Antwort";
    public const string FensterGuthabenDesSchluessels = "Guthaben des Schlüssels";
    public const string RhythmusMonatlich = "monatlich";
    public const string RhythmusTaeglich = "täglich";
    public const string RhythmusWoechentlich = "wöchentlich";
    public const string XaiSchluesselPasstNicht = "xAI nimmt diesen Schlüssel nicht an — es braucht einen Management-Schlüssel aus der Konsole unter Settings → Management Keys, nicht den gewöhnlichen API-Schlüssel (xai-…).";
    public const string XaiMannschaftUnbekannt = "xAI kennt diese Mannschaft nicht — die Kennung passt nicht zum Schlüssel.";
    public const string FensterAusgabendeckel = "Ausgabendeckel";
    public const string TokenPasstNicht = "GitHub nimmt dieses Token nicht an — es braucht einen feingranularen Personal Access Token aus den GitHub-Einstellungen (Developer settings → Fine-grained tokens).";
    public const string OhneAbrechnungsrecht = "Das Token darf den Abrechnungsbericht nicht lesen — beim Erzeugen unter «Account permissions» das Recht «Plan» auf «Read-only» stellen.";
    public const string BerichtUnbekannt = "GitHub kennt diesen Abrechnungsbericht nicht — vermutlich fehlt dem Token das Konto-Recht «Plan: Read-only».";
    public const string OhneZeitraum = "GitHub antwortete ohne Zeitraum — die Antwort passt nicht zum Abrechnungsbericht.";
    public const string ModellUnbenannt = "Unbenannt";
    public const string ChatGptAnmeldungAbgelaufen = "ChatGPT-Anmeldung abgelaufen — bitte neu anmelden";
    public const string AbrufAbgebrochen = "Der Abruf wurde abgebrochen";
    public const string MenueStatusseiteOeffnen = "Statusseite öffnen";
    public const string KeinCodeErhalten = "Kein Code erhalten";
    public const string AnmeldungGehoertNichtZuDieserAnfrage = "Die Anmeldung gehört nicht zu dieser Anfrage";
    public const string KeinRefreshToken = "Kein Refresh-Token vorhanden — bitte neu anmelden";
    public const string KeinAccessTokenInDerAntwort = "kein access_token in der Antwort";
    public const string MusterAnmeldungFehlgeschlagenHttp = "Anmeldung fehlgeschlagen (HTTP {0}) {1}";
    public const string MusterSystemLieferteKeinenZufall = "Das System lieferte keinen Zufall ({0})";
    public const string MusterAnmeldungNichtAbgeschlossen = "Die Anmeldung wurde nicht innerhalb von {0} Minuten abgeschlossen";
    public const string RueckkanalBereitsGeschlossen = "Rückkanal bereits geschlossen";
    public const string MusterAnmeldungAbgelehnt = "Anmeldung abgelehnt: {0}";
    public const string RuecksprungOhneCode = "Der Rücksprung enthielt keinen Code";
    public const string SeiteAngemeldetTitel = "Angemeldet";
    public const string SeiteAngemeldetHinweis = "Dieses Fenster kann geschlossen werden.";
    public const string SeiteFehlgeschlagenTitel = "Anmeldung fehlgeschlagen";
    public const string SeiteWartenTitel = "AI-Cockpit";
    public const string SeiteWartenHinweis = "Warte auf die Anmeldung …";
    public const string AntwortGehoertNichtZuDieserAnmeldung = "Die Antwort gehört nicht zu dieser Anmeldung";
    public const string KeinAnmeldecode = "kein Anmeldecode in der Antwort";
    public const string UnvollstaendigeFreigabe = "unvollständige Freigabe";
    public const string AnmeldungAbgebrochen = "Die Anmeldung wurde abgebrochen";
    public const string CodeAnmeldungNichtVerfuegbar = "OpenAI nimmt die Anmeldung per Code gerade nicht an. Bitte später noch einmal versuchen.";
    /// <summary>
    /// These three nouns are meant for the was parameter of AnmeldungFehlgeschlagen, where they
    /// fill slot {0} of MusterAnmeldungFehlgeschlagen before the HTTP status in {1}.
    /// </summary>
    public const string WasAnmeldung = "Anmeldung";
    public const string WasErneuerung = "Erneuerung";
    public const string WasCodeanforderung = "Codeanforderung";
    public const string MusterAnmeldungAbgewiesen = "Die Anmeldung wurde abgewiesen (HTTP {0}).";
    public const string MusterAnmeldungFehlgeschlagen = "{0} fehlgeschlagen (HTTP {1})";
    public const string MusterOpenAiAntwortete = "OpenAI antwortete mit HTTP {0}";

    /// <summary>
    /// Each of these paired helpers returns the KernSatz itself. The matching string helper below
    /// only reads Text from it, so any change to a pattern reaches both forms at once.
    /// </summary>
    public static KernSatz UnerwartetesFormatSatz(string detail) =>
        KernSatz.Aus(MusterUnerwartetesFormat, detail);

    /// <summary>
    /// Takes the Text of the KernSatz built by UnerwartetesFormatSatz; callers that only need the
    /// finished sentence use this instead of handling the KernSatz.
    /// </summary>
    public static string UnerwartetesFormat(string detail) => UnerwartetesFormatSatz(detail).Text;

    public static KernSatz FruehestensInEinerMinuteSatz(string text) =>
        KernSatz.Aus(MusterFruehestensInEinerMinute, text);

    public static string FruehestensInEinerMinute(string text) =>
        FruehestensInEinerMinuteSatz(text).Text;

    /// <summary>
    /// text fills {0} and minuten fills {1}, in the order they are handed to KernSatz.Aus.
    /// </summary>
    public static KernSatz FruehestensInMinutenSatz(string text, int minuten) =>
        KernSatz.Aus(MusterFruehestensInMinuten, text, minuten);

    public static string FruehestensInMinuten(string text, int minuten) =>
        FruehestensInMinutenSatz(text, minuten).Text;

    public static KernSatz DrosseltGeradeSatz(string anbieter) =>
        KernSatz.Aus(MusterDrosseltGerade, anbieter);

    public static string DrosseltGerade(string anbieter) => DrosseltGeradeSatz(anbieter).Text;

    /// <summary>
    /// anbieter fills {0} and status fills {1}. The status is passed as an int, not a preformatted
    /// string, so KernSatz.Aus receives the number itself.
    /// </summary>
    public static KernSatz AntworteteMitHttpSatz(string anbieter, int status) =>
        KernSatz.Aus(MusterAntworteteMitHttp, anbieter, status);

    public static string AntworteteMitHttp(string anbieter, int status) =>
        AntworteteMitHttpSatz(anbieter, status).Text;

    /// <summary>«AI-Cockpit Kosten …» — Dateiname des Kostenberichts.</summary>
    public static string KostenberichtDateiname(string monat) =>
        string.Format(CultureInfo.CurrentCulture, "AI-Cockpit Kosten {0}", monat);

    /// <summary>«Berichtsmonat … · erstellt am …»</summary>
    public static string BerichtsmonatErstelltAm(string monat, string zeitpunkt) =>
        string.Format(CultureInfo.CurrentCulture, MusterBerichtsmonatErstelltAm, monat, zeitpunkt);

    /// <summary>
    /// zeitpunkt is already a string, so CurrentCulture has no effect on the output; the date and
    /// time must be formatted before this call.
    /// </summary>
    public static string ErzeugtVonAiCockpitAm(string zeitpunkt) =>
        string.Format(CultureInfo.CurrentCulture, MusterErzeugtVonAiCockpitAm, zeitpunkt);

    /// <summary>«7 Tage»</summary>
    public static string FensterTage(int tage) =>
        string.Format(CultureInfo.CurrentCulture, "{0} Tage", tage);

    /// <summary>«5 Stunden»</summary>
    public static string FensterStunden(int stunden) =>
        string.Format(CultureInfo.CurrentCulture, "{0} Stunden", stunden);

    /// <summary>«30 Minuten»</summary>
    public static string FensterMinuten(int minuten) =>
        string.Format(CultureInfo.CurrentCulture, "{0} Minuten", minuten);

    /// <summary>
    /// orte fills the single {0} slot and is inserted as one string, so several locations must be
    /// joined by the caller before they are passed here.
    /// </summary>
    public static KernSatz CodexProgrammNichtGefundenSatz(string orte) =>
        KernSatz.Aus(MusterCodexProgrammNichtGefunden, orte);

    public static string CodexProgrammNichtGefunden(string orte) =>
        CodexProgrammNichtGefundenSatz(orte).Text;

    public static KernSatz CodexDienstStartFehlgeschlagenSatz(string grund) =>
        KernSatz.Aus(MusterCodexDienstStartFehlgeschlagen, grund);

    public static string CodexDienstStartFehlgeschlagen(string grund) =>
        CodexDienstStartFehlgeschlagenSatz(grund).Text;

    public static KernSatz CodexFehlerSatz(string text) => KernSatz.Aus(MusterCodexFehler, text);

    public static string CodexFehler(string text) => CodexFehlerSatz(text).Text;

    public static KernSatz ProjekteNichtAbrufbarSatz(string grund) =>
        KernSatz.Aus(MusterProjekteNichtAbrufbar, grund);

    public static string ProjekteNichtAbrufbar(string grund) => ProjekteNichtAbrufbarSatz(grund).Text;

    public static KernSatz KostenJeModellNichtAbrufbarSatz(string grund) =>
        KernSatz.Aus(MusterKostenJeModellNichtAbrufbar, grund);

    public static string KostenJeModellNichtAbrufbar(string grund) =>
        KostenJeModellNichtAbrufbarSatz(grund).Text;

    public static KernSatz KimiSchluesselPasstNichtSatz(string anbieter) =>
        KernSatz.Aus(MusterKimiSchluesselPasstNicht, anbieter);

    public static string KimiSchluesselPasstNicht(string anbieter) =>
        KimiSchluesselPasstNichtSatz(anbieter).Text;

    /// <summary>«OpenRouter meldet: …» — der allgemeine Hinweis aus einem Fehlerrumpf.</summary>
    public static string AnbieterMeldet(string anbieter, string meldung) =>
        string.Format(CultureInfo.CurrentCulture, "{0} meldet: {1}", anbieter, meldung);

    /// <summary>
    /// The status comes first and the detail second, matching {0} and {1} in
    /// MusterAnmeldungFehlgeschlagenHttp; swapping the arguments at a call site would not fail to
    /// compile, because the parameters have different types only here.
    /// </summary>
    public static KernSatz AnmeldungFehlgeschlagenHttpSatz(int status, string detail) =>
        KernSatz.Aus(MusterAnmeldungFehlgeschlagenHttp, status, detail);

    public static string AnmeldungFehlgeschlagenHttp(int status, string detail) =>
        AnmeldungFehlgeschlagenHttpSatz(status, detail).Text;

    public static KernSatz SystemLieferteKeinenZufallSatz(string grund) =>
        KernSatz.Aus(MusterSystemLieferteKeinenZufall, grund);

    public static string SystemLieferteKeinenZufall(string grund) =>
        SystemLieferteKeinenZufallSatz(grund).Text;

    public static KernSatz AnmeldungNichtAbgeschlossenSatz(int minuten) =>
        KernSatz.Aus(MusterAnmeldungNichtAbgeschlossen, minuten);

    public static string AnmeldungNichtAbgeschlossen(int minuten) =>
        AnmeldungNichtAbgeschlossenSatz(minuten).Text;

    public static KernSatz AnmeldungAbgelehntSatz(string beschreibung) =>
        KernSatz.Aus(MusterAnmeldungAbgelehnt, beschreibung);

    public static string AnmeldungAbgelehnt(string beschreibung) =>
        AnmeldungAbgelehntSatz(beschreibung).Text;

    public static KernSatz AnmeldungAbgewiesenSatz(int status) =>
        KernSatz.Aus(MusterAnmeldungAbgewiesen, status);

    public static string AnmeldungAbgewiesen(int status) => AnmeldungAbgewiesenSatz(status).Text;

    /// <summary>
    /// was fills {0}, for example WasErneuerung, and status fills {1}, giving the pattern's form of
    /// "&lt;was&gt; fehlgeschlagen (HTTP &lt;status&gt;)".
    /// </summary>
    public static KernSatz AnmeldungFehlgeschlagenSatz(string was, int status) =>
        KernSatz.Aus(MusterAnmeldungFehlgeschlagen, was, status);

    public static string AnmeldungFehlgeschlagen(string was, int status) =>
        AnmeldungFehlgeschlagenSatz(was, status).Text;

    /// <summary>
    /// Only the status varies, because the provider name OpenAI is fixed in MusterOpenAiAntwortete.
    /// This differs from AntworteteMitHttpSatz, which takes the provider as an argument.
    /// </summary>
    public static KernSatz OpenAiAntworteteSatz(int status) =>
        KernSatz.Aus(MusterOpenAiAntwortete, status);

    public static string OpenAiAntwortete(int status) => OpenAiAntworteteSatz(status).Text;
}
