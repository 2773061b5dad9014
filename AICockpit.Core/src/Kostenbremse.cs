namespace AICockpit.Core;

/// <summary>Die Kosten-Bremse: ein Monatsbudget und seine Warnung als Merker.</summary>
/// <remarks>
/// Der Merker lautet <c>yyyy-MM:Stufe</c>: jede Stufe wird pro Monat höchstens einmal
/// gemeldet, und nur eine Verschärfung führt zu einer neuen Meldung. Reine Regeln ohne
/// Ein- und Ausgabe.
/// </remarks>
public static class Kostenbremse
{
    /// <summary>Warnschwelle als Anteil am Budget: 3/4 des Monatskontingents.</summary>
    public const decimal WarnAnteil = 0.75m;

    /// <summary>Die Stufe eines Monatswerts.</summary>
    /// <remarks>
    /// Sortierung = Verschärfung: <c>stufe &gt; gemeldet</c> entscheidet über die Zustellung.
    /// </remarks>
    public enum Stufe
    {
        /// <summary>Unter der Warnschwelle – keine Meldung.</summary>
        Normal = 0,

        /// <summary>Ab <see cref="WarnAnteil"/> des Budgets.</summary>
        Warnung = 1,

        /// <summary>Ausgaben am oder über dem Budget.</summary>
        Erreicht = 2,
    }

    /// <summary>Stufe eines Monatswerts; ein Budget von 0 oder weniger heißt: Bremse aus.</summary>
    public static Stufe Einstufen(decimal ausgaben, decimal budget)
    {
        // A budget of zero or below turns the brake off: every spend rates Normal, so nothing is
        // ever reported.
        if (budget <= 0) return Stufe.Normal;
        // Reaching the budget exactly already counts as Erreicht; with budget 100, spends of 75 to
        // 99.99 give Warnung.
        if (ausgaben >= budget) return Stufe.Erreicht;
        if (ausgaben >= budget * WarnAnteil) return Stufe.Warnung;
        return Stufe.Normal;
    }

    /// <summary>Der Monatsschlüssel eines Zeitpunkts, UTC – Merker-Teil des Schlüsselnamens.</summary>
    public static string Monatsschluessel(DateTimeOffset datum) =>
        datum.UtcDateTime.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Ob ein Abruf im Monat von <paramref name="jetzt"/> erfolgte (UTC).</summary>
    public static bool ImMonat(DateTimeOffset abgerufen, DateTimeOffset jetzt) =>
        string.Equals(Monatsschluessel(abgerufen), Monatsschluessel(jetzt), StringComparison.Ordinal);

    /// <summary>
    /// Die Ausgaben aus den Kosten-Ständen, über <c>Gesamtkosten.Rechne</c> zusammengeführt.
    /// Liegt ein Stand nicht im Monat von <paramref name="jetzt"/>, gibt es keine Stichprobe
    /// (<c>null</c>).
    /// </summary>
    public static decimal? Ausgaben(IReadOnlyList<Monatswert> werte, DateTimeOffset jetzt)
    {
        ArgumentNullException.ThrowIfNull(werte);
        // Null entries are dropped here before summing.
        var vorhanden = werte.OfType<Monatswert>().ToList();
        // One entry outside the current UTC month voids the whole sample rather than dropping that
        // entry; an empty list passes this check.
        if (!vorhanden.All(w => ImMonat(w.Abgerufen, jetzt))) return null;
        // Only API amounts are passed; the subscription list is empty, so the result is read from
        // Api.
        return Gesamtkosten.Rechne(Array.Empty<decimal?>(), vorhanden.Select(w => (decimal?)w.Betrag).ToList()).Api;
    }

    /// <summary>
    /// Meldet die Stufe, falls sie über der im laufenden Monat gemeldeten liegt: Rückgabe ist die
    /// <c>Stufe</c> zur Zustellung samt neuem gespeicherten Merker. <c>gemeldet</c> ist der
    /// Bestand der Einstellung – nur ein Merker des laufenden Monats zählt.
    /// </summary>
    public static (Stufe? Zustellung, string Merker) Pruefe(Stufe stufe, string? gemeldet, DateTimeOffset jetzt)
    {
        var monat = Monatsschluessel(jetzt);
        var zuletzt = Stufe.Normal;
        // A marker from another month, a malformed one, or an undefined level counts as Normal, so
        // each month starts fresh.
        var teile = (gemeldet ?? string.Empty).Split(':', StringSplitOptions.RemoveEmptyEntries);
        if (teile.Length == 2
            && string.Equals(teile[0], monat, StringComparison.Ordinal)
            && int.TryParse(teile[1], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var roh)
            && Enum.IsDefined(typeof(Stufe), roh))
            zuletzt = (Stufe)roh;
        // Only a higher level is delivered; an equal or lower one keeps the stored marker, so a
        // drop from Erreicht to Warnung within the month stays silent. Example: "2025-03:1" with
        // level Erreicht gives delivery Erreicht and marker "2025-03:2".
        return stufe > zuletzt ? (stufe, Merker(monat, stufe)) : (null, Merker(monat, zuletzt));
    }

    /// <summary>
    /// The level is stored as its integer value, which is what the parsing in Pruefe expects.
    /// </summary>
    private static string Merker(string monat, Stufe stufe) =>
        monat + ":" + ((int)stufe).ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Ein <c>double</c>-Betrag als <c>decimal</c> – die Grenze für alle API-Beträge.
    /// Nicht endliche Werte und Werte bis 0 gelten als nicht vorhanden.
    /// </summary>
    public static decimal? Betrag(double wert) => !double.IsFinite(wert) || wert <= 0 ? null
        : decimal.TryParse(wert.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : null;

    /// <summary>
    /// Ob die Gesamtkostenzeile im Panel erscheint: eingeschaltet, und mit Fixkosten oder einem Budget,
    /// dessen Balken sie tragen kann.
    /// </summary>
    public static bool ZeileSichtbar(bool zeigen, IReadOnlyList<decimal?> abos, double gesamtBudget) =>
        Gesamtkosten.Sichtbar(zeigen, abos) || (zeigen && Betrag(gesamtBudget) is not null);

    /// <summary>Ein Kosten-Stand und der Zeitpunkt seiner Abfrage.</summary>
    public sealed record Monatswert(decimal Betrag, DateTimeOffset Abgerufen);
}
