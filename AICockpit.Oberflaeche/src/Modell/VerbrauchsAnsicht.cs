using AICockpit.Core.Verbrauch;

namespace AICockpit.Oberflaeche.Modell;

/// <summary>
/// Bereitet den Verbrauchsbestand einer Quelle für die Verbrauchsseite auf: Filter auf Quelle und
/// Zeitraum, Projektzeilen, Säulen und Heatmap. Anonymisierung der Projektnamen läuft hier.
/// </summary>
public sealed class VerbrauchsAnsicht
{
    /// <summary>Höchstzahl eigener Reihen in den Säulen; der Rest wird zu <see cref="Andere"/> verdichtet.</summary>
    public const int MaxReihen = 6;

    /// <summary>Reservierte Reihenkennung für den Verdichtungsrest.</summary>
    public const string Andere = "\u0001andere";

    /// <summary>
    /// Holds the pseudonyms when anonymising, otherwise an empty map, so Name then falls back to
    /// the display form.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string> _namen;
    private readonly TimeZoneInfo _zone;
    private readonly DateTimeOffset _jetzt;

    public VerbrauchsAnsicht(ZuordnungsErgebnis voll, Zeitraum zeitraum, Quellen quelle,
        bool anonymisieren, DateTimeOffset jetzt, TimeZoneInfo zone)
    {
        ArgumentNullException.ThrowIfNull(voll);
        Zeitraum = zeitraum;
        Quelle = quelle;
        _zone = zone;
        _jetzt = jetzt;
        // The equivalent value is used only for Claude and only when the full result is weighted
        // by equivalent; every other case counts raw tokens.
        NachGegenwert = voll.Gewicht == Gewicht.Gegenwert && quelle == Quellen.Claude;
        var nurQuelle = voll.Nur(Kern(quelle));
        Ergebnis = nurQuelle.Gefiltert(zeitraum, jetzt, zone);
        // The pseudonyms are derived from the source-only set before the period filter, so a
        // project keeps the same anonymous name when the period changes.
        _namen = anonymisieren ? VerbrauchsBericht.Anonymisierung(nurQuelle) : new Dictionary<string, string>();
    }

    /// <summary>Der Zeitraum der Seite.</summary>
    public Zeitraum Zeitraum { get; }

    /// <summary>Die gewählte Quelle der Seite.</summary>
    public Quellen Quelle { get; }

    /// <summary>Ja, wenn die Werte als Gegenwert statt als Roh-Tokens gezählt werden.</summary>
    public bool NachGegenwert { get; }

    /// <summary>Der auf Quelle und Zeitraum gefilterte Bestand der Seite.</summary>
    public ZuordnungsErgebnis Ergebnis { get; }

    /// <summary>Die Kernquelle zu einer Quelle der Seite.</summary>
    public static VerbrauchsQuelle Kern(Quellen q) =>
        q == Quellen.Claude ? VerbrauchsQuelle.Claude : VerbrauchsQuelle.Codex;

    /// <summary>Anzeigename eines Projektschlüssels (Anonymisierung genau hier).</summary>
    public string Name(string projekt) => _namen.TryGetValue(projekt, out var a) ? a : Anzeige(projekt);

    /// <summary>Anzeigeform eines Namens.</summary>
    public static string Anzeige(string name) =>
        VerbrauchsName.Anzeige(name, Texte.VerbrauchUnbekannt);

    /// <summary>Der gewählte Zählwert eines Postens: Gegenwert oder Roh-Tokens.</summary>
    private double Wert(VerbrauchsWerte w) => NachGegenwert ? w.GegenwertUsd : w.RohTokens;

    /// <summary>Die Gesamtsumme des gefilterten Bestands.</summary>
    public VerbrauchsSumme Summe => Ergebnis.Summe;

    /// <summary>Ist der gewählte Umfang der gewählten Quelle <b>leer</b>?</summary>
    public bool IstLeer => Ergebnis.Posten.Count == 0 && Ergebnis.NichtZuordenbar.Count == 0;

    private MessReihe Reihe5h => Quelle == Quellen.Claude ? MessReihe.Claude5h : MessReihe.Codex5h;

    private MessReihe Reihe7d => Quelle == Quellen.Claude ? MessReihe.Claude7d : MessReihe.Codex7d;

    /// <summary>
    /// Die Zeilen des Projektbands: je Projekt eine Zeile mit Modellmix und Anteilen am 5h- und 7d-Limit,
    /// dazu die Zeilen „ohne Messung" und „nicht zuordenbar", sofern vorhanden.
    /// </summary>
    public IReadOnlyList<Zeile> Zeilen()
    {
        var mix = new Dictionary<string, Dictionary<string, double>>(StringComparer.Ordinal);
        foreach (var p in Ergebnis.Posten)
        {
            if (!mix.TryGetValue(p.Projekt, out var m)) mix[p.Projekt] = m = new(StringComparer.Ordinal);
            // Model values are summed by the counting value chosen for the page, so the mix
            // follows NachGegenwert while the row still reports raw tokens and value.
            m[p.Modell] = m.GetValueOrDefault(p.Modell) + Wert(p.Werte);
        }
        var zeilen = Ergebnis.NachProjekt().Select(s =>
        {
            // A project with no items in the mix gets an empty model list, and with a total of
            // zero every share is 0 so there is no division by zero.
            var modelle = mix.GetValueOrDefault(s.Schluessel) ?? new Dictionary<string, double>();
            var gesamt = modelle.Values.Sum();
            // Example: 30 and 10 units for two models give shares of 0.75 and 0.25.
            var anteile = modelle.Select(kv => new ModellAnteil(Anzeige(kv.Key),
                    gesamt > 0 ? kv.Value / gesamt : 0))
                .OrderByDescending(a => a.Anteil).ThenBy(a => a.Modell, StringComparer.Ordinal).ToList();
            return new Zeile($"p:{s.Schluessel}", Zeilenart.Projekt, Name(s.Schluessel),
                s.Werte.RohTokens, s.Werte.GegenwertUsd,
                s.Werte.RohTokens > s.OhneMessung5h.RohTokens ? s.Anteil5h : null,
                s.Werte.RohTokens > s.OhneMessung7d.RohTokens ? s.Anteil7d : null,
                anteile);
        }).ToList();
        // Unmeasured usage is shown as one extra row without a name or model mix; it is added only
        // when it holds tokens.
        var ohne = Summe.OhneMessung5h;
        if (ohne.RohTokens > 0)
        {
            zeilen.Add(new Zeile("ohneMessung", Zeilenart.OhneMessung, "", ohne.RohTokens, ohne.GegenwertUsd,
                null, null, Array.Empty<ModellAnteil>()));
        }
        var nicht5h = Ergebnis.NichtZuordenbarSumme(Reihe5h);
        var nicht7d = Ergebnis.NichtZuordenbarSumme(Reihe7d);
        if (nicht5h > 0 || nicht7d > 0)
        {
            // The unassignable row carries only limit shares, with tokens and value at zero; a
            // share that is not positive stays null so that column stays empty.
            zeilen.Add(new Zeile("nichtZuordenbar", Zeilenart.NichtZuordenbar, "", 0, 0,
                nicht5h > 0 ? nicht5h : null, nicht7d > 0 ? nicht7d : null, Array.Empty<ModellAnteil>()));
        }
        return zeilen;
    }

    /// <summary>Stundenserie je Projekt.</summary>
    public IReadOnlyList<Balken> StundenBalken()
        => Stapel(p => p.Beginn, p => Name(p.Projekt));

    /// <summary>Tagesserie je verwendetem <b>Modell</b>.</summary>
    public IReadOnlyList<Balken> TagesBalken()
        => Stapel(p => Ortszeit.MitternachtVon(p.Beginn, _zone), p => Anzeige(p.Modell));

    private List<Balken> Stapel(Func<VerbrauchsPosten, DateTimeOffset> schluessel, Func<VerbrauchsPosten, string> reihe)
    {
        var summe = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var p in Ergebnis.Posten)
            summe[reihe(p)] = summe.GetValueOrDefault(reihe(p)) + Wert(p.Werte);
        // Ties in the total are broken by ordinal name so the chosen top series stay stable from
        // one build to the next.
        var obere = summe.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.Ordinal)
            .Take(MaxReihen).Select(kv => kv.Key).ToHashSet(StringComparer.Ordinal);
        var zellen = new SortedDictionary<DateTimeOffset, SortedDictionary<string, double>>();
        foreach (var p in Ergebnis.Posten)
        {
            var r = reihe(p);
            var k = schluessel(p);
            if (!zellen.TryGetValue(k, out var zeile)) zellen[k] = zeile = new SortedDictionary<string, double>(StringComparer.Ordinal);
            // Only the MaxReihen series with the largest totals keep their own name; all others
            // are summed under Andere in the same cell, so one time slot holds at most seven
            // series.
            var name = obere.Contains(r) ? r : Andere;
            zeile[name] = zeile.GetValueOrDefault(name) + Wert(p.Werte);
        }
        // Cells with a value of zero or less are left out; SortedDictionary keeps time order and,
        // within a time, ordinal series order.
        return zellen.SelectMany(z => z.Value.Where(kv => kv.Value > 0)
            .Select(kv => new Balken(z.Key, kv.Key, kv.Value))).ToList();
    }

    /// <summary>Säulenraster mit fester Zeitachse: Stunden des heutigen Tages oder Tage des Zeitraums.
    /// Jeder Slot besteht, auch ohne Posten.</summary>
    public Saeulenraster Saeulen(IEnumerable<Balken> balken)
    {
        ArgumentNullException.ThrowIfNull(balken);
        var stunden = Zeitraum == Zeitraum.Heute;
        var heute = Ortszeit.Lokal(_jetzt, _zone).Date;
        // In day mode the axis starts at the local date of the period start; a period without a
        // start uses the current date.
        var startTag = stunden
            ? heute
            : Ortszeit.Lokal(ZeitraumInfo.Beginn(Zeitraum, _jetzt, _zone) ?? _jetzt, _zone).Date;
        // Year to date gets one slot per day from 1 January through today. Other periods without a
        // fixed length fall back to 30 day slots, so a longer period shows only its first 30 days
        // and later bars are dropped as outside the window.
        var anzahl = stunden ? 24 : ZeitraumInfo.Tage(Zeitraum)
            ?? (Zeitraum == Zeitraum.JahrBisher ? (heute - startTag).Days + 1 : 30); // ohne feste Länge: 30 Tage
        var slots = new Dictionary<string, double>[anzahl];
        for (var i = 0; i < anzahl; i++) slots[i] = new(StringComparer.Ordinal);
        foreach (var b in balken)
        {
            var z = Ortszeit.Lokal(b.Zeit, _zone);
            // In hour mode only bars from today's local date count; a bar from another day gets
            // index -1 and is skipped, so yesterday's 14:00 does not land in today's 14:00 slot.
            var i = stunden ? (z.Date == heute ? z.Hour : -1) : (z.Date - startTag).Days;
            if (i < 0 || i >= anzahl) continue; // jenseits des Fensters
            slots[i][b.Serie] = slots[i].GetValueOrDefault(b.Serie) + b.Wert;
        }
        return new Saeulenraster(anzahl, startTag, slots);
    }

    /// <summary>Die Reihen in Anzeigereihenfolge: nach Summe absteigend, der Rest <see cref="Andere"/> zuletzt.</summary>
    public static IReadOnlyList<string> Reihen(IEnumerable<Balken> balken)
    {
        var summe = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var b in balken) summe[b.Serie] = summe.GetValueOrDefault(b.Serie) + b.Wert;
        // Andere always sorts last whatever its total; the other series follow by descending
        // total, then by ordinal name.
        return summe.OrderBy(kv => kv.Key == Andere ? 1 : 0)
            .ThenByDescending(kv => kv.Value)
            .ThenBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => kv.Key).ToList();
    }

    /// <summary>Anzeigename einer Reihe; der Verdichtungsrest heißt „andere".</summary>
    public static string SerienName(string serie) => serie == Andere ? Texte.VerbrauchAndere : serie;

    /// <summary>Heatmap Wochentag × Stunde über den gewählten Zählwert.</summary>
    public IReadOnlyList<Feld> Heatmap()
    {
        var summen = Ergebnis.NachWochentagStunde(_zone);
        var felder = new List<Feld>(7 * 24);
        // All 7 × 24 fields are always produced, so the heatmap also shows empty hours.
        for (var tag = 0; tag < 7; tag++)
            for (var stunde = 0; stunde < 24; stunde++)
                felder.Add(new Feld(tag, stunde, Wert(summen[tag][stunde].Werte)));
        return felder;
    }

    /// <summary>Kurzname eines Modells ohne das Präfix „claude-".</summary>
    public static string Kurz(string modell) => modell.StartsWith("claude-", StringComparison.Ordinal)
        ? modell["claude-".Length..] : modell;

    /// <summary>Anteil eines Modells am Verbrauch eines Projekts.</summary>
    public sealed record ModellAnteil(string Modell, double Anteil);

    /// <summary>Eine Zeile des Projektbands.</summary>
    public sealed record Zeile(string Id, Zeilenart Art, string Name, long RohTokens, double Gegenwert,
        double? Anteil5h, double? Anteil7d, IReadOnlyList<ModellAnteil> Modellmix);

    /// <summary>Ein Balkenstück: Zeit × Serie × Wert.</summary>
    public sealed record Balken(DateTimeOffset Zeit, string Serie, double Wert);

    /// <summary>Ein Wochentag×Stunde-Feld der Heatmap.</summary>
    public sealed record Feld(int Wochentag, int Stunde, double Wert);

    /// <summary>Säulenraster: Zahl der Slots, erster Tag und je Slot die Werte je Reihe.</summary>
    public sealed record Saeulenraster(int Anzahl, DateTime StartTag, IReadOnlyList<IReadOnlyDictionary<string, double>> JeSlot);

    /// <summary>Die wählbaren Quellen der Seite.</summary>
    public enum Quellen { Claude, Codex }

    public enum Zeilenart { Projekt, OhneMessung, NichtZuordenbar }
}
