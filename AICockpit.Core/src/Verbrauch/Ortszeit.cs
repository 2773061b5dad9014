namespace AICockpit.Core.Verbrauch;

/// <summary>Mitternacht und Ortszeit in einer gegebenen Zeitzone.</summary>
public static class Ortszeit
{
    public static DateTimeOffset MitternachtVon(DateTimeOffset zeit, TimeZoneInfo zone)
    {
        ArgumentNullException.ThrowIfNull(zone);
        return Mitternacht(TimeZoneInfo.ConvertTime(zeit, zone).Date, zone);
    }

    /// <summary>
    /// Der Beginn des Tages in der Zone; fällt Mitternacht in eine Zeitumstellung, die
    /// erste gültige Zeit danach in Schritten von 30 Minuten.
    /// </summary>
    public static DateTimeOffset Mitternacht(DateTime datum, TimeZoneInfo zone)
    {
        ArgumentNullException.ThrowIfNull(zone);
        // Unspecified kind lets the zone interpret the date as its own local time, whatever kind
        // the caller passed.
        var lokal = DateTime.SpecifyKind(datum.Date, DateTimeKind.Unspecified);
        // Only a skipped hour at a clock change can make midnight invalid; for example, if 00:00
        // to 01:00 does not exist, the loop stops at 01:00.
        while (zone.IsInvalidTime(lokal))
        {
            lokal = lokal.AddMinutes(30);
        }
        // The offset is taken at the adjusted local time, so it belongs to the side of the change
        // that time falls on.
        return new DateTimeOffset(lokal, zone.GetUtcOffset(lokal));
    }

    public static DateTime Lokal(DateTimeOffset zeit, TimeZoneInfo zone)
    {
        ArgumentNullException.ThrowIfNull(zone);
        return TimeZoneInfo.ConvertTime(zeit, zone).DateTime;
    }
}
