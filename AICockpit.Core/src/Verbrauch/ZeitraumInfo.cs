namespace AICockpit.Core.Verbrauch;

/// <summary>Die Länge und der Beginn eines <see cref="Zeitraum"/> in Ortszeit.</summary>
public static class ZeitraumInfo
{
    /// <summary>Die Zahl der Tage, oder <c>null</c> für einen Zeitraum ohne feste Länge.</summary>
    public static int? Tage(this Zeitraum z) => z switch
    {
        Zeitraum.Heute => 1,
        Zeitraum.Tage7 => 7,
        Zeitraum.Tage30 => 30,
        Zeitraum.Tage90 => 90,
        Zeitraum.Tage180 => 180,
        Zeitraum.Tage365 => 365,
        _ => null
    };

    /// <summary>Die Mitternacht des ersten Tages des Zeitraums, der den heutigen Tag einschließt.</summary>
    public static DateTimeOffset? Beginn(this Zeitraum z, DateTimeOffset jetzt, TimeZoneInfo zone)
    {
        ArgumentNullException.ThrowIfNull(zone);
        // Das laufende Jahr beginnt am 1. Januar des heutigen Datums in der Zone.
        if (z == Zeitraum.JahrBisher)
        {
            return Ortszeit.Mitternacht(new DateTime(TimeZoneInfo.ConvertTime(jetzt, zone).Year, 1, 1), zone);
        }
        if (z.Tage() is not { } tage)
        {
            return null;
        }
        // Today is the date in the given zone, not in the offset of jetzt, so near midnight the
        // two can differ by a day.
        var heute = TimeZoneInfo.ConvertTime(jetzt, zone).Date;
        // The range counts today as its last day: Tage7 starts six days before today's date, at
        // local midnight.
        return Ortszeit.Mitternacht(heute.AddDays(-(tage - 1)), zone);
    }
}
