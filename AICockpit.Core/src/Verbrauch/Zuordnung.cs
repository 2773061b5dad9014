namespace AICockpit.Core.Verbrauch;

/// <summary>
/// Multiscale Zuordnung: jede Stunde → Anteil an der Messung.
///
/// Gewichtung nach <see cref="Gewicht"/>:
///   - <c>Gegenwert</c> (Default): Anteil ∝ Gegenwert in USD;
///     Modelle ohne Preis bleiben außen vor. Ist das Fenster gemessen, aber
///     kein Posten mit Preis geflossen, fällt die Zuordnung auf Rohtokens
///     zurück.
///   - <c>RohTokens</c>: Anteil ∝ Roh-Tokens.
/// Die gemessene <b>Delta</b> ist immer ungewichtet (Prozentpunkte).
///
/// Der Gesamt-Neuanteil je Fenster-Typ ist exakt das Messdelta.
/// Intervalle des Fensters ohne Stunden bleiben als Restposten erhalten.
/// </summary>
public static class Zuordnung
{
    /// <summary>Cap für ResetsAt-Drift + Netzwerk-Jitter.</summary>
    public static readonly TimeSpan ResetVerschiebung = TimeSpan.FromSeconds(60);

    /// <summary>Rauschschwelle, in Prozentpunkten.</summary>
    public const double Rauschen = 0.5;

    internal const int LaengsteSpanne = 169;      // Obergrenze der Stundenspanne eines Intervalls

    /// <summary>
    /// Ein kausaler Schritt von <paramref name="basis"/> zu <paramref name="p"/>.
    /// <paramref name="fenster"/> ist die volle Fensterlänge (5 h oder 7 d):
    /// nach einem Reset beginnt das Intervall frühestens bei <c>ResetsAt − fenster</c>.
    /// <c>null</c>, wenn der Punkt nicht nach der Basis liegt.
    /// </summary>
    public static MessIntervall? Schritt(Messpunkt? basis, Messpunkt p, TimeSpan fenster)
    {
        // Without a basis there is nothing to compare to; the first point only becomes the
        // reference with a delta of 0.
        if (basis is not { } a)
            return new MessIntervall(p.Zeit, p.Zeit, 0, Reset: false);   // erster Punkt: Referenz, kein Delta
        // Points at or before the basis are skipped and the basis stays unchanged, so duplicates
        // and out-of-order points add nothing.
        if (p.Zeit <= a.Zeit)
            return null;                                               // Paar überspringen

        // Signale für einen Wechsel des Fensters, in Priorität:
        // 1. ResetsAt springt um mehr als die erlaubte Drift nach vorn: neues Fenster.
        // 2. Die Messzeit hat das ResetsAt der Basis erreicht: neues Fenster.
        // 3. Beide Punkte tragen ResetsAt, sonst kein Signal: derselbe Block.
        // 4. Prozent-Fallback für Punkte ohne ResetsAt.
        bool reset = false;
        // A forward jump of ResetsAt beyond ResetVerschiebung counts as a reset; smaller shifts
        // are drift or jitter and keep the block.
        if (a.ResetsAt is { } ra && p.ResetsAt is { } rp && (rp - ra) > ResetVerschiebung) reset = true;
        else if (a.ResetsAt is { } rb && p.Zeit >= rb) reset = true;
        else if (a.ResetsAt is not null && p.ResetsAt is not null) { /* derselbe Block */ }
        else if (p.Prozent < a.Prozent - Rauschen) reset = true;

        // After a reset the reading counts from zero, so the whole new percentage is the delta;
        // otherwise a drop inside the same block counts as 0, never as a credit. Example: 40 → 12
        // with reset gives 12, 40 → 38 without reset gives 0.
        double delta = reset ? p.Prozent : Math.Max(0, p.Prozent - a.Prozent);
        // The interval never reaches back further than one window before the new point, so a long
        // gap is not spread over hours that cannot belong to the measured window.
        var von = Max(a.Zeit, p.Zeit - fenster);
        // After a reset the new window began no earlier than ResetsAt minus the window length;
        // usage before that belongs to the old block.
        if (reset && p.ResetsAt is { } resetZeit)
            von = Max(von, resetZeit - fenster);
        // Min keeps Von at or before Bis even if ResetsAt minus the window lies after the
        // measurement time.
        return new MessIntervall(Min(von, p.Zeit), p.Zeit, delta, reset);
    }

    /// <summary>
    /// Kausale Zusammenfassung einer Punktefolge in Stunden: aufeinanderfolgende
    /// Punkte werden jeweils gegen die letzte gültige Basis ausgewertet, und
    /// Intervalle mit gleichem Schlüssel (Reihe, von/bis-Stunde, Ziel) werden
    /// in eine Zeile summiert.
    /// </summary>
    public static (List<MessZeile> Zeilen, Messpunkt? Basis) MessZeilen(
        IEnumerable<Messpunkt> punkte, MessReihe reihe, Messpunkt? stand,
        MessZiel? ziel = null)
    {
        var basis = stand;
        var zeilen = new List<MessZeile>();
        var position = new Dictionary<MessSchluessel, int>();

        // Sorting by time is required because each step is evaluated causally against the previous
        // valid point.
        foreach (var p in punkte.OrderBy(x => x.Zeit))
        {
            if (Schritt(basis, p, MessReiheInfo.FensterLaenge(reihe)) is not { } r) continue;
            // The basis only advances on accepted points; the returned basis lets the next call
            // continue from here.
            basis = p;
            var s = new MessSchluessel(reihe, UtcStunde.Index(r.Von), UtcStunde.Index(r.Bis), ziel);
            if (position.TryGetValue(s, out var i))
            {
                var z = zeilen[i];
                z.Delta += r.Delta;
                z.Resets += r.Reset ? 1 : 0;
                z.Punkte += 1;
                z.Stand = p.Prozent;
            }
            else
            {
                position[s] = zeilen.Count;
                // The last field starts at 0 here and is never changed in this method.
                zeilen.Add(new MessZeile(s, r.Delta, r.Reset ? 1 : 0, 1, p.Prozent, 0));
            }
        }
        return (zeilen, basis);
    }

    /// <summary>Gewicht eines Postens für die gewählte Gewichtung (Negativwerte → 0).</summary>
    internal static double GewichtVon(VerbrauchsWerte w, Gewicht g) => g switch
    {
        Gewicht.Gegenwert => Math.Max(0, w.GegenwertUsd),
        _ => Math.Max(0, w.RohTokens),                   // RohTokens
    };

    private static DateTimeOffset Max(DateTimeOffset a, DateTimeOffset b) => a > b ? a : b;
    private static DateTimeOffset Min(DateTimeOffset a, DateTimeOffset b) => a < b ? a : b;

    /// <summary>
    /// Das Zuordnungs-Ergebnis: jede Stunde → ihr abgerechneter Anteil je
    /// Messreihe. Gewichtung zur Bildung:
    ///   - <c>Gegenwert</c> (Default): Anteil_Messung(h,k) = w_k(h) / W_k(messung),
    ///     w = Gegenwert (Modelle ohne Preis bleiben außen vor); ist die
    ///     Messung gemessen, kein Posten aber gewichtbar, fällt die Zuordnung auf
    ///     roh_tokens zurück.
    ///   - <c>RohTokens</c>: w_k(h) = roh_tokens(h,k).
    /// Hat die Messung keine passenden Stunden und das Delta ist positiv, entsteht
    /// ein Restposten statt eines Guthabens.
    /// </summary>
    public static ZuordnungsErgebnis Berechne(
        IEnumerable<StundenZeile> stunden,
        IEnumerable<MessZeile> messungen,
        Gewicht gewicht = Gewicht.Gegenwert)
    {
        ArgumentNullException.ThrowIfNull(stunden);
        ArgumentNullException.ThrowIfNull(messungen);

        var posten = new List<VerbrauchsPosten>();
        var nachSchluessel = new Dictionary<StundenSchluessel, int>();
        var nachStunde = new Dictionary<(VerbrauchsQuelle, int), List<int>>();

        // Creates an item on first use and indexes it by source and hour, so measurements can find
        // all items of an hour.
        int IndexFuer(StundenSchluessel s)
        {
            if (nachSchluessel.TryGetValue(s, out var i)) return i;
            i = posten.Count;
            posten.Add(new VerbrauchsPosten(s, new VerbrauchsWerte()));
            nachSchluessel[s] = i;
            if (!nachStunde.TryGetValue((s.Quelle, s.Stunde), out var liste))
            {
                liste = new List<int>();
                nachStunde[(s.Quelle, s.Stunde)] = liste;
            }
            liste.Add(i);
            return i;
        }

        // Hour rows with the same key are summed into one item, so every key appears only once in
        // the item list.
        foreach (var s in stunden)
        {
            var i = IndexFuer(s.Schluessel);
            posten[i].Werte += s.Werte;
        }

        void Schreibe(int i, MessReihe reihe, double anteil)
        {
            if (MessReiheInfo.IstFuenfStunden(reihe)) { posten[i].Anteil5h += anteil; posten[i].Gemessen5h = true; }
            else { posten[i].Anteil7d += anteil; posten[i].Gemessen7d = true; }
        }

        var nichtZuordenbar = new List<MessRest>();
        foreach (var m in messungen)
        {
            var reihe = m.Schluessel.Reihe;
            var quelle = MessReiheInfo.Quelle(reihe);
            // Bis is clamped to at most LaengsteSpanne hours after Von and never below Von, so a
            // broken interval cannot loop over an unbounded range and the span is at least one
            // hour.
            int von = m.Schluessel.Von, bis = Math.Max(von, Math.Min(m.Schluessel.Bis, von + LaengsteSpanne));

            if (m.Schluessel.Ziel is { } ziel)
            {
                // A measurement with a target goes entirely to the hour of Bis for that project,
                // model and effort, without weighting.
                var s = new StundenSchluessel(m.Schluessel.Bis, quelle, ziel.Projekt, ziel.Modell, ziel.Effort);
                Schreibe(IndexFuer(s), reihe, m.Delta);
                continue;
            }

            // Anteile ∝ Gewicht je Stunde (Gegenwert bzw. Rohtokens),
            // Summe = Delta. Negative Gewichte würden das Normieren brechen:
            // sie werden auf 0 gezwungen (k trägt nur positiv bei).
            var postennummern = new List<int>();
            for (int h = von; h <= bis; h++)
                if (nachStunde.TryGetValue((quelle, h), out var l)) postennummern.AddRange(l);

            // Every hour in the span is marked as measured, even when the delta is 0 or it gets no
            // share.
            foreach (var i in postennummern)
                Schreibe(i, reihe, 0d);
            // Zero deltas only set the measured flag; there is nothing to distribute.
            if (m.Delta <= 0) continue;

            var gewichte = postennummern.Select(i => GewichtVon(posten[i].Werte, gewicht)).ToList();
            double summe = gewichte.Sum();
            // If no hour has a positive value in USD, raw tokens are used instead, so a measured
            // delta is not lost just because models have no price.
            if (summe <= 0d && gewicht != Gewicht.RohTokens)   // Fallback auf Rohtokens
            {
                gewichte = postennummern.Select(i => GewichtVon(posten[i].Werte, Gewicht.RohTokens)).ToList();
                summe = gewichte.Sum();
            }
            if (summe > 0d)
            {
                // Shares are proportional to weight and sum to the delta. Example: delta 6,
                // weights 1 and 2 give 2 and 4.
                for (int n = 0; n < postennummern.Count; n++)
                    if (gewichte[n] > 0)
                        Schreibe(postennummern[n], reihe, m.Delta * gewichte[n] / summe);
            }
            else
            {
                // Keine gewichtbaren Stunden im Fenster: das Delta wird
                // gleichmäßig als Restposten auf die Stunden der Spanne verteilt.
                int spanne = bis - von + 1;
                // Example: delta 3 over span 10..12 gives three leftover items of 1 each.
                for (int s = von; s <= bis; s++)
                    nichtZuordenbar.Add(new MessRest(s, reihe, m.Delta / spanne));
            }
        }

        return new ZuordnungsErgebnis(posten, nichtZuordenbar, gewicht);
    }
}

/// <summary>
/// Stunden-Posten samt nicht zuordenbarer Restposten; alle Sichten (Filter,
/// Gruppierungen) arbeiten auf derselben Posten-Liste.
/// </summary>
public sealed class ZuordnungsErgebnis
{
    public ZuordnungsErgebnis(
        IReadOnlyList<VerbrauchsPosten> posten,
        IReadOnlyList<MessRest> nichtZuordenbar,
        Gewicht gewicht = Gewicht.Gegenwert)
    {
        Posten = posten;
        NichtZuordenbar = nichtZuordenbar;
        Gewicht = gewicht;
    }

    public ZuordnungsErgebnis(Gewicht gewicht = Gewicht.Gegenwert)
        : this(Array.Empty<VerbrauchsPosten>(), Array.Empty<MessRest>(), gewicht) { }

    public IReadOnlyList<VerbrauchsPosten> Posten { get; }
    public IReadOnlyList<MessRest> NichtZuordenbar { get; }
    public Gewicht Gewicht { get; }

    /// <summary>
    /// Grenzen werden auf volle Stunden <b>aufwärts</b> gerundet; die Stunde,
    /// die genau in <paramref name="ab"/> beginnt, ist inkludiert. Die Stunde ab
    /// <paramref name="bis"/> ist exkludiert.
    /// </summary>
    public ZuordnungsErgebnis Gefiltert(DateTimeOffset? ab, DateTimeOffset? bis = null)
    {
        // Adding 3599 seconds rounds up to the next full hour; a time exactly on the hour stays at
        // that hour.
        int a = ab is { } a0 ? UtcStunde.Index(a0.AddSeconds(3599)) : int.MinValue;
        // Without a bound, int.MinValue and int.MaxValue let every hour through.
        int b = bis is { } b0 ? UtcStunde.Index(b0.AddSeconds(3599)) : int.MaxValue;
        return new ZuordnungsErgebnis(
            Posten.Where(p => p.Stunde >= a && p.Stunde < b).ToList(),
            NichtZuordenbar.Where(r => r.Stunde >= a && r.Stunde < b).ToList(),
            Gewicht);
    }

    /// <summary>Alles ab dem Beginn des <see cref="Zeitraum"/>, ohne Obergrenze.</summary>
    public ZuordnungsErgebnis Gefiltert(Zeitraum zeitraum, DateTimeOffset jetzt, TimeZoneInfo zone)
        => Gefiltert(ZeitraumInfo.Beginn(zeitraum, jetzt, zone));

    public ZuordnungsErgebnis Nur(VerbrauchsQuelle quelle) => new(
        Posten.Where(p => p.Quelle == quelle).ToList(),
        NichtZuordenbar.Where(r => MessReiheInfo.Quelle(r.Reihe) == quelle).ToList(),
        Gewicht);

    /// <summary>Summe aller Posten.</summary>
    public VerbrauchsSumme Summe
    {
        get
        {
            // The empty key marks the total over all items.
            var summe = new VerbrauchsSumme("");
            foreach (var p in Posten) summe.Nimm(p);
            return summe;
        }
    }

    /// <summary>Prozentanteile ohne Stundenziel, die in diesem Bereich nicht verteilbar sind.</summary>
    public double NichtZuordenbarSumme(MessReihe reihe)
        => NichtZuordenbar.Where(r => r.Reihe == reihe).Sum(r => r.Prozent);

    /// <summary>
    /// Gruppiert die Posten nach dem gegebenen Schlüssel, absteigend nach Gegenwert,
    /// dann nach Roh-Tokens, dann ordinal nach Schlüssel.
    /// </summary>
    public IReadOnlyList<VerbrauchsSumme> Gruppiert(Func<VerbrauchsPosten, string> schluessel)
    {
        ArgumentNullException.ThrowIfNull(schluessel);
        var gruppen = new Dictionary<string, VerbrauchsSumme>(StringComparer.Ordinal);
        foreach (var p in Posten)
        {
            var k = schluessel(p);
            if (!gruppen.TryGetValue(k, out var gruppe)) gruppen[k] = gruppe = new VerbrauchsSumme(k);
            gruppe.Nimm(p);
        }
        // Ties in USD value are broken by raw tokens and then ordinally by key, so the order is
        // deterministic.
        return gruppen.Values.OrderByDescending(g => g.Werte.GegenwertUsd)
            .ThenByDescending(g => g.Werte.RohTokens).ThenBy(g => g.Schluessel, StringComparer.Ordinal).ToList();
    }

    public IReadOnlyList<VerbrauchsSumme> NachProjekt() => Gruppiert(p => p.Projekt);
    public IReadOnlyList<VerbrauchsSumme> NachModell() => Gruppiert(p => p.Modell);
    public IReadOnlyList<VerbrauchsSumme> NachEffort() => Gruppiert(p => p.Effort);

    /// <summary>Verbrauch je einzelner UTC-Stunde, ordinal nach Stundentext sortiert.</summary>
    public IReadOnlyList<VerbrauchsSumme> NachStunde()
        => Gruppiert(p => UtcStunde.Text(p.Stunde)).OrderBy(s => s.Schluessel, StringComparer.Ordinal).ToList();

    /// <summary>Tagessummen nach lokalem Kalendertag. Schlüssel „yyyy-MM-dd".</summary>
    public IReadOnlyList<VerbrauchsSumme> NachTag(TimeZoneInfo zone)
    {
        var z = new ZeitSchluessel(zone);
        return Gruppiert(p => z.Tag(p.Stunde)).OrderBy(s => s.Schluessel, StringComparer.Ordinal).ToList();
    }

    /// <summary>Wochensummen (ISO 8601) nach lokalem Kalendertag. Schlüssel „YYYY-Www".</summary>
    public IReadOnlyList<VerbrauchsSumme> NachWoche(TimeZoneInfo zone)
    {
        var z = new ZeitSchluessel(zone);
        return Gruppiert(p => z.Woche(p.Stunde)).OrderBy(s => s.Schluessel, StringComparer.Ordinal).ToList();
    }

    /// <summary>Monatssummen nach lokalem Kalendertag. Schlüssel „YYYY-MM".</summary>
    public IReadOnlyList<VerbrauchsSumme> NachMonat(TimeZoneInfo zone)
    {
        var z = new ZeitSchluessel(zone);
        return Gruppiert(p => z.Monat(p.Stunde)).OrderBy(s => s.Schluessel, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Heatmap: Werte je lokalem Wochentag (0 = Montag) und lokaler Stunde (0–23).
    /// Immer 7 × 24.
    /// </summary>
    public VerbrauchsSumme[][] NachWochentagStunde(TimeZoneInfo zone)
    {
        // The grid is always built fully, so empty cells exist with zero values.
        var zelle = Enumerable.Range(0, 7)
            .Select(w => Enumerable.Range(0, 24)
                .Select(h => new VerbrauchsSumme(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{w}-{h}")))
                .ToArray()).ToArray();
        var z = new ZeitSchluessel(zone);
        foreach (var p in Posten)
        {
            var (w, h) = z.WochentagStunde(p.Stunde);
            zelle[w][h].Nimm(p);
        }
        return zelle;
    }
}

/// <summary>
/// Kleiner, auf eine Zeitzone arbeitender Cache: derselbe Stundenbeginn kommt
/// typischerweise viele Male vor (alle Modelle, alle Projekte, eine Stunde).
/// </summary>
internal sealed class ZeitSchluessel
{
    private TimeZoneInfo _zone;
    private readonly Dictionary<int, DateTime> _cache;

    public ZeitSchluessel(TimeZoneInfo zone)
    {
        _zone = zone;
        _cache = new Dictionary<int, DateTime>();
    }

    private DateTime Lokal(int stunde)
    {
        if (_cache.TryGetValue(stunde, out var t)) return t;
        // The conversion to local time is cached per hour index because many items share the same
        // hour.
        t = Ortszeit.Lokal(UtcStunde.Beginn(stunde), _zone);
        _cache[stunde] = t;
        return t;
    }

    public string Tag(int stunde) => Lokal(stunde).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
    public string Woche(int stunde)
    {
        var t = Lokal(stunde);
        return string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{System.Globalization.ISOWeek.GetYear(t):0000}-W{System.Globalization.ISOWeek.GetWeekOfYear(t):00}");
    }
    public string Monat(int stunde) => Lokal(stunde).ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture);
    public (int Tag, int Stunde) WochentagStunde(int stunde)
    {
        var t = Lokal(stunde);
        // DayOfWeek counts from Sunday = 0; +6 mod 7 makes Monday 0 and Sunday 6.
        return (((int)t.DayOfWeek + 6) % 7, t.Hour);                      // 0 = Montag
    }
}
