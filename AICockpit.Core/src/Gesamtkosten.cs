using System.Globalization;

namespace AICockpit.Core;

/// <summary>
/// Die Gesamtkosten des Ablaufs – Fixkosten plus die geschätzten API-Kosten
/// des laufenden Monats.
///
/// Beide Posten bleiben einzeln abrufbar; die Summe bildet
/// <see cref="Aufstellung.Summe"/>.
///
/// Standalone: nur reine Summenbildung ohne Anbieter-Begriff, ohne Datei und
/// ohne Laufzeitumgebung.
/// </summary>
public static class Gesamtkosten
{
    /// <summary>
    /// Both parts stay separate so callers can show each one next to the sum.
    /// </summary>
    public sealed record Aufstellung(decimal Fixkosten, decimal Api)
    {
        /// <summary>
        /// Die Gesamtkosten – beides zusammen, weil die Frage dahinter nicht
        /// lautet „wieviel die API“, sondern „wieviel mich der Ablauf kostet“.
        /// </summary>
        public decimal Summe => Fixkosten + Api;

        /// <summary>Nichts gesetzt und kein API-Verbrauch im Monat – Zeile ausblenden.</summary>
        public bool IstLeer => Fixkosten == 0m && Api == 0m;

        /// <summary>Beide Posten tragen einen Betrag.</summary>
        public bool Gemischt => Fixkosten != 0m && Api != 0m;
    }

    /// <remarks>
    /// Von den Fixkosten zählen nur positive Beträge; die API-Beträge gehen
    /// vollständig ein. Leere Felder werden übergangen.
    /// </remarks>
    public static Aufstellung Rechne(
        IReadOnlyList<decimal?> fixkosten,
        IReadOnlyList<decimal?> apiMonat)
    {
        var fix = 0m;
        foreach (var v in fixkosten)
            if (v is { } betrag && betrag > 0m) fix += betrag;

        var api = 0m;
        foreach (var v in apiMonat)
            if (v is { } betrag) api += betrag;

        return new Aufstellung(fix, api);
    }

    /// <summary>
    /// <c>true</c>, sobald irgendeine der Fixkostenzeilen einen positiven
    /// Betrag trägt. Nur dann soll der Posten überhaupt erscheinen.
    /// </summary>
    public static bool HatFixkosten(IReadOnlyList<decimal?> fixkosten)
    {
        foreach (var v in fixkosten)
            if (v is { } betrag && betrag > 0m) return true;
        return false;
    }

    /// <summary>
    /// Ob der Posten überhaupt zu sehen ist: nur wenn er eingeschaltet ist
    /// <b>und</b> mindestens ein positiver Fixkostenbetrag eingetragen ist.
    /// </summary>
    public static bool Sichtbar(bool eingeschaltet, IReadOnlyList<decimal?> fixkosten) =>
        eingeschaltet && HatFixkosten(fixkosten);

    /// <summary>
    /// Die Zahl in der Eingabemaske – ohne überflüssige Nullen und mit
    /// <b>Punkt</b> statt lokalem Komma.
    /// </summary>
    public static string Text(decimal betrag)
    {
        // Invariant culture always gives a dot as the separator, whatever the local settings.
        var s = betrag.ToString(CultureInfo.InvariantCulture);
        // Zeros are trimmed only after a dot, so "100" keeps its zeros while "2.50" becomes "2.5"
        // and "3.00" becomes "3".
        if (s.Contains('.')) s = s.TrimEnd('0').TrimEnd('.');
        // Returns "0" for zero or a bare minus sign left over after trimming.
        return s is "" or "-" or "-0" ? "0" : s;
    }
}
