/*
 * Returns today's cost divided by the median of positive daily values from the preceding days, or
 * null when there are fewer than minimumDays such values.
 */
namespace AICockpit.Core;

/// <summary>
/// Nimmt den Kostenverlauf und sagt, ob heute gerade mehr Geld abfliesst als
/// sonst.
/// </summary>
public static class CostAnomaly
{
    public static double? Factor(
        IReadOnlyList<UsageSample> daily,
        double                     today,
        DateTimeOffset?            now = null,
        int                        days      = 30,
        int                        minimumDays = 5)
    {
        var at             = now ?? DateTimeOffset.UtcNow;
        var beginnHeute    = StartOfDay(at);
        var fruehestens    = beginnHeute.AddDays(-days);

        // Only days before today's local midnight count, so a partly filled today cannot lower the
        // baseline; non-positive values are skipped.
        var werte = daily
            .Where(s => s.At >= fruehestens && s.At < beginnHeute)
            .Select(s => s.Value)
            .Where(v => v > 0)
            .OrderBy(v => v)
            .ToList();
        if (werte.Count < minimumDays)
            return null;

        var mitte   = werte.Count / 2;
        // Even counts average the middle pair: 2,4,6,8 gives median 5, so a today of 10 yields 2.
        var median  = werte.Count % 2 == 0 ? (werte[mitte - 1] + werte[mitte]) / 2 : werte[mitte];
        if (median <= 0 || today <= 0) return null;

        return today / median;
    }

    private static DateTimeOffset StartOfDay(DateTimeOffset zeitpunkt)
    {
        var ortszeit = TimeZoneInfo.ConvertTime(zeitpunkt, TimeZoneInfo.Local);
        var datum    = ortszeit.Date;
        // Uses the local offset that applies at midnight, which can differ from the current one on
        // daylight-saving days.
        return new DateTimeOffset(datum, TimeZoneInfo.Local.GetUtcOffset(datum));
    }
}
