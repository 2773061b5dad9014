using System.Text.RegularExpressions;

namespace AICockpit.Core;

/// <summary>
/// Die Frage, von der die Farbe einer Verbrauchsanzeige kommt: stehen Verbrauch und verstrichene Zeit eines
/// Begrenzungsfensters gleich, im Plan; verbraucht es schneller als die Zeit vergeht, über den Plan, daher
/// rot; langsamer, unter den Plan, grün. Sie hängt an keinem Anbieter: sobald das Fenster seinen Ablauf nennt
/// und sich daraus die Spanne des Fensters erschließen lässt, lässt sie sich für jedes Fenster stellen.
/// </summary>
public sealed record Zeitmarke(double Verstrichen, double Abweichung)
{
    /// <summary>Wo die Abweichung unter zwei Prozentpunkten bleibt, steht die Verbrauchsanzeige im Plan.</summary>
    public const double Toleranz = 2;

    /// <summary>Fünf Stunden in Minuten: Claudes Sitzung.</summary>
    public const int FuenfStunden = 300;

    /// <summary>Die Woche: zehntausendachtzig Minuten.</summary>
    public const int SiebenTage = 10_080;

    /// <summary>Die Abweichung zwischen Verbrauch und verstrichener Zeit: über der Toleranz über dem Plan — rot.</summary>
    public Planlage Lage => Abweichung > Toleranz ? Planlage.UeberPlan
        : Abweichung < -Toleranz ? Planlage.UnterPlan
        : Planlage.ImPlan;

    /// <summary>Die Stelle der Marke am Bügel: der Anteil vergangener Zeit, oder seine Umkehrung.</summary>
    public double Position(ProzentAnzeige anzeige) => anzeige == ProzentAnzeige.Verbleibend ? 1 - Verstrichen : Verstrichen;

    /// <summary>
    /// Die Zeitmarke zu einem Fenster — oder null: ohne Reset-Zeitpunkt lässt sie sich nicht stellen, ohne
    /// Fensterspanne nicht berechnen, und ein Zeitpunkt, der nicht mehr vor uns liegt, hält nichts mehr fest.
    /// <para>
    /// Liegt der Ablauf weiter voraus als die Spanne des Fensters, wird der Anteil verstrichener Zeit auf null
    /// begrenzt; die Marke steht dann am Bügelanfang.
    /// </para>
    /// </summary>
    public static Zeitmarke? Berechnen(LimitWindow fenster, DateTimeOffset jetzt)
    {
        ArgumentNullException.ThrowIfNull(fenster);
        if (fenster.ResetsAt is not { } reset || reset <= jetzt) return null;
        if (Fensterminuten(fenster) is not { } minuten || minuten <= 0) return null;
        // This is the share of the window still ahead, e.g. 120 minutes left of 300 gives 0.4, so
        // 60 % has elapsed after the inversion below.
        var verbleibend = (reset - jetzt).TotalMinutes / minuten;
        // A reset further ahead than the window span gives a negative elapsed share, which the
        // clamp pins to zero.
        var verstrichen = Math.Clamp(1 - verbleibend, 0, 1);
        // NaN usage counts as zero so the deviation stays a number; usage is held to 0–100 like
        // the elapsed share.
        var verbrauch = double.IsNaN(fenster.UsedPercent) ? 0 : Math.Clamp(fenster.UsedPercent, 0, 100);
        // Deviation is in percentage points, e.g. 75 % used with 60 % elapsed gives +15, above the
        // tolerance and thus over plan.
        return new Zeitmarke(verstrichen, verbrauch - verstrichen * 100);
    }

    /// <summary>
    /// Die Spanne des Fensters in Minuten: die, die das Fenster selbst nennt, aus der Beschriftung geschlossen
    /// nur, wo es keine nennt.
    /// </summary>
    public static int? Fensterminuten(LimitWindow fenster)
    {
        ArgumentNullException.ThrowIfNull(fenster);
        // A window that names its own positive span wins over anything read from the label.
        if (fenster.WindowMinutes is { } minuten and > 0) return minuten;
        return AusBeschriftung(fenster.Label);
    }

    private static int? AusBeschriftung(string? beschriftung)
    {
        if (string.IsNullOrWhiteSpace(beschriftung)) return null;
        var klein = beschriftung.ToLowerInvariant();
        var zahl = Zahlmitmass.Match(klein);
        // Only a positive whole number counts; NumberStyles.None rejects signs and separators, and
        // an overflowing number fails the parse.
        if (zahl.Success && int.TryParse(zahl.Groups[1].Value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var anzahl) && anzahl > 0)
        {
            return zahl.Groups[2].Value switch
            {
                "minuten" or "minutes" or "min" => anzahl,
                "stunden" or "hours" or "hour" or "h" => anzahl * 60,
                _ => anzahl * 60 * 24,
            };
        }
        // A label without a number but naming a week still yields seven days.
        if (klein.Contains("woche", StringComparison.Ordinal) || klein.Contains("week", StringComparison.Ordinal)) return SiebenTage;
        return null;
    }

    /// <summary>
    /// The timeout bounds matching time on unusual labels; the trailing word boundary keeps "h"
    /// from matching the start of a longer word.
    /// </summary>
    private static readonly Regex Zahlmitmass = new(
        @"(\d+)\s*-?\s*(minuten|minutes|min|stunden|hours|hour|h|tage|days|day|d)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
}
