/*
 * Supplies the Zurich time zone, resolved once on first access through Lazy and shared afterwards.
 */
namespace AICockpit.Core.Verbrauch;

internal static class Zeitzonen
{
    public static TimeZoneInfo Zuerich => ZuerichLazy.Value;

    // IANA-Kennung zuerst, die Windows-Kennung als Rückfall.
    private static readonly Lazy<TimeZoneInfo> ZuerichLazy = new(() =>
    {
        foreach (var kennung in new[] { "Europe/Zurich", "W. Europe Standard Time" })
        {
            try { return TimeZoneInfo.FindSystemTimeZoneById(kennung); }
            catch (TimeZoneNotFoundException) { continue; }
            catch (InvalidTimeZoneException) { continue; }
        }
        // When neither identifier exists on the system, UTC is used instead.
        return TimeZoneInfo.Utc;
    });
}
