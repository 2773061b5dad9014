/*
 * Parses ISO 8601 timestamps into UTC, returning null for null, empty or nonmatching text.
 */
using System.Globalization;

namespace AICockpit.Core;

public static class Iso8601
{
    /// <summary>
    /// Up to seven optional fraction digits; K accepts Z or an offset, and text without one is
    /// taken as UTC.
    /// </summary>
    private static readonly string[] Formate = ["yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK", "yyyy-MM-dd'T'HH:mm:ssK"];

    public static DateTimeOffset? Date(string? text)
    {
        if (string.IsNullOrEmpty(text))
            return null;

        return DateTimeOffset.TryParseExact(
            text,
            Formate,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
            out var date)
            ? date
            : null;
    }
}
