using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;

namespace AICockpit.Core;

/// <summary>
/// Liest, wie viel GitHub Copilot unter einem Konto in Anspruch genommen worden ist — den Verbrauch der
/// laufenden Abrechnungszeit gegenüber dem im Plan Inbegriffenen <b>und</b> den daraus entstehenden
/// Betrag, nach Modell aufgeschlüsselt:
/// <list type="bullet">
/// <item><c>GET /user</c> — welches Konto das Token meint, denn der Bericht hängt an diesem Konto;</item>
/// <item><c>GET /users/{nutzer}/settings/billing/ai_credit/usage</c> — der Bericht der im laufenden Monat
/// genutzten KI-Credits; er wird zuerst gefragt;</item>
/// <item><c>GET /users/{nutzer}/settings/billing/premium_request/usage</c> — der Bericht der
/// Premium-Anfragen. Er liefert zu jedem Posten die genommene Zahl <c>grossQuantity</c>, deren
/// inbegriffenen Teil <c>discountQuantity</c>, den zu bezahlenden Rest <c>netQuantity</c> <b>und</b> den
/// Betrag in Dollar <c>netAmount</c>. Er dient als Ausweg, wenn der Credit-Bericht fehlschlägt oder kein
/// Modell aufführt.</item>
/// </list>
/// </summary>
public sealed class CopilotClient
{
    public const string Basis = "https://api.github.com";

    /// <summary>Das Konto, dem das Token gehört.</summary>
    public static readonly Uri NutzerUrl = new(Basis + "/user");

    private readonly HttpClient _client;

    /// <summary>
    /// Bericht des laufenden Monats unter der Abrechnung nach Premium-Anfragen.
    /// </summary>
    public static Uri VerbrauchUrl(string nutzer) =>
        new($"{Basis}/users/{Uri.EscapeDataString(nutzer)}/settings/billing/premium_request/usage");

    /// <summary>
    /// Bericht des laufenden Monats unter der nutzungsabhängigen Abrechnung: jedes Modell taucht in ihm mit
    /// der Zahl der genutzten KI-Credits auf statt als Anfrage.
    /// </summary>
    public static Uri KreditUrl(string nutzer) =>
        new($"{Basis}/users/{Uri.EscapeDataString(nutzer)}/settings/billing/ai_credit/usage");

    public CopilotClient(HttpClient? client = null)
    {
        _client = client ?? SecureSession.CreateNoRedirects(TimeSpan.FromSeconds(20));
    }

    // ------------------------------------------------------------ Parsen (rein, testbar) -----

    private static readonly HttpJson.Messages Meldungen = new(
        "GitHub",
        "GitHub nimmt dieses Token nicht an — es braucht einen feingranularen Personal Access Token aus den " +
        "GitHub-Einstellungen (Developer settings → Fine-grained tokens).",
        "Das Token darf den Abrechnungsbericht nicht lesen — beim Erzeugen unter " +
        "«Account permissions» das Recht «Plan» auf «Read-only» stellen.",
        "GitHub kennt diesen Abrechnungsbericht nicht — vermutlich fehlt dem Token das " +
        "Konto-Recht «Plan: Read-only».");

    /// <summary>Fassung der REST-Schnittstelle, die im Kopf <c>X-GitHub-Api-Version</c> mitgeht.</summary>
    internal const string ApiFassung = "2026-03-10";

    internal const string Kennung = "AI-Cockpit";

    public sealed record Posten(string Modell, double Anfragen, decimal Betrag);

    /// <summary>Höchstlänge eines Modellnamens aus dem Bericht.</summary>
    private const int ModellnameGrenze = 60;

    /// <summary>
    /// Numbers that do not fit a finite double yield null, just like a missing or non-numeric node.
    /// Callers then count them as 0.
    /// </summary>
    internal static double? Zahl(JsonElement? knoten) =>
        knoten is JsonElement { ValueKind: JsonValueKind.Number } zahl
        && zahl.TryGetDouble(out double wert) && double.IsFinite(wert)
            ? wert
            : null;

    /// <summary>
    /// The raw JSON number text is parsed straight into decimal, so an amount like 0.1 stays exact
    /// instead of passing through double rounding. A non-numeric node, or a number beyond decimal
    /// range, yields null.
    /// </summary>
    internal static decimal? Geld(JsonElement? knoten) =>
        knoten is JsonElement { ValueKind: JsonValueKind.Number } zahl
        && decimal.TryParse(zahl.GetRawText(), NumberStyles.Float, CultureInfo.InvariantCulture, out decimal wert)
            ? wert
            : null;

    /// <summary>Addiert zwei Beträge; läuft die Summe über, bleibt sie am Rand des Wertebereichs stehen.</summary>
    internal static decimal Summe(decimal a, decimal b)
    {
        try
        {
            return a + b;
        }
        catch (OverflowException)
        {
            // Mixed signs cannot overflow a decimal sum, so reaching here with not both positive
            // means both were negative, and the sum clamps to MinValue.
            return a > 0m && b > 0m ? decimal.MaxValue : decimal.MinValue;
        }
    }

    internal static string Modellname(string roh)
    {
        string s = Sanitize.Line(roh, ModellnameGrenze);
        // A name that sanitises to nothing is shown under one shared placeholder, so all such
        // entries merge into a single line.
        return s.Length == 0 ? "Unbenannt" : s;
    }

    public static Stand ParseStand(JsonElement wurzel, DateTimeOffset jetzt, Abrechnung weg = Abrechnung.PremiumAnfragen)
    {
        // Only the year is mandatory. A missing or non-integer month is kept as null and only
        // affects Zuruecksetzung.
        if (Objekt(wurzel, "timePeriod") is not JsonElement zeitraum || Ganzzahl(zeitraum, "year") is not int jahr)
            throw ProviderError.Decoding("GitHub antwortete ohne Zeitraum — die Antwort passt nicht zum Abrechnungsbericht.");

        double anfragen = 0, inbegriffen = 0, berechnet = 0;
        decimal betrag = 0m;
        var jeModell = new Dictionary<string, (double Anfragen, decimal Betrag)>(StringComparer.Ordinal);
        string? einheit = null;

        foreach (JsonElement eintrag in Liste(wurzel, "usageItems"))
        {
            // Non-object array elements are ignored and add nothing to any total.
            if (eintrag.ValueKind != JsonValueKind.Object) continue;

            // The unit comes from the first object entry with a non-empty unitType. Later entries
            // never change it.
            if (einheit is null)
            {
                string? art = Text(eintrag, "unitType");
                einheit = string.IsNullOrEmpty(art) ? null : art;
            }

            // A missing or non-numeric quantity counts as 0. The entry still creates a model line,
            // even when all of its fields are absent.
            double brutto = Zahl(Feld(eintrag, "grossQuantity")) ?? 0;
            anfragen += brutto;
            inbegriffen += Zahl(Feld(eintrag, "discountQuantity")) ?? 0;
            berechnet += Zahl(Feld(eintrag, "netQuantity")) ?? 0;
            decimal netto = Geld(Feld(eintrag, "netAmount")) ?? 0m;
            betrag = Summe(betrag, netto);

            string modell = Modellname(Text(eintrag, "model")!);
            var bisher = jeModell.TryGetValue(modell, out var wert) ? wert : default;
            // Entries whose names are equal after sanitising and truncating to 60 characters are
            // merged into one line. Both their quantities and their amounts are summed.
            jeModell[modell] = (bisher.Anfragen + brutto, Summe(bisher.Betrag, netto));
        }

        // Lines are sorted by quantity, highest first. Ties are broken by ordinal name so the
        // order stays stable from one fetch to the next.
        List<Posten> modelle = jeModell
            .Select(paar => new Posten(paar.Key, paar.Value.Anfragen, paar.Value.Betrag))
            .OrderByDescending(posten => posten.Anfragen)
            .ThenBy(posten => posten.Modell, StringComparer.Ordinal)
            .ToList();

        return new Stand(anfragen, inbegriffen, berechnet, betrag, modelle, jahr,
                         Ganzzahl(zeitraum, "month"), jetzt, einheit, weg);
    }

    public sealed record Stand(double Anfragen, double Inbegriffen, double Berechnet, decimal Betrag,
                               IReadOnlyList<Posten> Modelle, int Jahr, int? Monat, DateTimeOffset FetchedAt,
                               string? Einheit = null, Abrechnung Weg = Abrechnung.PremiumAnfragen)
    {
        /// <summary>
        /// The state depends only on whether any model line exists. A report with zero totals but
        /// one line still counts as having user numbers.
        /// </summary>
        public Berichtslage Lage => Modelle.Count == 0 ? Berichtslage.KeineNutzerzahlen : Berichtslage.Nutzerzahlen;

        /// <summary>
        /// Der Anfang des Monats nach dem Berichtsmonat; ohne gültigen Monat oder mit einem Jahr außerhalb
        /// des darstellbaren Bereichs bleibt er unbekannt.
        /// </summary>
        public DateTimeOffset? Zuruecksetzung
        {
            get
            {
                // The month is optional in the report. Without a month in 1..12, no reset date is
                // given.
                if (Monat is not int m || m < 1 || m > 12) return null;
                // The year is capped at 9998 so that December can still roll over to year + 1
                // within DateTimeOffset's maximum year 9999. For example, 2025 with month 12 gives
                // 2026-01-01 00:00 UTC.
                if (Jahr is < 1 or > 9998) return null;
                int jahr = m == 12 ? Jahr + 1 : Jahr;
                int monat = m == 12 ? 1 : m + 1;
                return new DateTimeOffset(jahr, monat, 1, 0, 0, 0, TimeSpan.Zero);
            }
        }

        /// <summary>Vergleicht die Modelle Posten für Posten; die Einheit zählt nicht mit.</summary>
        public bool Equals(Stand? other) =>
            other is not null
            && Anfragen.Equals(other.Anfragen)
            && Inbegriffen.Equals(other.Inbegriffen)
            && Berechnet.Equals(other.Berechnet)
            && Betrag == other.Betrag
            && Jahr == other.Jahr
            && Monat == other.Monat
            && FetchedAt == other.FetchedAt
            && Weg == other.Weg
            && Modelle.SequenceEqual(other.Modelle);

        /// <summary>
        /// The hash uses a subset of the fields compared in Equals and only the model count, so
        /// records that are equal always hash equally.
        /// </summary>
        public override int GetHashCode() =>
            HashCode.Combine(Anfragen, Betrag, Jahr, Monat, FetchedAt, Modelle.Count);
    }

    public enum Berichtslage
    {
        /// <summary>Der Bericht führt mindestens ein Modell auf.</summary>
        Nutzerzahlen,

        /// <summary>Der Bericht führt kein Modell auf.</summary>
        KeineNutzerzahlen,
    }

    /// <summary>
    /// Aus welchem Bericht ein Ergebnis stammt.
    /// </summary>
    public enum Abrechnung
    {
        /// <summary>Bezug auf die Premium-Anfragen des Kontos.</summary>
        PremiumAnfragen,

        /// <summary>Bezug auf die KI-Credits, die im laufenden Monat verbraucht wurden.</summary>
        AiCredits,
    }

    // ------------------------------------------------------------ Abfragen -------------------

    /// <summary>Der Anmeldename des Kontos, dem das Token gehört, oder <c>null</c>.</summary>
    public async Task<string?> NutzernameAsync(string token, CancellationToken ct = default)
    {
        string? login = Text(await GetAsync(NutzerUrl, token, ct).ConfigureAwait(false), "login");
        // An empty login is treated the same as a missing one.
        return string.IsNullOrEmpty(login) ? null : login;
    }

    /// <summary>
    /// Fragt zuerst den Credit-Bericht, dann den Bericht der Premium-Anfragen. Der erste Bericht mit
    /// Modellen gewinnt; sonst der erste leere; sonst wird der erste Fehler weitergereicht.
    /// </summary>
    public async Task<Stand> StandAsync(string token, string nutzer, DateTimeOffset? now = null, CancellationToken ct = default)
    {
        // Both reports share one timestamp, so whichever result is returned carries the same
        // FetchedAt.
        DateTimeOffset jetzt = now ?? DateTimeOffset.UtcNow;
        Stand? leerer = null;
        Exception? ersterFehler = null;

        (Uri Url, Abrechnung Weg)[] wege =
        {
            (KreditUrl(nutzer), Abrechnung.AiCredits),
            (VerbrauchUrl(nutzer), Abrechnung.PremiumAnfragen),
        };

        // The credit report is asked first. The premium-request report is requested only when the
        // credit report fails or lists no model.
        foreach (var (url, weg) in wege)
        {
            try
            {
                Stand stand = ParseStand(await GetAsync(url, token, ct).ConfigureAwait(false), jetzt, weg);
                if (stand.Lage == Berichtslage.Nutzerzahlen) return stand;
                // Only the first report without models is kept. A later empty report does not
                // replace it.
                leerer ??= stand;
            }
            catch (OperationCanceledException)
            {
                // Cancellation stops the whole query at once instead of being recorded and moving
                // on to the next report.
                throw;
            }
            catch (Exception fehler)
            {
                // Only the first failure is kept. It is rethrown only when neither report produced
                // a result, not even an empty one.
                ersterFehler ??= fehler;
            }
        }

        if (leerer is not null) return leerer;
        throw ersterFehler ?? ProviderError.Decoding("GitHub antwortete ohne Zeitraum — die Antwort passt nicht zum Abrechnungsbericht.");
    }

    internal static IReadOnlyDictionary<string, string> Kopfzeilen(string token) =>
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Authorization"] = "Bearer " + token,
            ["Accept"] = "application/vnd.github+json",
            ["X-GitHub-Api-Version"] = ApiFassung,
            ["User-Agent"] = Kennung,
        };

    private Task<JsonElement> GetAsync(Uri url, string token, CancellationToken ct) =>
        HttpJson.GetAsync(_client, HttpJson.Request(url, Kopfzeilen(token)), Meldungen, ct);

    // ------------------------------------------------------------ JSON-Helfer ----------------

    private static JsonElement? Feld(JsonElement objekt, string name) =>
        objekt.ValueKind == JsonValueKind.Object && objekt.TryGetProperty(name, out JsonElement wert)
            ? wert
            : null;

    private static JsonElement? Objekt(JsonElement objekt, string name) =>
        Feld(objekt, name) is JsonElement { ValueKind: JsonValueKind.Object } wert ? wert : null;

    private static string? Text(JsonElement objekt, string name) =>
        Feld(objekt, name) is JsonElement { ValueKind: JsonValueKind.String } wert ? wert.GetString() : null;

    private static int? Ganzzahl(JsonElement objekt, string name) =>
        Feld(objekt, name) is JsonElement { ValueKind: JsonValueKind.Number } wert && wert.TryGetInt32(out int zahl)
            ? zahl
            : null;

    private static IEnumerable<JsonElement> Liste(JsonElement objekt, string name) =>
        Feld(objekt, name) is JsonElement { ValueKind: JsonValueKind.Array } wert
            ? wert.EnumerateArray()
            : Enumerable.Empty<JsonElement>();
}
