namespace AICockpit.Core;

/// <summary>
/// Entprellt Benachrichtigungen für Verbrauchs-Schwellenwerte.
///
/// Die Oberfläche prüft bei jedem Anzeige-Filter einen Verbrauchswert gegen konfigurierbare
/// Warn- und Kritisch-Schwellen. Würden bei jedem Refresh neue Toasts entstehen, überfluteten sie
/// den Desktop mit demselben Hinweis im Sekundentakt. Das Gate merkt sich zwei Dinge pro
/// Meldungs-Schlüssel und trennt so echte Ereignisse von Neuanstiegen:
///
/// <list type="bullet">
///   <item><description><b>Schwellen-Stufe</b> (<see cref="Rise"/>): innerhalb des Zyklus darf je
///   Stufe höchstens <i>einmal</i> gewarnt werden. Hält der Wert über eine oder mehrere
///   Messungen dieselbe Stufe, bleibt es ruhig. Überschreitet er eine höhere Stufe (Warn →
///   Kritisch), kommt die Meldung der höheren Stufe. Das verhindert außerdem, dass bei einer
///   Messung mit Sprung direkt in „Kritisch" zusätzlich die Warn-Meldung blitzte.</description></item>
///   <item><description><b>Zyklus-Wechsel</b> (<see cref="Cycle"/>): ein Zurücksetzen oder ein
///   Verlängern der Restlaufzeit ist auch nach Stunden noch eine neue Information. Je
///   Benachrichtigungsart höchstens eine Meldung pro Zyklus.</description></item>
/// </list>
///
/// Innerhalb der konfigurierten <see cref="Cooldown">Cooldown-Zeit</see> (in der Regel gilt das
/// Ereignis über mehrere Anzeige-Refreshes hinweg) wird unabhängig von der Veränderung keine
/// neue Meldung erzeugt.
/// </summary>
public sealed class NotificationGate
{
    /// <summary>Dringlichkeit eines Schwellenwerts (aufsteigend geordnet).</summary>
    public enum Level
    {
        /// <summary>Unter allen Schwellen – es gibt nichts anzuzeigen.</summary>
        Normal = 0,

        /// <summary>Warn-Schwelle erreicht, noch nicht kritisch.</summary>
        Warning = 1,

        /// <summary>Kritisch-Schwelle erreicht oder überschritten.</summary>
        Critical = 2,
    }

    /// <summary>
    /// Upper bound on tracked keys. Cleanup only runs when a new key is added and the map already
    /// holds this many.
    /// </summary>
    private const int Kapazitaet = 200;
    /// <summary>
    /// Entries untouched for longer than this are dropped first when the capacity is reached.
    /// </summary>
    private static readonly TimeSpan Hoechstalter = TimeSpan.FromHours(1);

    /// <summary>
    /// Keys are compared ordinally, so keys differing only in case are tracked separately.
    /// </summary>
    private readonly Dictionary<string, Eintrag> _eintraege = new(StringComparer.Ordinal);

    /// <summary>Erstellt ein Gate mit der gegebenen Cooldown-Zeit (Standard 10 Minuten; nicht-positive Werte ergeben keinen Cooldown).</summary>
    public NotificationGate(TimeSpan? cooldown = null)
    {
        // A null argument means the 10-minute default. A zero or negative value turns into
        // TimeSpan.Zero, so the cooldown check never blocks.
        var c = cooldown ?? TimeSpan.FromMinutes(10);
        Cooldown = c > TimeSpan.Zero ? c : TimeSpan.Zero;
    }

    /// <summary>Zeitraum, in dem derselbe Schlüssel höchstens einmal eine neue Meldung auslöst.</summary>
    public TimeSpan Cooldown { get; }

    /// <summary>Anzahl der aktuell erfassten Schlüssel (höchstens <see cref="Kapazitaet"/>).</summary>
    public int Count => _eintraege.Count;

    /// <summary>Klammert einen Verbrauchswert (Prozent) auf den Bereich 0–100 ein; NaN wird zu 0.</summary>
    public static double ClampPercent(double value)
    {
        // NaN would fail every comparison in LevelFor, so it is treated as 0 and gives Normal.
        if (double.IsNaN(value))
        {
            return 0;
        }

        if (double.IsPositiveInfinity(value))
        {
            return 100;
        }

        if (double.IsNegativeInfinity(value))
        {
            return 0;
        }

        // Finite values are pinned to 0–100. For example, 130 becomes 100 and -5 becomes 0.
        return Math.Clamp(value, 0, 100);
    }

    /// <summary>
    /// Bestimmt die Stufe eines Verbrauchswerts gegen Warn- und Kritisch-Schwelle. Die Kritisch-
    /// Schwelle ist die schärfere Stufe; wird sie per Einstellung unter die Warn-Schwelle gezogen,
    /// gilt sie für beides.
    /// </summary>
    public static Level LevelFor(double percent, double warn, double critical)
    {
        var wert = ClampPercent(percent);
        // Critical is tested first, so a critical threshold at or below the warning threshold
        // always wins. With warn 80 and critical 70, the value 75 is Critical.
        if (wert >= critical)
        {
            return Level.Critical;
        }

        if (wert >= warn)
        {
            return Level.Warning;
        }

        return Level.Normal;
    }

    /// <summary>
    /// Meldet, ob innerhalb des aktuellen Abschnitts genau diese Stufe noch nicht gemeldet wurde
    /// (steigend) <i>und</i> der Cooldown abgelaufen ist – je Abschnitt höchstens einmal.
    /// Fällt der Wert, gilt die Stufe wieder als noch ausstehend – steigt er erneut, darf
    /// gemeldet werden.
    ///
    /// <para><paramref name="baseline"/>: erster Lauf nach einem Start. Ohne Baseline löst jeder
    /// Neustart pro bereits am Limit stehendem Fenster eine Meldung aus. Beim Baseline wird die
    /// Stufe stillschweigend übernommen (sie gilt als bereits gemeldet).</para>
    /// </summary>
    public bool Rise(string key, Level level, DateTimeOffset now, bool baseline = false)
    {
        ArgumentNullException.ThrowIfNull(key);

        // Looking up the key refreshes Touched even when no alert fires, which keeps active keys
        // out of the age-based cleanup.
        var eintrag = Fassen(key, now);
        if (baseline)
        {
            // Baseline records the current level as already announced, so a window already at its
            // limit at startup stays silent.
            eintrag.Announced = level;
            return false;
        }

        // Fällt die Stufe, wird für den Abschnitt neu gestartet. Dieselbe Stufe neu zu werten wäre
        // der Zustand „bereits gemeldet" und bliebe still – erst ein erneutes Ansteigen meldet wieder.
        if (level < eintrag.Announced)
        {
            eintrag.Announced = level;
        }

        // An equal or lower level never fires. For example, with Warning announced, Warning again
        // gives false.
        if (level <= eintrag.Announced)
        {
            return false;
        }

        // SentAt is shared with Cycle for the same key, so a cycle alert also holds back a level
        // rise until the cooldown has passed.
        if (eintrag.SentAt is { } zeit && now - zeit < Cooldown)
        {
            return false;
        }

        // Announced is only raised when an alert really fires. A rise blocked by the cooldown
        // stays pending and fires on a later call once the cooldown is over, provided the level is
        // still higher.
        eintrag.Announced = level;
        eintrag.SentAt = now;
        return true;
    }

    /// <summary>
    /// Meldet je Zyklus (Rücksetzzeitpunkt bzw. Limitende) genau einmal – auch nach Stunden noch eine
    /// neue Information, aber nach einem Refresh-Gewackel nicht erneut. Unterstützt den Cooldown.
    /// <paramref name="baseline"/> wie bei <see cref="Rise"/>.
    /// </summary>
    public bool Cycle(string key, string cycle, DateTimeOffset now, bool baseline = false)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(cycle);

        var eintrag = Fassen(key, now);
        if (baseline)
        {
            // Baseline stores the cycle without alerting, so the first real change after startup
            // is the first thing reported.
            eintrag.Cycle = cycle;
            return false;
        }

        // Comparison is ordinal. The first non-baseline call on a fresh key has a null Cycle and
        // therefore counts as a change.
        if (string.Equals(eintrag.Cycle, cycle, StringComparison.Ordinal))
        {
            return false;
        }

        if (eintrag.SentAt is { } zeit && now - zeit < Cooldown)
        {
            return false;
        }

        // The new cycle is only stored when an alert fires. A change blocked by the cooldown is
        // therefore reported after the cooldown, unless the value has returned to the stored cycle
        // by then.
        eintrag.Cycle = cycle;
        eintrag.SentAt = now;
        return true;
    }

    /// <summary>Vergisst den gemerkten Zustand eines Schlüssels, z. B. wenn die Überwachung pausiert wird.</summary>
    public void Forget(string key)
    {
        ArgumentNullException.ThrowIfNull(key);
        _eintraege.Remove(key);
    }

    /// <summary>Setzt allen Zustand zurück (neue Sitzung, bereits gemeldeten Schlüsseln wird nicht erinnert).</summary>
    public void Clear() => _eintraege.Clear();

    /// <summary>
    /// Cleanup runs before an unknown key is inserted, so the new entry itself can never be evicted
    /// by that pass.
    /// </summary>
    private Eintrag Fassen(string key, DateTimeOffset now)
    {
        if (!_eintraege.TryGetValue(key, out var eintrag))
        {
            Aufraeumen(now);
            eintrag = new Eintrag();
            _eintraege[key] = eintrag;
        }

        eintrag.Touched = now;
        return eintrag;
    }

    /// <summary>Hält den Zustand auf höchstens <see cref="Kapazitaet"/> Schlüssel begrenzt (erst veraltete, dann die ältesten weg).</summary>
    private void Aufraeumen(DateTimeOffset now)
    {
        // Below capacity nothing is removed, so stale entries can stay around until the map fills
        // up.
        if (_eintraege.Count < Kapazitaet)
        {
            return;
        }

        // Entries last touched more than one hour before now are removed, whatever their state.
        var grenze = now - Hoechstalter;
        foreach (var veraltet in _eintraege.Where(p => p.Value.Touched < grenze).Select(p => p.Key).ToList())
        {
            _eintraege.Remove(veraltet);
        }

        if (_eintraege.Count < Kapazitaet)
        {
            return;
        }

        // This removes enough of the least recently touched entries to leave room for one more.
        // For example, at a count of 200 it removes 200 - 200 + 1 = 1 entry, leaving 199 before
        // the insert.
        foreach (var aeltester in _eintraege.OrderBy(p => p.Value.Touched).Take(_eintraege.Count - Kapazitaet + 1).Select(p => p.Key).ToList())
        {
            _eintraege.Remove(aeltester);
        }
    }

    /// <summary>Gemerkter Zustand eines Schlüssels.</summary>
    private sealed class Eintrag
    {
        /// <summary>Höchste im aktuellen Abschnitt bereits gewarnte Stufe.</summary>
        public Level Announced;

        /// <summary>Zeitpunkt der letzten ausgelösten Meldung (für den Cooldown).</summary>
        public DateTimeOffset? SentAt;

        /// <summary>Letzter gemeldeter Zyklus (<see cref="Cycle"/>).</summary>
        public string? Cycle;

        /// <summary>Letzte Aktivität am Eintrag (für das Aufräumen).</summary>
        public DateTimeOffset Touched;
    }
}
