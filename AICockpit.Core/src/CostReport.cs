/*
 * Turns one cost input record into either a self-contained printable HTML page or a
 * semicolon-separated CSV text. Html writes its parts in a fixed order: a header with the headline
 * sum, the overview table, the model, project and optional Anthropic tables, the daily bar chart
 * and a footer. Display text runs through In, which swaps an exact German key for its English
 * entry, and Kultur picks the culture for dates and month names. Amounts are rounded to two places
 * by AufZweiStellen, then formatted with Berichtszahlen for HTML or as invariant F2 for CSV. Csv
 * first collects string arrays, then passes every field through CsvField and joins them.
 */
using System.Globalization;
using System.Text;

namespace AICockpit.Core;

/// <summary>
/// Kostenbericht als eigenständige, druckbare HTML-Seite und als CSV.
///
/// Der Bericht bündelt Übersicht, Modelle, Projekte und Tagesverlauf in einem
/// druckfreundlichen Dokument. Alle nötigen Stile stehen direkt im Dokument, damit
/// das Anzeigen im Standardbrowser genügt.
///
/// Reine Transformation: Eingaben rein, HTML- bzw. CSV-Text raus. Keine
/// Netzwerk-, Datei- oder Effekt-Aufrufe in den Renderpfaden.
///
/// Beträge werden mit zwei Nachkommastellen und der übergebenen Währung
/// (CostReport.Input.Currency) angezeigt.
/// </summary>
public static class CostReport
{
    /// <summary>
    /// The first three column names also serve as German lookup keys for the HTML table headers
    /// through In; renaming them without changing the matching Englisch keys leaves those headers
    /// in German.
    /// </summary>
    private const string CsvSpalteBereich = "Bereich";
    private const string CsvSpalteBezeichnung = "Bezeichnung";
    private const string CsvSpalteMonat = "Monat";
    private const string CsvSpalteGesamt = "Gesamt";
    private const string CsvSpalteWaehrung = "Währung";
    private const string BereichUebersicht = "Übersicht";
    private const string BereichModell = "Modell";
    private const string BereichProjekt = "Projekt";
    private const string BereichAnthropic = "Anthropic";
    private const string BereichTag = "Tag";
    /// <summary>
    /// The De patterns are used only when the language is German. DatumMusterEn is also the fixed
    /// day format in the CSV, where it is paired with the invariant culture.
    /// </summary>
    private const string DatumZeitMuster = "dd.MM.yyyy, HH:mm";
    private const string DatumMuster = "dd.MM.yyyy";
    private const string DatumZeitMusterEn = "yyyy-MM-dd, HH:mm";
    private const string DatumMusterEn = "yyyy-MM-dd";
    private const string MonatJahrMuster = "MMMM yyyy";
    /// <summary>
    /// A lone "d" would be read as the standard short-date format, so the % prefix makes it the
    /// custom day-of-month specifier; day 5 gives "5", not "05".
    /// </summary>
    private const string TagesnummerMuster = "%d";

    /// <summary>Eingabe einer Renderung.</summary>
    public sealed record Input
    {
        public required DateTimeOffset GeneratedAt { get; init; }
        /// <summary>
        /// Only the month and year of this value reach the output: in the page title, in the meta
        /// line and, through SuggestedFilename, in the file name.
        /// </summary>
        public required DateTimeOffset Month { get; init; }
        public required string Currency { get; init; }
        public required decimal Today { get; init; }
        public required decimal MonthTotal { get; init; }
        public required decimal GrandTotal { get; init; }
        /// <summary>
        /// Html sorts these lines itself, while Csv writes them in the order given here.
        /// </summary>
        public required IReadOnlyList<CostLine> Projects { get; init; }
        public required IReadOnlyList<CostLine> Models { get; init; }
        /// <summary>
        /// The chart and the CSV both draw the days in list order; nothing sorts them by date.
        /// </summary>
        public required IReadOnlyList<UsageSample> Daily { get; init; }

        /// <summary>
        /// Anthropic-Kosten: nullabel, damit der Kostenbericht ohne Anthropic-Werte
        /// keine Anthropic- und Summenzeilen enthält.
        /// </summary>
        public decimal? AnthropicMonth { get; init; }
        /// <summary>
        /// Set independently of AnthropicMonth. The combined rows appear as soon as either value is
        /// set, and a missing one counts as 0.
        /// </summary>
        public decimal? AnthropicTotal { get; init; }
        /// <summary>
        /// The empty default makes Html skip the Anthropic table entirely rather than show an
        /// empty-data message.
        /// </summary>
        public IReadOnlyList<CostLine> AnthropicLines { get; init; } = Array.Empty<CostLine>();

        /// <summary>
        /// Berichtssprache; der Wert kommt aus dem Aufrufer.
        /// </summary>
        public Verbrauch.BerichtSprache Sprache { get; init; }
    }

    /// <summary>
    /// Übersetzt ein deutsches Anzeigemuster ins Englische, wenn die Berichtssprache
    /// Englisch ist und ein Abbild existiert; sonst bleibt der deutsche Text.
    /// </summary>
    internal static string In(
        string deutsch,
        Verbrauch.BerichtSprache sprache) =>
        sprache == Verbrauch.BerichtSprache.En
            && Englisch.TryGetValue(deutsch, out string? uebersetzt)
            ? uebersetzt
            : deutsch;

    /// <summary>
    /// Kultur des Berichts je Sprache: de-CH für Deutsch, en-GB für Englisch.
    /// </summary>
    private static CultureInfo Kultur(Verbrauch.BerichtSprache sprache) =>
        sprache == Verbrauch.BerichtSprache.De
            ? Berichtskultur
            : Berichtskultur_En;

    /// <summary>
    /// Formats the translated pattern with the report culture. The {0}/{1} placeholders in a German
    /// key and its English value must match, or string.Format throws or drops a value.
    /// </summary>
    private static string In(
        string deutschesMuster,
        Verbrauch.BerichtSprache sprache,
        params object[] werte) =>
        string.Format(
            Kultur(sprache),
            In(deutschesMuster, sprache),
            werte);

    /// <summary>
    /// Englische Abbilder der deutschen Anzeigemuster. Die Schlüssel stimmen Zeichen
    /// für Zeichen mit den deutschen Texten überein; ein fehlendes Abbild fällt auf
    /// Deutsch zurück.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Englisch =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["AI-Cockpit — Kostenbericht"] = "AI-Cockpit — Cost report",
            ["Berichtsmonat {0} · erstellt am {1}"] = "Report month {0} · created {1}",
            ["Summe des Berichtsmonats"] = "Total for the report month",
            ["Übersicht"] = "Overview",
            ["Position"] = "Item",
            ["Betrag"] = "Amount",
            ["Bezeichnung"] = "Name",
            ["Monat"] = "Month",
            ["Gesamt"] = "Total",
            ["Heute (OpenAI)"] = "Today (OpenAI)",
            ["Monat (OpenAI)"] = "Month (OpenAI)",
            ["Gesamt (OpenAI)"] = "Total (OpenAI)",
            ["Monat (Anthropic)"] = "Month (Anthropic)",
            ["Gesamt (Anthropic)"] = "Total (Anthropic)",
            ["Monat (beide Anbieter)"] = "Month (both providers)",
            ["Gesamt (beide Anbieter)"] = "Total (both providers)",
            ["Kosten je Modell"] = "Cost by model",
            ["Kosten je Projekt"] = "Cost by project",
            ["Kosten Anthropic-API"] = "Anthropic API cost",
            ["Tagesverlauf"] = "Daily trend",
            ["Keine Daten für diesen Zeitraum."] = "No data for this period.",
            ["Keine Tageswerte für diesen Zeitraum."] = "No daily values for this period.",
            ["Erzeugt von AI-Cockpit am {0}."] = "Generated by AI-Cockpit on {0}.",
            ["übrige"] = "other",
            ["ohne Projekt"] = "no project"
        };

    /// <summary>
    /// Berichtskulturen für Datumsformate, Monatsnamen und Tageszahlen.
    /// </summary>
    private static readonly CultureInfo Berichtskultur =
        CultureInfo.GetCultureInfo("de-CH");

    private static readonly CultureInfo Berichtskultur_En =
        CultureInfo.GetCultureInfo("en-GB");

    /// <summary>
    /// Zahlenformat der Kostenspalten: Apostroph als Tausendertrennzeichen,
    /// Punkt als Dezimaltrennzeichen, Dreiergruppen.
    /// </summary>
    private static readonly NumberFormatInfo Berichtszahlen = ErzeugeBerichtszahlen();

    /// <summary>
    /// Clones the number format because the culture comes from GetCultureInfo, whose NumberFormat
    /// is read-only and would throw on assignment. Example: 1234567.891 rounds to 1234567.89 and
    /// prints as "1'234'567.89".
    /// </summary>
    private static NumberFormatInfo ErzeugeBerichtszahlen()
    {
        NumberFormatInfo zahlenformat = (NumberFormatInfo)Berichtskultur.NumberFormat.Clone();
        zahlenformat.NumberGroupSeparator = "'";
        zahlenformat.NumberDecimalSeparator = ".";
        zahlenformat.NumberGroupSizes = new[] { 3 };
        return zahlenformat;
    }

    /// <summary>
    /// Dateivorschlag für den Speichern-Dialog: Berichtsmonat als yyyy-MM,
    /// unabhängig von Benutzerkultur formatiert. Bei Englisch „AI-Cockpit Costs …",
    /// sonst der deutsche Name aus den Core-Texten.
    /// </summary>
    public static string SuggestedFilename(
        DateTimeOffset month,
        Verbrauch.BerichtSprache sprache = Verbrauch.BerichtSprache.De)
    {
        // Uses the invariant culture so the month key is always ASCII digits like "2024-03",
        // whatever the user's culture.
        string monatskennung = month.ToString(
            "yyyy-MM",
            CultureInfo.InvariantCulture);
        // English gets a fixed name here; every other language delegates to CoreTexte.
        return sprache == Verbrauch.BerichtSprache.En
            ? string.Format(
                CultureInfo.InvariantCulture,
                "AI-Cockpit Costs {0}",
                monatskennung)
            : CoreTexte.KostenberichtDateiname(monatskennung);
    }


    /// <summary>
    /// Rendert die druckbare Kostenberichtsseite vollständig als Text. Zwei Aufrufe
    /// mit derselben Eingabe liefern denselben Text.
    /// </summary>
    public static string Html(Input input)
    {
        Verbrauch.BerichtSprache sp = input.Sprache;
        string T(string deutsch) => In(deutsch, sp);
        string monat = MonthTitleText(input.Month, sp);
        // The time is written with the offset stored in GeneratedAt, not converted. The same
        // string is reused in the meta line and in the footer.
        string erstellt = input.GeneratedAt
            .ToString(sp == Verbrauch.BerichtSprache.De ? DatumZeitMuster : DatumZeitMusterEn, Kultur(sp));
        // A missing Anthropic value adds 0. Example: MonthTotal 12.50 with AnthropicMonth null
        // gives 12.50, and with AnthropicMonth 3.20 gives 15.70.
        decimal kombinierterMonat = input.MonthTotal + (input.AnthropicMonth ?? 0m);
        decimal kombinierterGesamt = input.GrandTotal + (input.AnthropicTotal ?? 0m);
        // The currency is escaped once here, and FormatAmount inserts it unchanged, so every
        // caller passes this already escaped string.
        string waehrung = Escaped(input.Currency);

        StringBuilder report = new StringBuilder();
        report.Append("<!doctype html>\n");
        report.Append(sp == Verbrauch.BerichtSprache.De ? "<html lang=\"de\">\n" : "<html lang=\"en\">\n");
        report.Append("<head>\n<meta charset=\"utf-8\">\n");
        report.Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n");
        report.Append($"<title>{Escaped(T("AI-Cockpit — Kostenbericht"))} {Escaped(monat)}</title>\n");
        // Css is a constant and is inserted unescaped.
        report.Append($"<style>{Css}</style>\n</head>\n<body>\n");

        report.Append("<header>\n");
        report.Append($"  <h1>{Escaped(T("AI-Cockpit — Kostenbericht"))}</h1>\n");
        report.Append(
            $"  <p class=\"meta\">{Escaped(In("Berichtsmonat {0} · erstellt am {1}", sp, monat, erstellt))}</p>\n");
        // The headline switches to the combined sum only when AnthropicMonth is set. With only
        // AnthropicTotal set, it stays the OpenAI month while the overview still lists combined
        // rows.
        decimal hauptsumme = input.AnthropicMonth.HasValue ? kombinierterMonat : input.MonthTotal;
        report.Append($"  <p class=\"headline\">{FormatAmount(hauptsumme, waehrung)}</p>\n");
        // This hint is appended outside Escaped and is not translated; it reads the same in both
        // languages.
        string hauptHinweis = input.AnthropicMonth.HasValue ? " (OpenAI + Anthropic)" : string.Empty;
        report.Append($"  <p class=\"meta\">{Escaped(In("Summe des Berichtsmonats", sp))}{hauptHinweis}</p>\n");
        report.Append("</header>\n");

        report.Append($"<section>\n<h2>{Escaped(T("Übersicht"))}</h2>\n<table>\n");
        report.Append($"<tr><th>{Escaped(T("Position"))}</th>");
        report.Append($"<th class=\"num\">{Escaped(T("Betrag"))}</th></tr>\n");
        // Labels are translated here, and OverviewRow escapes them.
        report.Append(OverviewRow(T("Heute (OpenAI)"), input.Today, waehrung));
        report.Append(OverviewRow(T("Monat (OpenAI)"), input.MonthTotal, waehrung));
        report.Append(OverviewRow(T("Gesamt (OpenAI)"), input.GrandTotal, waehrung));
        if (input.AnthropicMonth is decimal aMonat)
            report.Append(OverviewRow(T("Monat (Anthropic)"), aMonat, waehrung));
        if (input.AnthropicTotal is decimal aGesamt)
            report.Append(OverviewRow(T("Gesamt (Anthropic)"), aGesamt, waehrung));
        // The two combined rows get the emphasize class, which renders them in bold through the
        // tr.emphasize rule.
        if (input.AnthropicMonth is not null || input.AnthropicTotal is not null)
        {
            report.Append(OverviewRow(T("Monat (beide Anbieter)"), kombinierterMonat, waehrung, emphasize: true));
            report.Append(OverviewRow(T("Gesamt (beide Anbieter)"), kombinierterGesamt, waehrung, emphasize: true));
        }
        report.Append("</table>\n</section>\n");

        // The model and project tables are always written and show the empty-data message when
        // they have no lines. The Anthropic table is written only when it has lines.
        report.Append(CostTable(T("Kosten je Modell"), input.Models, waehrung, sp));
        report.Append(CostTable(T("Kosten je Projekt"), input.Projects, waehrung, sp));
        if (input.AnthropicLines.Count > 0)
            report.Append(CostTable(T("Kosten Anthropic-API"), input.AnthropicLines, waehrung, sp));

        report.Append($"<section>\n<h2>{Escaped(T("Tagesverlauf"))}</h2>\n");
        // When there are no samples, DailyChart returns just the empty-data paragraph, so the
        // section keeps its heading.
        report.Append(DailyChart(input.Daily, sp));
        report.Append("</section>\n");

        report.Append($"<footer><p>{Escaped(In("Erzeugt von AI-Cockpit am {0}.", sp, erstellt))}</p></footer>\n");
        report.Append("</body>\n</html>\n");
        return report.ToString();
    }

    /// <summary>
    /// Escapes the label but not the currency, which must arrive already escaped.
    /// </summary>
    private static string OverviewRow(string label, decimal amount, string currency, bool emphasize = false)
    {
        string zeilenklasse = emphasize ? " class=\"emphasize\"" : string.Empty;
        return $"<tr{zeilenklasse}><td>{Escaped(label)}</td>"
            + $"<td class=\"num\">{FormatAmount(amount, currency)}</td></tr>\n";
    }

    private static string CostTable(
        string title,
        IReadOnlyList<CostLine> lines,
        string currency,
        Verbrauch.BerichtSprache sp)
    {
        // Even with no lines, the section heading is kept so the page structure stays the same.
        if (lines.Count == 0)
        {
            return $"<section>\n<h2>{Escaped(title)}</h2>\n"
                + $"<p class=\"empty\">{Escaped(In("Keine Daten für diesen Zeitraum.", sp))}</p>\n</section>\n";
        }

        // Orders by month amount, then by total, both descending. LINQ ordering is stable, so full
        // ties keep their input order. Example: A(5, 20), B(5, 30), C(8, 1) become C, B, A.
        IOrderedEnumerable<CostLine> sortiert = lines
            .OrderByDescending(l => l.Month)
            .ThenByDescending(l => l.Total);
        StringBuilder table = new StringBuilder();
        table.Append($"<section>\n<h2>{Escaped(title)}</h2>\n<table>\n");
        table.Append($"<tr><th>{Escaped(In(CsvSpalteBezeichnung, sp))}</th>");
        table.Append($"<th class=\"num\">{Escaped(In(CsvSpalteMonat, sp))}</th>");
        table.Append($"<th class=\"num\">{Escaped(In(CsvSpalteGesamt, sp))}</th></tr>\n");
        foreach (CostLine c in sortiert)
        {
            // Names also pass through In, so the names "übrige" and "ohne Projekt" read "other"
            // and "no project" in English; any other name is shown as given.
            table.Append($"<tr><td>{Escaped(In(c.Name, sp))}</td>");
            table.Append($"<td class=\"num\">{FormatAmount(c.Month, currency)}</td>");
            table.Append($"<td class=\"num\">{FormatAmount(c.Total, currency)}</td></tr>\n");
        }

        table.Append("</table>\n</section>\n");
        return table.ToString();
    }

    private static string DailyChart(IReadOnlyList<UsageSample> daily, Verbrauch.BerichtSprache sp)
    {
        if (daily.Count == 0)
        {
            return "<p class=\"empty\">" + Escaped(In("Keine Tageswerte für diesen Zeitraum.", sp)) + "</p>\n";
        }

        // The 0.01 floor keeps the divisor positive when every value is zero or negative. Example:
        // all zeros give max 0.01, a share of 0, and a bar clamped to 2%.
        double maxWert = Math.Max(daily.Max(s => s.Value), 0.01);
        StringBuilder tage = new StringBuilder();
        tage.Append("<div class=\"chart\">\n");
        foreach (UsageSample s in daily)
        {
            // The share is relative to the largest day. Example: values 4 and 10 give 40% and
            // 100%, and 0.1 against 10 gives 1%, which is later raised to 2.
            double anteile = s.Value / maxWert * 100.0;
            // A non-finite share, such as from a NaN value, falls back to 2. Otherwise the share
            // is clamped to 2..100 so every day shows a stub, and the cast cuts the fraction: 37.9
            // becomes 37.
            int h = double.IsFinite(anteile) ? (int)Math.Clamp(anteile, 2.0, 100.0) : 2;
            // Each bar is labelled with its day of the month only. The full date goes into the
            // hover title.
            string beschriftung = s.At.ToString(TagesnummerMuster, Kultur(sp));
            string tagestext = s.At.ToString(
                sp == Verbrauch.BerichtSprache.De ? DatumMuster : DatumMusterEn,
                Kultur(sp));
            // AusDouble turns NaN into 0 and caps huge values before decimal formatting. An empty
            // currency makes FormatAmount return the bare number.
            string exakterWert = FormatAmount(AusDouble(s.Value), string.Empty);
            // The whole title is escaped because it lands inside a double-quoted attribute.
            string zeilentitel = Escaped(tagestext + ": " + exakterWert.Trim());

            tage.Append($"  <div class=\"bar-col\" title=\"{zeilentitel}\">");
            // Formats the height with the invariant culture so the CSS value does not depend on
            // the current culture.
            tage.Append(
                System.FormattableString.Invariant($"<div class=\"bar\" style=\"height:{h}%;\"></div>"));
            tage.Append($"<span class=\"bar-label\">{Escaped(beschriftung)}</span></div>\n");
        }
        tage.Append("</div>\n");
        return tage.ToString();
    }

    /// <summary>
    /// HTML-Escape für &amp;, &lt;, &gt;, doppelte und einfache Anführungszeichen.
    /// </summary>
    internal static string Escaped(string text)
    {
        // The input length is only the starting capacity; each entity makes the result longer.
        StringBuilder ergebnis = new StringBuilder(text.Length);
        foreach (char c in text)
        {
            switch (c)
            {
                case '&': ergebnis.Append("&amp;"); break;
                case '<': ergebnis.Append("&lt;"); break;
                case '>': ergebnis.Append("&gt;"); break;
                case '"': ergebnis.Append("&quot;"); break;
                // The single quote is escaped too, so the text cannot end a single-quoted
                // attribute either.
                case '\'': ergebnis.Append("&#39;"); break;
                default: ergebnis.Append(c); break;
            }
        }

        return ergebnis.ToString();
    }

    /// <summary>
    /// CSV mit Semikolon als Feldtrenner und CRLF als Zeilenende. Beträge stehen
    /// invariant mit zwei Stellen und Punkt als Dezimaltrennzeichen; jede Zeile
    /// trägt die Währung in der letzten Spalte.
    /// </summary>
    public static string Csv(Input input)
    {
        // The header row comes first, and every later row has the same five columns.
        List<string[]> zeilen =
        [
            new[]
            {
                CsvSpalteBereich, CsvSpalteBezeichnung, CsvSpalteMonat,
                CsvSpalteGesamt, CsvSpalteWaehrung
            }
        ];
        // The overview labels here are fixed German words. Sprache does not affect the CSV.
        zeilen.Add(OverviewCsvRow(
            "Heute", input.Today, null, input.Currency));
        zeilen.Add(OverviewCsvRow(
            CsvSpalteMonat, input.MonthTotal, null, input.Currency));
        // Month values go into the Monat column and totals into the Gesamt column, leaving the
        // other one empty.
        zeilen.Add(OverviewCsvRow(
            CsvSpalteGesamt, null, input.GrandTotal, input.Currency));
        if (input.AnthropicMonth is decimal cAnthropicMonat)
            zeilen.Add(OverviewCsvRow("Anthropic Monat", cAnthropicMonat, null, input.Currency));
        if (input.AnthropicTotal is decimal cAnthropicGesamt)
            zeilen.Add(OverviewCsvRow("Anthropic Gesamt", null, cAnthropicGesamt, input.Currency));
        if (input.AnthropicMonth is not null || input.AnthropicTotal is not null)
        {
            decimal kombinierterMonat = input.MonthTotal + (input.AnthropicMonth ?? 0m);
            decimal kombinierterGesamt = input.GrandTotal + (input.AnthropicTotal ?? 0m);
            zeilen.Add(OverviewCsvRow("Kombiniert Monat", kombinierterMonat, null, input.Currency));
            zeilen.Add(OverviewCsvRow("Kombiniert Gesamt", null, kombinierterGesamt, input.Currency));
        }

        // Model, project and Anthropic lines keep their input order, unlike the sorted HTML
        // tables.
        foreach (CostLine c in input.Models)
        {
            zeilen.Add(new[]
                { BereichModell, c.Name, CsvAmount(c.Month), CsvAmount(c.Total), input.Currency });
        }

        foreach (CostLine p in input.Projects)
        {
            zeilen.Add(new[]
                { BereichProjekt, p.Name, CsvAmount(p.Month), CsvAmount(p.Total), input.Currency });
        }

        foreach (CostLine c in input.AnthropicLines)
        {
            zeilen.Add(new[]
                { BereichAnthropic, c.Name, CsvAmount(c.Month), CsvAmount(c.Total), input.Currency });
        }

        // Each day is written as yyyy-MM-dd with the invariant culture. Its value goes in the
        // Monat column, and Gesamt stays empty.
        foreach (UsageSample s in input.Daily)
        {
            string tag = s.At.ToString(
                DatumMusterEn, CultureInfo.InvariantCulture);
            zeilen.Add(new[]
            {
                BereichTag,
                tag,
                CsvAmount(AusDouble(s.Value)),
                string.Empty,
                input.Currency
            });
        }

        StringBuilder output = new StringBuilder();
        foreach (string[] seq in zeilen)
        {
            // Every field, header included, passes through CsvField before being joined with
            // semicolons. Each row ends in CRLF, including the last.
            output.Append(string.Join(";", seq.Select(CsvField)));
            output.Append("\r\n");
        }

        return output.ToString();
    }

    /// <summary>
    /// Eine Übersichtszeile mit den fünf Spalten Bereich; Bezeichnung; Monat;
    /// Gesamt; Währung. Die Monat- bzw. Gesamt-Spalte bleibt bei <c>null</c> leer.
    /// </summary>
    private static string[] OverviewCsvRow(
        string label,
        decimal? monat,
        decimal? gesamt,
        string currency) =>
        new[]
        {
            BereichUebersicht, label,
            monat is decimal a ? CsvAmount(a) : string.Empty,
            gesamt is decimal b ? CsvAmount(b) : string.Empty,
            currency
        };

    /// <summary>
    /// Ein CSV-Feld: Zahlen bleiben unverändert. Beginnt der Text nach führenden
    /// Leerzeichen mit einem Formelzeichen (=, +, -, @, Tab, CR), wird ein
    /// <c>'</c> vorangestellt, damit Tabellenprogramme ihn nicht als Formel
    /// auswerten. Enthält das Feld Semikolon, Anführungszeichen oder Zeilenumbruch,
    /// wird es in Anführungszeichen gesetzt und innere Anführungszeichen verdoppelt.
    /// </summary>
    internal static string CsvField(string raw)
    {
        // NumberStyles.Float allows a leading sign, so amounts like "-3.50" stay untouched instead
        // of getting the formula prefix; "-abc" becomes "'-abc".
        if (double.TryParse(
                raw,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out _))
        {
            return raw;
        }

        string feld = raw;
        // Leading spaces and no-break spaces are skipped. FirstOrDefault yields '\0' for an empty
        // or blank field, which gets no prefix.
        char anfang = feld.SkipWhile(c => c == ' ' || c == '\u00a0')
            .FirstOrDefault();
        // The prefix is added before the quoting check, so it ends up inside the quotes: "=A;B"
        // becomes "\"'=A;B\"".
        if (anfang != 0 && "=+-@\t\r".Contains(anfang, StringComparison.Ordinal))
            feld = "'" + feld;
        // A field that starts with a CR both gets the prefix and is quoted.
        if (feld.Contains(';', StringComparison.Ordinal)
            || feld.Contains('"', StringComparison.Ordinal)
            || feld.Contains('\n', StringComparison.Ordinal)
            || feld.Contains('\r', StringComparison.Ordinal))
        {
            // Inner quotes are doubled: a"b becomes "a""b".
            feld = "\""
                + feld.Replace("\"", "\"\"", StringComparison.Ordinal)
                + "\"";
        }

        return feld;
    }

    /// <summary>
    /// Betrag einer CSV-Spalte: auf zwei Stellen gerundet, invariant formatiert.
    /// </summary>
    private static string CsvAmount(decimal value) =>
        AufZweiStellen(value).ToString(
            "F2",
            CultureInfo.InvariantCulture);

    /// <summary>
    /// Wandelt einen Tageswert sicher in decimal: NaN wird Null, Werte jenseits
    /// des decimal-Bereichs werden auf dessen Grenzen gekappt.
    /// </summary>
    internal static decimal AusDouble(double v)
    {
        // NaN has no decimal form, so it becomes 0.
        if (double.IsNaN(v))
        {
            return 0m;
        }

        // A double at or beyond the decimal range, infinity included, would make the cast throw,
        // so it is capped to the decimal limit instead.
        if (v >= 7.9e28)
        {
            return decimal.MaxValue;
        }

        if (v <= -7.9e28)
        {
            return decimal.MinValue;
        }

        return (decimal)v;
    }

    /// <summary>
    /// Banker's rounding on the exact decimal value: 2.345 becomes 2.34 and 2.355 becomes 2.36.
    /// </summary>
    private static decimal AufZweiStellen(decimal value) =>
        Math.Round(value, 2, MidpointRounding.ToEven);

    /// <summary>
    /// Example: 1234.5 with "CHF" gives "1'234.50 CHF". An empty currency adds no trailing space.
    /// </summary>
    private static string FormatAmount(decimal value, string currency)
    {
        string betrag = AufZweiStellen(value).ToString("N2", Berichtszahlen);
        return currency.Length > 0 ? $"{betrag} {currency}" : betrag;
    }

    private static string MonthTitleText(
        DateTimeOffset date,
        Verbrauch.BerichtSprache sp)
    {
        // German gives a month name from de-CH, and English gives one from en-GB, each followed by
        // the year.
        string monatJahr = date.ToString(MonatJahrMuster, Kultur(sp));
        // Only the first letter is raised to upper case, using the de-CH culture for both
        // languages. The length check keeps an empty result from failing on index 0.
        return monatJahr.Length == 0
            ? monatJahr
            : char.ToUpper(monatJahr[0], Berichtskultur) + monatJahr[1..];
    }

    /// <summary>
    /// Eingebettete Stilregeln. Layout, Abstände und Tabellenränder.
    /// </summary>
    private const string Css = """
        :root { color-scheme: light; }
        * { box-sizing: border-box; }
        body {
            font-family: -apple-system, "Helvetica Neue", Arial, sans-serif;
            color: #1c1c1e;
            background: #ffffff;
            margin: 0;
            padding: 32px 40px 56px;
            line-height: 1.4;
        }
        header { border-bottom: 2px solid #1c1c1e; padding-bottom: 16px; margin-bottom: 24px; }
        h1 { font-size: 22px; margin: 0 0 4px; }
        h2 { font-size: 16px; margin: 0 0 12px; border-bottom: 1px solid #d0d0d5; padding-bottom: 6px; }
        p.meta { color: #6b6b70; font-size: 13px; margin: 2px 0; }
        p.headline { font-size: 34px; font-weight: 600; margin: 12px 0 2px; }
        section { margin-bottom: 32px; }
        table { width: 100%; border-collapse: collapse; font-size: 13px; }
        th, td { padding: 6px 8px; border-bottom: 1px solid #e2e2e6; text-align: left; }
        th { color: #6b6b70; font-weight: 600; border-bottom: 1px solid #1c1c1e; }
        td.num, th.num { text-align: right; font-variant-numeric: tabular-nums; }
        tr.emphasize td { font-weight: 600; }
        p.empty { color: #8a8a8e; font-style: italic; font-size: 13px; }
        .chart {
            display: flex;
            align-items: flex-end;
            gap: 2px;
            height: 160px;
            padding-top: 8px;
            border-bottom: 1px solid #1c1c1e;
        }
        .bar-col {
            flex: 1 1 0;
            min-width: 2px;
            height: 100%;
            display: flex;
            flex-direction: column;
            justify-content: flex-end;
            align-items: center;
        }
        .bar { width: 100%; max-width: 16px; background: #3a6ea5; border-radius: 2px 2px 0 0; }
        .bar-label { font-size: 9px; color: #8a8a8e; margin-top: 4px; }
        footer { color: #8a8a8e; font-size: 12px; margin-top: 40px; }
        @media print {
            body { padding: 0; }
            section { break-inside: avoid; }
        }
        """;
}
