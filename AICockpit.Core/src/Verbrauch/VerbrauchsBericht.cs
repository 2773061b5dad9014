/*
 * Turns a finished attribution result into two outputs: one self-contained HTML page and a
 * semicolon-separated CSV text. Html splits the result into a Claude part and a Codex part. It
 * then appends, in order, the fragments built by the private helpers: header, summary cards, a
 * stacked SVG day chart, period tabs, project, model and effort tables, a weekday-by-hour grid
 * and, when Codex items exist, a Codex section. All visible text comes from the Text keys through
 * TextIn, inserted values pass through Esc, and one Format instance holding language and display
 * zone renders numbers and dates. Csv reuses Anonymisierung and the same labels, so both outputs
 * share project replacement names; time comes only from Eingabe.Jetzt.
 */
using System.Globalization;
using System.Text;

namespace AICockpit.Core.Verbrauch;

/// <summary>
/// HTML- und CSV-Ausgabe der Verbrauchs-Rückschau. Reine Funktionen über dem fertigen
/// <see cref="ZuordnungsErgebnis"/>: kein Zeitlesen, kein eigenes Ersetzen von
/// <c>DateTime.UtcNow</c> – der Aufrufer gibt Stand und Anzeigezeitzone vor.
/// </summary>
public static class VerbrauchsBericht
{
    /// <summary>
    /// Embedded stylesheet: light values plus a dark override under prefers-color-scheme. The
    /// .s1–.s8 fill classes and .s1bg–.s8bg background classes are the series colours that
    /// Tageschart picks by number. The #zv-t, #zv-w and #zv-m sibling rules show the pane whose
    /// radio button is checked, so the ids written in Html must keep exactly these names.
    /// </summary>
    internal const string Css = ":root{color-scheme:light;--page:#f9f9f7;--surface:#fcfcfb;--ink:#0b0b0b;--ink2:#52514e;--mut:#898781;--grid:#e1e0d9;--axis:#c3c2b7;--border:rgba(11,11,11,.10);--s1:#2a78d6;--s2:#eb6834;--s3:#1baf7a;--s4:#eda100;--s5:#e87ba4;--s6:#008300;--s7:#4a3aa7;--s8:#898781}\n@media (prefers-color-scheme:dark){:root{color-scheme:dark;--page:#0d0d0d;--surface:#1a1a19;--ink:#fff;--ink2:#c3c2b7;--mut:#898781;--grid:#2c2c2a;--axis:#383835;--border:rgba(255,255,255,.10);--s1:#3987e5;--s2:#d95926;--s3:#199e70;--s4:#c98500;--s5:#d55181;--s6:#2f9e2f;--s7:#9085e9;--s8:#6f6e69}}\n*{box-sizing:border-box}\nbody{margin:0;background:var(--page);color:var(--ink);font:15px/1.5 system-ui,-apple-system,\"Segoe UI\",sans-serif}\n.wrap{max-width:1040px;margin:0 auto;padding:28px 16px 60px}\nheader h1{font-size:26px;margin:0 0 2px}\n.sub{color:var(--ink2);margin:0 0 8px}\n.hinweis{margin:0 0 22px;color:var(--ink2);font-size:14px}\n.cards{display:grid;grid-template-columns:repeat(auto-fit,minmax(200px,1fr));gap:14px;margin-bottom:24px}\n.card{background:var(--surface);border:1px solid var(--border);border-radius:12px;padding:14px 16px}\n.card .k{color:var(--ink2);font-size:13px}.card .v{font-size:24px;font-weight:650}\n.card .t{color:var(--mut);font-size:13px}\nsection{background:var(--surface);border:1px solid var(--border);border-radius:12px;padding:18px 20px;margin-bottom:20px;overflow-x:auto}\nsection h2{font-size:17px;margin:0 0 12px}\nsvg{width:100%;height:auto;display:block}\n.grid{stroke:var(--grid);stroke-width:1}.axis{stroke:var(--axis);stroke-width:1}\n.tick{fill:var(--mut);font-size:11px;font-variant-numeric:tabular-nums}\n.s1{fill:var(--s1)}.s2{fill:var(--s2)}.s3{fill:var(--s3)}.s4{fill:var(--s4)}\n.s5{fill:var(--s5)}.s6{fill:var(--s6)}.s7{fill:var(--s7)}.s8{fill:var(--s8)}\n.s1bg{background:var(--s1)}.s2bg{background:var(--s2)}.s3bg{background:var(--s3)}.s4bg{background:var(--s4)}\n.s5bg{background:var(--s5)}.s6bg{background:var(--s6)}.s7bg{background:var(--s7)}.s8bg{background:var(--s8)}\n.legend{display:flex;flex-wrap:wrap;gap:12px;margin-top:10px}\n.leg{display:inline-flex;align-items:center;gap:6px;color:var(--ink2);font-size:13px}\n.leg i{width:10px;height:10px;border-radius:3px;display:inline-block}\ntable{border-collapse:collapse;width:100%;font-size:14px}\nth,td{padding:6px 8px;border-bottom:1px solid var(--border);text-align:left;vertical-align:top}\nth{color:var(--ink2);font-weight:600}\n.num{text-align:right;font-variant-numeric:tabular-nums;white-space:nowrap}\ntd.pname{min-width:10em;overflow-wrap:break-word}\ntr.rest td{color:var(--ink2);font-style:italic}\n.mut{color:var(--mut);font-size:13px}\n.tabs input{position:absolute;opacity:0;pointer-events:none}\n.tabs label{display:inline-block;padding:4px 12px;margin:0 4px 10px 0;border:1px solid var(--border);border-radius:8px;cursor:pointer;color:var(--ink2)}\n.tabs input:checked+label{background:var(--ink);color:var(--page)}\n.pane{display:none}\n#zv-t:checked~.p-t,#zv-w:checked~.p-w,#zv-m:checked~.p-m{display:block}\ntable.heat td{height:18px;padding:0;border:1px solid var(--page)}\ntable.heat th{font-size:11px;padding:2px 4px}\ntable+table{margin-top:16px}\nfooter{color:var(--mut);font-size:12px;margin-top:10px}\n";

    /// <summary>
    /// Keys for every visible label; each one needs a wording pair in Texte, otherwise looking it
    /// up throws.
    /// </summary>
    public enum Text
    {
        Titel, HinweisGegenwert, HinweisSchaetzung, Stand, Zeitzone,
        GewichtGegenwert, GewichtTokens,
        Rueckwirkend, Gesichert,
        Heute, Tage7, Tage30, Gesamt, Antworten, Zuege,
        RohTokens, Gegenwert, Anteil5h, Anteil7d, OhneMessung, OhneMessungTokens, NichtZuordenbar,
        Tageschart, Zeitverlauf, Tage, Wochen, Monate,
        Projekte, Modelle, Effort, Heatmap, Codex, CodexHinweis, Reasoning,
        Projekt, Modell, Zeitraum, Preisstand, Quelle, KeineDaten,
        Andere, OhneEffort, Erklaerung,
        Datum, Input, Output, CacheRead, CacheWrite5m, CacheWrite1h,
        GegenwertSpalte, OhneMessungSpalte,
        Wochentage, StundenLegende, Unbekannt,
    }

    /// <summary>
    /// Only BerichtSprache.De yields German; every other language value falls back to English. The
    /// guard on s decides the result, not the switched value.
    /// </summary>
    public static string TextIn(Text t, BerichtSprache s) => Texte(t).Deutsch switch
    {
        var _ when s == BerichtSprache.De => Texte(t).Deutsch,
        _ => Texte(t).Englisch,
    };

    /// <summary>
    /// Maps each key to its German and English wording. Wochentage is one comma-separated list,
    /// Monday first, that Heatmap splits into row labels, so it must keep seven entries in that
    /// order. A cast value outside the named members throws ArgumentOutOfRangeException.
    /// </summary>
    private static (string Deutsch, string Englisch) Texte(Text t) => t switch
    {
        Text.Titel => ("AI Cockpit – Verbrauchs-Rückschau", "AI Cockpit – Usage review"),
        Text.HinweisGegenwert => ("Gegenwert zu API-Listenpreisen – keine Rechnung", "Equivalent at API list prices – not an invoice"),
        Text.HinweisSchaetzung => ("Anteile am Fenster sind Schätzungen", "Window shares are estimates"),
        Text.Stand => ("Stand", "As of"),
        Text.Zeitzone => ("Zeitzone", "Time zone"),
        Text.GewichtGegenwert => ("Anteile verteilt nach Gegenwert", "Shares split by list-price equivalent"),
        Text.GewichtTokens => ("Anteile verteilt nach rohen Tokens", "Shares split by raw tokens"),
        Text.Rueckwirkend => ("Rückwirkend gefunden ab", "Found retroactively from"),
        Text.Gesichert => ("Gesichert seit", "Recorded since"),
        Text.Heute => ("Heute", "Today"),
        Text.Tage7 => ("7 Tage", "7 days"),
        Text.Tage30 => ("30 Tage", "30 days"),
        Text.Gesamt => ("Gesamt", "Total"),
        Text.Antworten => ("Antworten", "Responses"),
        Text.Zuege => ("Züge", "Turns"),
        Text.RohTokens => ("Rohe Tokens", "Raw tokens"),
        Text.Gegenwert => ("Gegenwert", "Equivalent"),
        Text.Anteil5h => ("Anteil 5h (%-Pkt.)", "5h share (pp)"),
        Text.Anteil7d => ("Anteil 7d (%-Pkt.)", "7d share (pp)"),
        Text.OhneMessung => ("ohne Messung", "not measured"),
        Text.OhneMessungTokens => ("Tokens ohne Messung", "Tokens not measured"),
        Text.NichtZuordenbar => ("nicht zuordenbar", "not attributable"),
        Text.Tageschart => ("Gegenwert je Tag (letzte 8 Wochen, gestapelt nach Modell)", "Equivalent per day (last 8 weeks, stacked by model)"),
        Text.Zeitverlauf => ("Zeitverlauf", "Over time"),
        Text.Tage => ("Tage", "Days"),
        Text.Wochen => ("Wochen", "Weeks"),
        Text.Monate => ("Monate", "Months"),
        Text.Projekte => ("Projekte", "Projects"),
        Text.Modelle => ("Modelle", "Models"),
        Text.Effort => ("Denkstufe (Effort)", "Effort"),
        Text.Heatmap => ("Wochentag × Stunde (Ortszeit, Gegenwert)", "Weekday × hour (local time, equivalent)"),
        Text.Codex => ("Codex (ChatGPT)", "Codex (ChatGPT)"),
        Text.CodexHinweis => ("Codex meldet die Fenster-Prozente je Zug – die Anteile sind direkt zugeordnet. Kein Gegenwert: Für OpenAI ist keine Preisliste hinterlegt.",
            "Codex reports the window percentages per turn – shares are attributed directly. No equivalent: no OpenAI price list is on file."),
        Text.Reasoning => ("davon Reasoning", "of which reasoning"),
        Text.Projekt => ("Projekt", "Project"),
        Text.Modell => ("Modell", "Model"),
        Text.Zeitraum => ("Zeitraum", "Period"),
        Text.Preisstand => ("Preisstand", "Prices as of"),
        Text.Quelle => ("Quelle", "Source"),
        Text.KeineDaten => ("Keine Daten im Archiv.", "No data in the archive."),
        Text.Andere => ("Andere", "Other"),
        Text.Unbekannt => ("Unbekannt", "Unknown"),
        Text.OhneEffort => ("(ohne)", "(none)"),
        Text.Erklaerung => (
            "«ohne Messung»: Tokens aus Stunden ohne Messpunkt – AI Cockpit lief nicht, oder die Zeit liegt vor der ersten Messung. «nicht zuordenbar»: gemessener Zuwachs ohne lokale Tokens – etwa im Web oder auf einem anderen Gerät. %-Pkt. = Prozentpunkte des jeweiligen Fensters.",
            "“not measured”: tokens from hours without a measurement – AI Cockpit was not running, or the time lies before the first measurement. “not attributable”: measured increase without local tokens – e.g. on the web or another device. pp = percentage points of the respective window."),
        Text.Datum => ("Datum", "Date"),
        Text.Input => ("Input", "Input"),
        Text.Output => ("Output", "Output"),
        Text.CacheRead => ("Cache lesen", "Cache read"),
        Text.CacheWrite5m => ("Cache schreiben 5m", "Cache write 5m"),
        Text.CacheWrite1h => ("Cache schreiben 1h", "Cache write 1h"),
        Text.GegenwertSpalte => ("Gegenwert USD (API-Listenpreis, keine Rechnung)", "Equivalent USD (API list price, not an invoice)"),
        Text.OhneMessungSpalte => ("Rohe Tokens ohne Messung 5h", "Raw tokens not measured 5h"),
        Text.Wochentage => ("Mo,Di,Mi,Do,Fr,Sa,So", "Mon,Tue,Wed,Thu,Fri,Sat,Sun"),
        Text.StundenLegende => ("Stunde", "Hour"),
        _ => throw new ArgumentOutOfRangeException(nameof(t)),
    };

    /// <summary>
    /// Stabile Projektnamen für den anonymisierten Export, gemeinsam für HTML und CSV. Die Nummern
    /// folgen der Reihenfolge von <see cref="ZuordnungsErgebnis.NachProjekt"/>; unbekannte Projekte
    /// bleiben ohne Ersatznamen.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Anonymisierung(ZuordnungsErgebnis ergebnis)
    {
        ArgumentNullException.ThrowIfNull(ergebnis);
        // Ordinal comparison, so keys that differ only in case get separate numbers.
        var namen = new Dictionary<string, string>(StringComparer.Ordinal);
        var i = 0;
        // Numbers follow NachProjekt order and skip unknown keys and keys already named. For keys
        // [a, unknown, b], a becomes "AI Project 1" and b "AI Project 2". The counter advances
        // only when a new name is assigned, so the numbers have no gaps.
        foreach (var summe in ergebnis.NachProjekt())
        {
            if (!VerbrauchsName.IstUnbekannt(summe.Schluessel) && !namen.ContainsKey(summe.Schluessel))
            {
                namen[summe.Schluessel] = $"AI Project {++i}";
            }
        }
        return namen;
    }

    /// <summary>
    /// Die gesamte Seite als EIN selbständiges Dokument: keine externen Ressourcen, kein
    /// <c>script</c>, kein Netz. <c>prefers-color-scheme</c> schaltet Hell und Dunkel um. Die
    /// Zeitverlauf-Tabs sind reine CSS-Radiobuttons, die Tooltips der Rasteransicht sind native
    /// <c>title</c>-Attribute.
    /// </summary>
    public static string Html(Eingabe e)
    {
        ArgumentNullException.ThrowIfNull(e);
        var s = e.Sprache;
        // One Format per call binds language and display zone, so every date on the page appears
        // in e.Zeitzone.
        var format = new Format(s, e.Zeitzone);
        // Namen werden nur hier, am HTML-Rand aufgelöst; intern rechnet alles mit Schlüsseln.
        var namen = e.Anonymisieren ? Anonymisierung(e.Ergebnis) : new Dictionary<string, string>();
        // Looks up the anonymised name first, then falls back to VerbrauchsName.Anzeige with the
        // localized unknown label. Without anonymisation the dictionary is empty, so only the
        // fallback applies.
        string Anzeige(string p) => namen.TryGetValue(p, out var a) ? a : VerbrauchsName.Anzeige(p, TextIn(Text.Unbekannt, s));
        // Localizes and escapes in one step, for text placed directly into markup.
        string T(Text t) => Esc(TextIn(t, s));
        // Claude and Codex are shown separately because Codex has no list-price equivalent; every
        // section before the Codex block uses only the Claude part.
        var claude = e.Ergebnis.Nur(VerbrauchsQuelle.Claude);
        var codex = e.Ergebnis.Nur(VerbrauchsQuelle.Codex);
        var html = new StringBuilder(32 * 1024);
        // The lang attribute follows the report language: "de" for German, "en" for everything
        // else.
        html.Append("<!doctype html>\n<html lang=\"").Append(s == BerichtSprache.De ? "de" : "en").Append("\">\n<head>\n<meta charset=\"utf-8\">\n");
        html.Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n");
        html.Append("<meta name=\"color-scheme\" content=\"light dark\">\n");
        html.Append("<title>").Append(T(Text.Titel)).Append("</title>\n<style>").Append(Css).Append("</style>\n</head>\n<body>\n<div class=\"wrap\">\n");

        // Kopf mit Stand, Zeitzone und Gewichtungsart.
        html.Append("<header>\n<h1>").Append(T(Text.Titel)).Append("</h1>\n<p class=\"sub\">");
        // Stand is rendered in the display zone, and the zone id is printed beside it so readers
        // know which zone all dates use.
        html.Append(T(Text.Stand)).Append(' ').Append(Esc(format.DatumZeit(e.Jetzt)))
            .Append(" · ").Append(T(Text.Zeitzone)).Append(' ').Append(Esc(e.Zeitzone.Id))
            .Append(" · ").Append(T(e.Ergebnis.Gewicht == Gewicht.Gegenwert ? Text.GewichtGegenwert : Text.GewichtTokens));
        // Both optional header dates are left out entirely when null; the retroactive one starts a
        // new line.
        if (e.RueckwirkendAb is { } rueckwirkendAb)
        {
            html.Append("<br>").Append(T(Text.Rueckwirkend)).Append(' ').Append(Esc(format.Datum(rueckwirkendAb)));
        }
        if (e.GesichertSeit is { } gesichertSeit)
        {
            html.Append(" · ").Append(T(Text.Gesichert)).Append(' ').Append(Esc(format.Datum(gesichertSeit)));
        }
        html.Append("</p>\n<p class=\"hinweis\"><strong>").Append(T(Text.HinweisGegenwert)).Append("</strong> · ");
        html.Append("<strong>").Append(T(Text.HinweisSchaetzung)).Append("</strong></p>\n</header>\n");

        // The empty check looks at the whole result, both sources. A result holding only Codex
        // data therefore still renders the Claude sections with zero values. With no data at all,
        // the page ends early with the notice and footer, still as a complete document.
        if (e.Ergebnis.Posten.Count == 0 && e.Ergebnis.NichtZuordenbar.Count == 0)
        {
            html.Append("<section><p>").Append(T(Text.KeineDaten)).Append("</p></section>\n");
            return html.Append(Fuss(s)).Append("</div>\n</body>\n</html>\n").ToString();
        }

        // Summenkarten: Heute / 7 Tage / 30 Tage / Gesamt.
        var kartenzeitraeume = new (Text Titel, Zeitraum Raum)[]
        {
            (Text.Heute, Zeitraum.Heute), (Text.Tage7, Zeitraum.Tage7), (Text.Tage30, Zeitraum.Tage30), (Text.Gesamt, Zeitraum.Alles),
        };
        html.Append("<div class=\"cards\">\n");
        // Each card filters the Claude part to its period relative to Jetzt in the display zone,
        // so "Heute" means the local calendar day of Jetzt. The big figure is USD; below it come
        // tokens, responses and the estimated 5h and 7d window shares in percentage points.
        foreach (var (titel, raum) in kartenzeitraeume)
        {
            var summe = claude.Gefiltert(raum, e.Jetzt, e.Zeitzone).Summe;
            html.Append("<div class=\"card\"><div class=\"k\">").Append(T(titel)).Append("</div>");
            html.Append("<div class=\"v\">").Append(Esc(format.Usd(summe.Werte.GegenwertUsd))).Append("</div>");
            html.Append("<div class=\"t\">").Append(Esc(format.Tokens(summe.Werte.RohTokens))).Append(" · ").Append(Esc(format.Ganz(summe.Werte.Anzahl))).Append(' ').Append(T(Text.Antworten)).Append("</div>");
            html.Append("<div class=\"t\">5h ≈ ").Append(Esc(format.Pp(summe.Anteil5h))).Append(" · 7d ≈ ").Append(Esc(format.Pp(summe.Anteil7d))).Append("</div></div>\n");
        }
        html.Append("</div>\n");

        // Tageschart (SVG, gestapelt nach Modell, letzte 8 Wochen).
        html.Append("<section>\n<h2>").Append(T(Text.Tageschart)).Append("</h2>\n");
        html.Append(Tageschart(claude, e, format));
        html.Append("</section>\n");

        // Zeitverlauf: Tage/Wochen/Monate, neueste zuerst, Tage auf 31 gekappt;
        // die Tabs sind reine CSS-Radiobuttons, kein Laufzeit-JS.
        html.Append("<section>\n<h2>").Append(T(Text.Zeitverlauf)).Append("</h2>\n<div class=\"tabs\">\n");
        // Tuple order matters: the first entry gets the checked radio button, so days show on
        // load. Reverse puts newest first, and the Take(31) applies after reversing, so the day
        // list keeps the latest 31 days; weeks and months are not capped.
        var verlaufe = new (string Kennung, Text Titel, IReadOnlyList<VerbrauchsSumme> Zeilen)[]
        {
            ("t", Text.Tage, claude.NachTag(e.Zeitzone).AsEnumerable().Reverse().Take(31).ToList()),
            ("w", Text.Wochen, claude.NachWoche(e.Zeitzone).AsEnumerable().Reverse().ToList()),
            ("m", Text.Monate, claude.NachMonat(e.Zeitzone).AsEnumerable().Reverse().ToList()),
        };
        for (var n = 0; n < verlaufe.Length; n++)
        {
            // All inputs and labels are written inside the .tabs div before any pane. The CSS
            // general-sibling selector (~) only reaches panes that follow the checked input, so a
            // pane moved ahead of the inputs would stay hidden. The shared name "zv" makes the
            // three buttons mutually exclusive.
            html.Append("<input type=\"radio\" name=\"zv\" id=\"zv-").Append(verlaufe[n].Kennung).Append('"').Append(n == 0 ? " checked" : "").Append('>');
            html.Append("<label for=\"zv-").Append(verlaufe[n].Kennung).Append("\">").Append(T(verlaufe[n].Titel)).Append("</label>\n");
        }
        foreach (var (kennung, titel, zeilen) in verlaufe)
        {
            html.Append("<div class=\"pane p-").Append(kennung).Append("\">\n");
            // Period rows use the raw period key as label and leave out the not-measured column.
            html.Append(Tabelle(TextIn(Text.Zeitraum, s), zeilen.Select(z => (z.Schluessel, z)), format, s, ohneSpalte: false));
            html.Append("</div>\n");
        }

        html.Append("</div>\n</section>\n");

        // Projekte
        var restClaude5h = claude.NichtZuordenbarSumme(MessReihe.Claude5h);
        var restClaude7d = claude.NichtZuordenbarSumme(MessReihe.Claude7d);
        html.Append("<section>\n<h2>").Append(T(Text.Projekte)).Append("</h2>\n");
        // The project table is the only Claude table with the not-measured column and both extra
        // rows: unattributed shares and the overall not-measured values from claude.Summe.
        html.Append(Tabelle(TextIn(Text.Projekt, s), claude.NachProjekt().Select(z => (Anzeige(z.Schluessel), z)), format, s,
            ohneSpalte: true, rest: (restClaude5h, restClaude7d), ohne: claude.Summe.OhneMessung5h));
        html.Append("<p class=\"mut\">").Append(T(Text.Erklaerung)).Append("</p>\n</section>\n");

        // Modelle
        html.Append("<section>\n<h2>").Append(T(Text.Modelle)).Append("</h2>\n");
        // Model labels go through ModellName, which drops the "claude-" prefix; the CSV keeps the
        // full model name.
        html.Append(Tabelle(TextIn(Text.Modell, s), claude.NachModell().Select(z => (ModellName(z.Schluessel, s), z)), format, s, ohneSpalte: false));
        html.Append("</section>\n");

        // Effort
        html.Append("<section>\n<h2>").Append(T(Text.Effort)).Append("</h2>\n");
        // An empty effort key is shown as "(ohne)"/"(none)" instead of a blank cell.
        html.Append(Tabelle(TextIn(Text.Effort, s), claude.NachEffort().Select(z => (z.Schluessel.Length == 0 ? TextIn(Text.OhneEffort, s) : z.Schluessel, z)), format, s, ohneSpalte: false));
        html.Append("</section>\n");

        // Heatmap (Tooltips sind native title-Attribute, kein JS)
        html.Append("<section>\n<h2>").Append(T(Text.Heatmap)).Append("</h2>\n")
            .Append(Heatmap(claude, e.Zeitzone, format, s)).Append("</section>\n");

        // Codex: Fensterprozente je Zug - die Anteile sind direkte Zuordnungen, kein Gegenwert
        if (codex.Posten.Count > 0)
        {
            // Reuses the four card periods, but the main figure is raw tokens and the count is
            // labelled as turns, since no USD exists for Codex.
            html.Append("<section>\n<h2>").Append(T(Text.Codex)).Append("</h2>\n<p class=\"mut\">").Append(T(Text.CodexHinweis)).Append("</p>\n");
            html.Append("<div class=\"cards\">\n");
            foreach (var (titel, raum) in kartenzeitraeume)
            {
                var summe = codex.Gefiltert(raum, e.Jetzt, e.Zeitzone).Summe;
                html.Append("<div class=\"card\"><div class=\"k\">").Append(T(titel)).Append("</div>");
                html.Append("<div class=\"v\">").Append(Esc(format.Tokens(summe.Werte.RohTokens))).Append("</div>");
                html.Append("<div class=\"t\">").Append(Esc(format.Ganz(summe.Werte.Anzahl))).Append(' ').Append(T(Text.Zuege)).Append("</div>");
                html.Append("<div class=\"t\">5h ≈ ").Append(Esc(format.Pp(summe.Anteil5h))).Append(" · 7d ≈ ").Append(Esc(format.Pp(summe.Anteil7d))).Append("</div></div>\n");
            }
            html.Append("</div>\n");
            // The Codex project table gets the unattributed Codex window shares and the Codex
            // not-measured totals. The model table passes null for both, so it has only per-model
            // rows.
            html.Append(CodexTabelle(TextIn(Text.Projekt, s), codex.NachProjekt().Select(z => (Anzeige(z.Schluessel), z)), format, s,
                (codex.NichtZuordenbarSumme(MessReihe.Codex5h), codex.NichtZuordenbarSumme(MessReihe.Codex7d)), codex.Summe.OhneMessung5h));
            html.Append(CodexTabelle(TextIn(Text.Modell, s), codex.NachModell().Select(z => (VerbrauchsName.Anzeige(z.Schluessel, TextIn(Text.Unbekannt, s)), z)), format, s,
                rest: null, ohne: null));
            html.Append("</section>\n");
        }

        // Both exits of Html close with the same footer and closing tags.
        return html.Append(Fuss(s)).Append("</div>\n</body>\n</html>\n").ToString();
    }

    /// <summary>
    /// Fußzeile: Preisstand, Quelle, Hinweis auf den API-Gegenwert.
    /// </summary>
    private static string Fuss(BerichtSprache s) =>
        $"<footer>{Esc(TextIn(Text.Preisstand, s))} {Esc("29.09.2026")} · {Esc(TextIn(Text.Quelle, s))}: {Esc("https://platform.claude.com/docs/en/about-claude/pricing")} · {Esc(TextIn(Text.HinweisGegenwert, s))}</footer>\n";

    /// <summary>
    /// Writes a usage table: label, responses, raw tokens, USD, 5h and 7d shares, and optionally
    /// the not-measured token column. Header, data rows and both extra rows must have the same
    /// number of cells, which is why every optional cell is guarded by the same ohneSpalte flag.
    /// Rows appear in the order given.
    /// </summary>
    private static string Tabelle(string kopf, IEnumerable<(string Etikett, VerbrauchsSumme Summe)> zeilen, Format f, BerichtSprache s, bool ohneSpalte, (double C5, double C7)? rest = null, VerbrauchsWerte? ohne = null)
    {
        string T(Text t) => Esc(TextIn(t, s));
        var t = new StringBuilder();
        t.Append("<table>\n<tr><th>").Append(Esc(kopf)).Append("</th><th class=\"num\">").Append(T(Text.Antworten)).Append("</th>");
        t.Append("<th class=\"num\">").Append(T(Text.RohTokens)).Append("</th><th class=\"num\">").Append(T(Text.Gegenwert)).Append("</th>");
        t.Append("<th class=\"num\">").Append(T(Text.Anteil5h)).Append("</th><th class=\"num\">").Append(T(Text.Anteil7d)).Append("</th>");
        if (ohneSpalte)
        {
            t.Append("<th class=\"num\">").Append(T(Text.OhneMessungTokens)).Append("</th>");
        }
        t.Append("</tr>\n");
        foreach (var (etikett, summe) in zeilen)
        {
            t.Append("<tr><td class=\"pname\">").Append(Esc(etikett)).Append("</td><td class=\"num\">").Append(Esc(f.Ganz(summe.Werte.Anzahl))).Append("</td>");
            // Raw tokens use full digit grouping here, unlike the compact Tokens form on the
            // cards.
            t.Append("<td class=\"num\">").Append(Esc(f.Ganz(summe.Werte.RohTokens))).Append("</td>");
            t.Append("<td class=\"num\">").Append(Esc(f.Usd(summe.Werte.GegenwertUsd))).Append("</td>");
            t.Append("<td class=\"num\">").Append(Esc(f.Pp(summe.Anteil5h))).Append("</td><td class=\"num\">").Append(Esc(f.Pp(summe.Anteil7d))).Append("</td>");
            if (ohneSpalte)
            {
                // Each row's own tokens from hours without a measurement point.
                t.Append("<td class=\"num\">").Append(Esc(f.Ganz(summe.OhneMessung5h.RohTokens))).Append("</td>");
            }
            t.Append("</tr>\n");
        }
        // The unattributed row is written whenever rest is passed, even when both shares are zero.
        // It has only percentage values because no local tokens belong to it.
        if (rest is { } r)
        {
            t.Append("<tr class=\"rest\"><td>").Append(T(Text.NichtZuordenbar)).Append("</td><td class=\"num\">–</td><td class=\"num\">–</td>");
            t.Append("<td class=\"num\">–</td><td class=\"num\">").Append(Esc(f.Pp(r.C5))).Append("</td><td class=\"num\">").Append(Esc(f.Pp(r.C7))).Append("</td>");
            if (ohneSpalte)
            {
                t.Append("<td class=\"num\">–</td>");
            }
            t.Append("</tr>\n");
        }
        if (ohne is { } o)
        {
            // The not-measured row carries counts, tokens and USD but no shares. Its optional last
            // cell repeats the raw token count.
            t.Append("<tr class=\"rest\"><td>").Append(T(Text.OhneMessung)).Append("</td><td class=\"num\">").Append(Esc(f.Ganz(o.Anzahl))).Append("</td>");
            t.Append("<td class=\"num\">").Append(Esc(f.Ganz(o.RohTokens))).Append("</td><td class=\"num\">").Append(Esc(f.Usd(o.GegenwertUsd))).Append("</td>");
            t.Append("<td class=\"num\">–</td><td class=\"num\">–</td>");
            if (ohneSpalte)
            {
                t.Append("<td class=\"num\">").Append(Esc(f.Ganz(o.RohTokens))).Append("</td>");
            }
            t.Append("</tr>\n");
        }
        return t.Append("</table>\n").ToString();
    }

    /// <summary>
    /// Codex-Tabelle: ohne Gegenwert-Spalte (für OpenAI ist keine Preisliste hinterlegt), dafür mit
    /// «davon Reasoning».
    /// </summary>
    private static string CodexTabelle(string kopf, IEnumerable<(string Etikett, VerbrauchsSumme Summe)> zeilen, Format f, BerichtSprache s, (double C5, double C7)? rest, VerbrauchsWerte? ohne)
    {
        string T(Text t) => Esc(TextIn(t, s));
        var t = new StringBuilder();
        // Six columns: turns, raw tokens, reasoning tokens and the two window shares; there is no
        // USD column.
        t.Append("<table>\n<tr><th>").Append(Esc(kopf)).Append("</th><th class=\"num\">").Append(T(Text.Zuege)).Append("</th>");
        t.Append("<th class=\"num\">").Append(T(Text.RohTokens)).Append("</th><th class=\"num\">").Append(T(Text.Reasoning)).Append("</th>");
        t.Append("<th class=\"num\">").Append(T(Text.Anteil5h)).Append("</th><th class=\"num\">").Append(T(Text.Anteil7d)).Append("</th></tr>\n");
        foreach (var (etikett, summe) in zeilen)
        {
            t.Append("<tr><td class=\"pname\">").Append(Esc(etikett)).Append("</td><td class=\"num\">").Append(Esc(f.Ganz(summe.Werte.Anzahl))).Append("</td>");
            t.Append("<td class=\"num\">").Append(Esc(f.Ganz(summe.Werte.RohTokens))).Append("</td><td class=\"num\">").Append(Esc(f.Ganz(summe.Werte.Reasoning))).Append("</td>");
            t.Append("<td class=\"num\">").Append(Esc(f.Pp(summe.Anteil5h))).Append("</td><td class=\"num\">").Append(Esc(f.Pp(summe.Anteil7d))).Append("</td></tr>\n");
        }
        // Unlike Tabelle, the unattributed row is dropped when neither share is above zero.
        if (rest is { } r && (r.C5 > 0 || r.C7 > 0))
        {
            t.Append("<tr class=\"rest\"><td>").Append(T(Text.NichtZuordenbar)).Append("</td><td class=\"num\">–</td><td class=\"num\">–</td>");
            t.Append("<td class=\"num\">–</td><td class=\"num\">").Append(Esc(f.Pp(r.C5))).Append("</td><td class=\"num\">").Append(Esc(f.Pp(r.C7))).Append("</td></tr>\n");
        }
        // The not-measured row fills turns, tokens and reasoning, with dashes for the shares.
        if (ohne is { } o)
        {
            t.Append("<tr class=\"rest\"><td>").Append(T(Text.OhneMessung)).Append("</td><td class=\"num\">").Append(Esc(f.Ganz(o.Anzahl))).Append("</td>");
            t.Append("<td class=\"num\">").Append(Esc(f.Ganz(o.RohTokens))).Append("</td><td class=\"num\">").Append(Esc(f.Ganz(o.Reasoning))).Append("</td>");
            t.Append("<td class=\"num\">–</td><td class=\"num\">–</td></tr>\n");
        }
        return t.Append("</table>\n").ToString();
    }

    /// <summary>
    /// Tageschart: SVG, gestapelt nach Modell, letzte 8 Wochen in der Ortszeit. Die ersten sieben
    /// Modelle bekommen eine eigene Reihe, alle weiteren fallen unter «Andere».
    /// </summary>
    private static string Tageschart(ZuordnungsErgebnis claude, Eingabe e, Format f)
    {
        var s = e.Sprache;
        // The calendar date of Jetzt in the display zone anchors the 56-day window.
        var heute = TimeZoneInfo.ConvertTime(e.Jetzt, e.Zeitzone).Date;
        // n runs from 55 down to 0, so tage[0] is today minus 55 days and tage[55] is today:
        // oldest first, left to right.
        var tage = Enumerable.Range(0, 56).Reverse().Select(n => heute.AddDays(-n)).ToList();
        // NachModell order fixes both the series numbers and the legend order.
        var modelle = claude.NachModell().Select(m => m.Schluessel).ToList();
        // Maps day key to series number to USD sum. SortedDictionary makes each stack iterate
        // series in ascending order, so series 1 is drawn at the bottom.
        var jeTag = new Dictionary<string, SortedDictionary<int, double>>(StringComparer.Ordinal);
        // Every Claude item is bucketed, including days outside the window; those buckets are
        // never looked up afterwards.
        foreach (var posten in claude.Posten)
        {
            var tag = new ZeitSchluessel(e.Zeitzone).Tag(posten.Stunde);
            if (!jeTag.TryGetValue(tag, out var stapel)) { stapel = []; jeTag[tag] = stapel; }
            // Series number is model position plus one, capped at 8. Position 0 gives s1, position
            // 6 gives s7, and position 9 gives min(10, 8) = s8. A model not found (IndexOf −1)
            // counts as position 7 and also lands in s8, the "Andere" colour.
            var serie = Math.Min((modelle.IndexOf(posten.Modell) < 0 ? 7 : modelle.IndexOf(posten.Modell)) + 1, 8);
            stapel[serie] = stapel.GetValueOrDefault(serie) + posten.Werte.GegenwertUsd;
        }
        // Buckets are found by yyyy-MM-dd invariant strings; a bucket only appears when
        // ZeitSchluessel.Tag produced the same string for that day.
        var schluessel = tage.Select(d => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)).ToList();
        // Tallest daily total inside the window, or 0 when nothing falls in it. SchoenerWert turns
        // 0 into 1, so the later division by yMax never divides by zero.
        var max = Math.Max(schluessel.Select(k => jeTag.TryGetValue(k, out var reihe) ? reihe.Values.Sum() : 0.0).DefaultIfEmpty(0).Max(), 0);
        var yMax = SchoenerWert(max);
        // Fixed viewBox geometry in SVG units. The plot runs from y = 14 down to 14 + 212 = 226,
        // with a 56-unit left margin for axis labels and 12 on the right.
        const double breite = 940, hoehe = 260, plotT = 14, plotH = hoehe - 48, links = 56, rechts = 12;
        // Slot width is (940 − 56 − 12) / 56 = 872 / 56 ≈ 15.57. Bars are 2 units narrower, about
        // 13.57, with a floor of 3.
        var slot = (breite - links - rechts) / Math.Max(tage.Count, 1);
        var breiteBalken = Math.Max(slot - 2, 3);
        var b = new StringBuilder();
        // Invariant-culture interpolation keeps "." as the decimal point in SVG numbers whatever
        // the machine culture is.
        b.Append(CultureInfo.InvariantCulture, $"<svg viewBox=\"0 0 {breite} {hoehe}\" role=\"img\" aria-label=\"{Esc(TextIn(Text.Tageschart, s))}\">\n");
        // Horizontales Raster, beschriftet in USD.
        foreach (var anteil in new[] { 0.25, 0.5, 0.75, 1.0 })
        {
            // Grid lines sit at 25, 50, 75 and 100 % of yMax; for 0.25 the line is at y = 14 + 212
            // · 0.75 = 173.
            var y = plotT + plotH * (1 - anteil);
            b.Append(CultureInfo.InvariantCulture, $"<line x1=\"{R1(links)}\" y1=\"{R1(y)}\" x2=\"{R1(breite - rechts)}\" y2=\"{R1(y)}\" class=\"grid\"/>");
            b.Append(CultureInfo.InvariantCulture, $"<text x=\"{R1(links - 6)}\" y=\"{R1(y + 4)}\" class=\"tick\" text-anchor=\"end\">{Esc(f.UsdKurz(yMax * anteil))}</text>\n");
        }
        b.Append(CultureInfo.InvariantCulture, $"<line x1=\"{R1(links)}\" y1=\"{R1(plotT + plotH)}\" x2=\"{R1(breite - rechts)}\" y2=\"{R1(plotT + plotH)}\" class=\"axis\"/>\n");
        for (var n = 0; n < tage.Count; n++)
        {
            // Centres the bar inside its slot.
            var x = links + n * slot + (slot - breiteBalken) / 2;
            var unten = plotT + plotH;
            // A day without data gets an empty stack, so its group and tooltip still exist and
            // show $0.00.
            var stapel = jeTag.TryGetValue(schluessel[n], out var gefunden) ? gefunden : new SortedDictionary<int, double>();
            var summe = stapel.Values.Sum();
            // The title child gives the whole bar group a native hover tooltip with date and day
            // total.
            b.Append("<g class=\"bargrp\"><title>").Append(Esc(f.Datum(tage[n]))).Append(" – ").Append(Esc(f.Usd(summe))).Append("</title>");
            foreach (var (serie, wert) in stapel)
            {
                // Zero or negative segments are not drawn, although they are still included in the
                // tooltip total above.
                if (wert <= 0) { continue; }
                {
                    // Heights scale to yMax, which is at least the tallest day total, so no stack
                    // rises above the top grid line. Each segment sits on the previous one because
                    // unten is lowered by its height.
                    var hoeheSegment = plotH * wert / yMax;
                    unten -= hoeheSegment;
                    b.Append(CultureInfo.InvariantCulture, $"<rect x=\"{R1(x)}\" y=\"{R1(unten)}\" width=\"{R1(breiteBalken)}\" height=\"{R1(hoeheSegment)}\" class=\"s{serie}\"/>");
                }
            }
            b.Append("</g>\n");
            // Datumsbeschriftung alle 7 Tage
            if (n % 7 == 0)
            {
                // Date labels go under slots 0, 7, …, 49, counted from the oldest day.
                b.Append(CultureInfo.InvariantCulture, $"<text x=\"{R1(x + breiteBalken / 2)}\" y=\"{R1(hoehe - 12)}\" class=\"tick\" text-anchor=\"middle\">{Esc(f.TagKurz(tage[n]))}</text>\n");
            }
        }
        b.Append("</svg>\n<div class=\"legend\">");
        // The legend names at most seven models, in s1 to s7; "Andere" in s8 is added only when
        // there are more than seven.
        for (var n = 0; n < Math.Min(7, modelle.Count); n++)
        {
            b.Append(CultureInfo.InvariantCulture, $"<span class=\"leg\"><i class=\"s{n + 1}bg\"></i>{Esc(ModellName(modelle[n], s))}</span>");
        }
        if (modelle.Count > 7)
        {
            b.Append("<span class=\"leg\"><i class=\"s8bg\"></i>").Append(Esc(TextIn(Text.Andere, s))).Append("</span>");
        }
        return b.Append("</div>\n").ToString();
    }

    /// <summary>
    /// Wochentag × Stunde (Ortszeit), Blaudeckung nach Gegenwert.
    /// </summary>
    private static string Heatmap(ZuordnungsErgebnis claude, TimeZoneInfo zone, Format f, BerichtSprache s)
    {
        // Weekday rows, each with 24 hour cells, in the display zone.
        var raster = claude.NachWochentagStunde(zone);
        // Largest cell USD, or 0 for an empty grid; it scales every cell's colour.
        var max = Math.Max(raster.SelectMany(z => z).Select(z => z.Werte.GegenwertUsd).DefaultIfEmpty(0).Max(), 0);
        // Row index tag picks namen[tag], so the grid rows are labelled in the Monday-first order
        // of the Wochentage text.
        var namen = TextIn(Text.Wochentage, s).Split(',');
        var b = new StringBuilder("<table class=\"heat\">\n<tr><th></th>");
        for (var h = 0; h < 24; h++)
        {
            b.Append(CultureInfo.InvariantCulture, $"<th class=\"num\">{h}</th>");
        }
        b.Append("</tr>\n");
        for (var tag = 0; tag < raster.Length; tag++)
        {
            b.Append("<tr><th>").Append(Esc(namen[tag])).Append("</th>");
            for (var h = 0; h < 24; h++)
            {
                var feld = raster[tag][h];
                // Opacity is the cell's share of the maximum times 0.9, printed with two decimals.
                // A $6 cell with a $12 maximum gives 0.5 · 0.9 = 0.45; the busiest cell reaches
                // 0.90, and all cells stay transparent when the maximum is 0.
                var deck = max > 0 ? feld.Werte.GegenwertUsd / max : 0;
                b.Append(CultureInfo.InvariantCulture, $"<td style=\"background:rgba(42,120,214,{deck * 0.9:F2})\" ");
                // Native title tooltip with weekday, hour, USD and responses; no script is needed.
                b.Append(CultureInfo.InvariantCulture, $"title=\"{Esc(namen[tag])} {h}:00 – {Esc(f.Usd(feld.Werte.GegenwertUsd))} · {Esc(f.Ganz(feld.Werte.Anzahl))} {Esc(TextIn(Text.Antworten, s))}\"></td>");
            }
            b.Append("</tr>\n");
        }
        return b.Append("</table>\n").ToString();
    }

    /// <summary>
    /// CSV: je Tag, Quelle, Projekt, Modell und Effort eine Zeile, ordinal sortiert; danach je Tag
    /// und Quelle eine Zeile mit der nicht zuordenbaren Messung.
    /// </summary>
    public static string Csv(Eingabe e)
    {
        ArgumentNullException.ThrowIfNull(e);
        var s = e.Sprache;
        // Same replacement names as the HTML, so an anonymised HTML and CSV of one result agree.
        var namen = e.Anonymisieren ? Anonymisierung(e.Ergebnis) : new Dictionary<string, string>();
        var zeitschluessel = new ZeitSchluessel(e.Zeitzone);
        var unbekannt = TextIn(Text.Unbekannt, s);
        // Seventeen columns; each data row and each unattributed row must supply exactly that many
        // fields.
        var spalten = new[] { Text.Datum, Text.Quelle, Text.Projekt, Text.Modell, Text.Effort, Text.Antworten, Text.Input, Text.Output, Text.CacheRead, Text.CacheWrite5m, Text.CacheWrite1h, Text.Reasoning, Text.RohTokens, Text.GegenwertSpalte, Text.Anteil5h, Text.Anteil7d, Text.OhneMessungSpalte };
        var zeilen = new List<string[]>
        {
            spalten.Select(t => TextIn(t, s)).ToArray(),
        };
        var i = CultureInfo.InvariantCulture;
        // Groups by day in the display zone, raw source text, displayed project name, displayed
        // model name and effort. Because project and model enter as display names, keys that
        // display the same land in one row.
        var auswahl = new Dictionary<(string Tag, string Quelle, string Projekt, string Modell, string Effort), VerbrauchsSumme>();
        foreach (var posten in e.Ergebnis.Posten)
        {
            var schluessel = (zeitschluessel.Tag(posten.Stunde), VerbrauchsQuelleText.Roh(posten.Quelle), namen.TryGetValue(posten.Projekt, out var a) ? a : VerbrauchsName.Anzeige(posten.Projekt, unbekannt), VerbrauchsName.Anzeige(posten.Modell, unbekannt), posten.Effort);
            // Each group starts an accumulator with an empty key; Nimm adds the item's values,
            // shares and not-measured tokens.
            if (!auswahl.TryGetValue(schluessel, out var summe)) { summe = new VerbrauchsSumme(""); auswahl[schluessel] = summe; }
            summe.Nimm(posten);
        }
        // Five ordinal sorts in key order make the row order independent of input order and
        // culture.
        foreach (var ((tag, quelle, projekt, modell, effort), summe) in auswahl.OrderBy(x => x.Key.Tag, StringComparer.Ordinal).ThenBy(x => x.Key.Quelle, StringComparer.Ordinal).ThenBy(x => x.Key.Projekt, StringComparer.Ordinal).ThenBy(x => x.Key.Modell, StringComparer.Ordinal).ThenBy(x => x.Key.Effort, StringComparer.Ordinal))
        {
            var w = summe.Werte;
            // All numbers use the invariant culture: counts without grouping, USD with six
            // decimals, shares with four.
            zeilen.Add([tag, quelle, projekt, modell, effort,
                Z(w.Anzahl), Z(w.Input), Z(w.Output), Z(w.CacheRead), Z(w.CacheWrite5m), Z(w.CacheWrite1h), Z(w.Reasoning), Z(w.RohTokens),
                w.GegenwertUsd.ToString("F6", i), summe.Anteil5h.ToString("F4", i), summe.Anteil7d.ToString("F4", i), Z(summe.OhneMessung5h.RohTokens)]);
        }
        // Unattributed shares per day and source. The tuple is a value type, so the changed copy r
        // must be written back.
        var alsRest = new Dictionary<(string Tag, string Quelle), (double C5, double C7)>();
        foreach (var rest in e.Ergebnis.NichtZuordenbar)
        {
            var schl = (zeitschluessel.Tag(rest.Stunde), VerbrauchsQuelleText.Roh(MessReiheInfo.Quelle(rest.Reihe)));
            var r = alsRest.GetValueOrDefault(schl);
            // A series adds to C5 when IstFuenfStunden holds for it, otherwise to C7. Two 5h
            // entries of 1.5 and 2.0 on one day give C5 = 3.5.
            if (MessReiheInfo.IstFuenfStunden(rest.Reihe)) { r.C5 += rest.Prozent; } else { r.C7 += rest.Prozent; }
            alsRest[schl] = r;
        }
        // These rows follow all data rows, sorted by day and then source. The label sits in the
        // project column inside parentheses, and only the two share columns are filled.
        foreach (var ((tag, quelle), (c5, c7)) in alsRest.OrderBy(x => x.Key.Tag, StringComparer.Ordinal).ThenBy(x => x.Key.Quelle, StringComparer.Ordinal))
        {
            zeilen.Add([tag, quelle, "(" + TextIn(Text.NichtZuordenbar, s) + ")", "", "", "", "", "", "", "", "", "", "", "", c5.ToString("F4", i), c7.ToString("F4", i), ""]);
        }
        // Each field passes through CostReport.CsvField; fields are joined by ";" and rows by
        // "\n", with a newline after the last row.
        return string.Join("\n", zeilen.Select(z => string.Join(";", z.Select(CostReport.CsvField)))) + "\n";
    }

    /// <summary>
    /// Plain invariant integer, no thousands grouping, as the CSV needs it.
    /// </summary>
    private static string Z(long n) => n.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Every value inserted into HTML text or attributes goes through this.
    /// </summary>
    internal static string Esc(string t) => CostReport.Escaped(t);

    /// <summary>
    /// Unknown keys get the localized label. Otherwise every "claude-" occurrence is removed and
    /// "&lt;synthetic&gt;" becomes "synthetic", so "claude-x" shows as "x".
    /// </summary>
    internal static string ModellName(string m, BerichtSprache s) =>
        VerbrauchsName.IstUnbekannt(m) ? TextIn(Text.Unbekannt, s) :
        m.Replace("claude-", "", StringComparison.Ordinal).Replace("<synthetic>", "synthetic", StringComparison.Ordinal);

    /// <summary>
    /// One decimal, invariant culture, for SVG coordinates.
    /// </summary>
    private static string R1(double v) => v.ToString("F1", CultureInfo.InvariantCulture);

    /// <summary>Gerundeter Richtwert (1, 2, 2,5, 4, 5 oder 10 ·10ⁿ) für Achsenmaxima.</summary>
    internal static double SchoenerWert(double v)
    {
        // Non-positive, NaN or infinite input yields 1.
        if (v <= 0 || !double.IsFinite(v)) { return 1; }
        // The power of ten at or below v picks the candidate range. For 0.37 it is 0.1, and 0.1,
        // 0.2 and 0.25 are too small, so 0.4 wins. For 730 it is 100, and 500 < 730, so the result
        // is 1000.
        var zehnerpotenz = Math.Pow(10, Math.Floor(Math.Log10(v)));
        foreach (var kandidat in new[] { 1.0, 2, 2.5, 4, 5, 10 })
        {
            if (kandidat * zehnerpotenz >= v) { return kandidat * zehnerpotenz; }
        }
        return 10 * zehnerpotenz;
    }

    /// <summary>Zahlen- und Ortszeit-Darstellung in der gewählten Sprache.</summary>
    internal sealed class Format
    {
        /// <summary>
        /// Language picks separators and date patterns.
        /// </summary>
        private readonly BerichtSprache s;
        /// <summary>
        /// Zone used to convert DateTimeOffset values before formatting.
        /// </summary>
        private readonly TimeZoneInfo zeitzone;

        public Format(BerichtSprache sprache, TimeZoneInfo zeitzone)
        {
            s = sprache;
            this.zeitzone = zeitzone;
        }

        /// <summary>
        /// Apostrophe for German, comma otherwise; the decimal point stays "." in both languages.
        /// </summary>
        private string Tausender => s == BerichtSprache.De ? "'" : ",";
        public string Ganz(long n)
        {
            // The magnitude is taken as decimal, so long.MinValue, whose negation does not fit in
            // long, is still printed.
            var roh = (n < 0 ? -(decimal)n : n).ToString(CultureInfo.InvariantCulture);
            var z = new StringBuilder();
            for (var n2 = 0; n2 < roh.Length; n2++)
            {
                // A separator goes before a digit when the number of digits from it to the end is
                // a multiple of three. 1234567 becomes 1'234'567 in German and 1,234,567 in
                // English.
                if (n2 > 0 && (roh.Length - n2) % 3 == 0)
                {
                    z.Append(Tausender);
                }
                z.Append(roh[n2]);
            }
            return n < 0 ? "-" + z : z.ToString();
        }

        public string Usd(double v)
        {
            // Rounds the absolute value to whole cents, away from zero, then prints grouped
            // dollars and two cent digits. 1234.5 becomes 123450 cents, shown as "$1'234.50" in
            // German; the sign goes before the dollar sign.
            var cent = (long)Math.Round(Math.Abs(v) * 100, MidpointRounding.AwayFromZero);
            return (v < 0 ? "-" : "") + "$" + Ganz(cent / 100) + "." + (cent % 100).ToString("00", CultureInfo.InvariantCulture);
        }

        /// <summary>Achsenwerte: unter 10 mit zwei Nachkommastellen, sonst ganzzahlig.</summary>
        public string UsdKurz(double v) => v is >= 10 or 0
            ? "$" + Ganz((long)Math.Round(v, MidpointRounding.AwayFromZero))
            : "$" + v.ToString("F2", CultureInfo.InvariantCulture);

        /// <summary>
        /// Compact form for cards. 1_234_567 becomes "1.2 Mio" or "1.2 M", and 12_400 becomes "12
        /// k". Values under 1000, negatives included, fall through to Ganz.
        /// </summary>
        public string Tokens(long n)
        {
            var wert = (double)n;
            var (einheitMilliarde, einheitMillion) = s == BerichtSprache.De ? ("Mrd", "Mio") : ("B", "M");
            return wert >= 1e9 ? (wert / 1e9).ToString("F2", CultureInfo.InvariantCulture) + " " + einheitMilliarde :
                wert >= 1e6 ? (wert / 1e6).ToString("F1", CultureInfo.InvariantCulture) + " " + einheitMillion :
                wert >= 1_000 ? (wert / 1_000).ToString("F0", CultureInfo.InvariantCulture) + " k" :
                Ganz(n);
        }

        /// <summary>
        /// Percentage points with one decimal in the invariant culture.
        /// </summary>
        public string Pp(double v) => v.ToString("F1", CultureInfo.InvariantCulture);

        public string Datum(DateTimeOffset d)
        {
            // Converts into the display zone before taking the calendar date.
            var ort = Lokal(d);
            return ort.ToString(s == BerichtSprache.De ? "dd.MM.yyyy" : "yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Formats the value as given, without zone conversion; chart days are already local dates.
        /// </summary>
        public string Datum(DateTime d) => d.ToString(s == BerichtSprache.De ? "dd.MM.yyyy" : "yyyy-MM-dd", CultureInfo.InvariantCulture);

        public string DatumZeit(DateTimeOffset d)
        {
            // Local wall-clock time in 24-hour form.
            var ort = Lokal(d);
            return ort.ToString(s == BerichtSprache.De ? "dd.MM.yyyy HH:mm" : "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Short axis label: "dd.MM." in German, "MM-dd" otherwise.
        /// </summary>
        public string TagKurz(DateTime d) => d.ToString(s == BerichtSprache.De ? "dd.MM." : "MM-dd", CultureInfo.InvariantCulture);

        /// <summary>
        /// ConvertTime shifts to the display zone, then .DateTime drops the offset so formatting
        /// shows local wall-clock values.
        /// </summary>
        private DateTime Lokal(DateTimeOffset d) => TimeZoneInfo.ConvertTime(d, zeitzone).DateTime;
    }

    /// <summary>Eingabe der Berichterstellung: Ergebnis der Zuordnung plus Stand, Zeitzone, Sprache.</summary>
    /// <param name="Jetzt">Stand des Berichts (Aufrufer-Uhr).</param>
    /// <param name="Anonymisieren">Projektnamen durch «AI Project N» ersetzen.</param>
    /// <param name="RueckwirkendAb">Im Kopf als «Rückwirkend gefunden ab»; <see langword="null"/> blendet die Angabe aus.</param>
    /// <param name="GesichertSeit">Im Kopf als «Gesichert seit»; <see langword="null"/> blendet die Angabe aus.</param>
    public sealed record Eingabe(
        ZuordnungsErgebnis Ergebnis,
        DateTimeOffset Jetzt,
        TimeZoneInfo Zeitzone,
        BerichtSprache Sprache = BerichtSprache.De,
        bool Anonymisieren = false,
        DateTimeOffset? RueckwirkendAb = null,
        DateTimeOffset? GesichertSeit = null);
}
