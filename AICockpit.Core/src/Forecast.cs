namespace AICockpit.Core;

public sealed record Forecast(
    double            RatePerHour,
    DateTimeOffset?   ExhaustedAt,
    DateTimeOffset?   ResetsAt,
    int               Samples)
{
    /// <summary>
    /// With no reset time known, any projected exhaustion counts as coming before the reset.
    /// </summary>
    public bool HitsLimitBeforeReset =>
        ExhaustedAt is { } e && (ResetsAt is not { } r || e < r);

    /// <summary>Reichweite ab „jetzt“. Null, wenn nichts erschöpft.</summary>
    public TimeSpan? Remaining(DateTimeOffset now) =>
        ExhaustedAt is { } e ? e - now : null;

    /// <summary>
    /// Projiziert den aktuellen Verbrauch linear in die Zukunft.
    ///
    /// Die Rate ist die Steigung der Messpunkte im Rückblickfenster, gezählt
    /// ab dem letzten sprunghaften Abfall. Liegt die Erschöpfung mehr als
    /// einen Tag entfernt, bleibt sie offen.
    /// </summary>
    public static Forecast? Project(
        IReadOnlyList<UsageSample> samples,
        double                   current,
        DateTimeOffset?          resetsAt,
        DateTimeOffset?          now          = null,
        TimeSpan?                lookback     = null,
        TimeSpan?                minimumSpan  = null)
    {
        var jetzt   = now ?? DateTimeOffset.UtcNow;
        var window  = lookback    ?? TimeSpan.FromMinutes(90);
        var minSpan = minimumSpan ?? TimeSpan.FromMinutes(10);

        var recent = Relevant(samples, jetzt, window);
        // A slope needs at least two points in the window.
        if (recent.Count < 2)
            return null;

        var first = recent[0];
        var last  = recent[^1];
        // Over a short span, noise would dominate the slope; 10 minutes by default.
        if (last.At - first.At < minSpan)
            return null;                // zu kurze Messspanne

        var rate = SlopePerHour(recent);
        // A rate up to 0.05 per hour counts as flat, so no exhaustion time is set and a negative
        // slope is reported as 0.
        if (rate <= 0.05)
            return new Forecast(Math.Max(rate, 0), null, resetsAt, recent.Count);

        // Usage above 100 gives 0 remaining hours, so exhaustion is now.
        var remainingPercent = Math.Max(100 - current, 0);
        // Example: 40 remaining at 8 per hour gives 5 hours.
        var hours = remainingPercent / rate;
        // Beyond one day a linear projection is not reported.
        if (hours > 24)
            return new Forecast(rate, null, resetsAt, recent.Count);

        return new Forecast(rate, jetzt.AddHours(hours), resetsAt, recent.Count);
    }

    /// <summary>
    /// Nimmt die Messpunkte im Rückblickfenster und davon nur die ab dem
    /// letzten Abfall um mehr als einen Punkt – davor liegende Werte gehören
    /// zu einem bereits zurückgesetzten Zeitraum.
    /// </summary>
    internal static List<UsageSample> Relevant(
        IReadOnlyList<UsageSample> samples,
        DateTimeOffset             now,
        TimeSpan                   lookback)
    {
        var cutoff = now - lookback;
        // Samples later than now are left out, as are those older than the window.
        var roh    = samples.Where(s => s.At >= cutoff && s.At <= now).ToList();
        if (roh.Count < 2)
            return roh;

        var letzterAbfall = 0;
        for (var i = 1; i < roh.Count; i++)
        {
            // A drop of more than one point marks a reset; smaller dips count as noise.
            if (roh[i].Value < roh[i - 1].Value - 1)
                letzterAbfall = i;
        }
        // The sample at the drop starts the new period; with no drop the whole window is kept.
        return roh.Skip(letzterAbfall).ToList();
    }

    internal static double SlopePerHour(IReadOnlyList<UsageSample> samples)
    {
        var n = samples.Count;
        // Below two samples the slope is 0 instead of a division by zero.
        if (n < 2) return 0;

        var origin  = samples[0].At;
        // Hours are measured from the first sample, which keeps the numbers small and the slope in
        // units per hour.
        var x       = samples.Select(s => (s.At - origin).TotalHours).ToArray();
        var y       = samples.Select(s => s.Value).ToArray();
        var meanX   = x.Average();
        var meanY   = y.Average();

        var num = 0.0;
        var den = 0.0;
        for (var i = 0; i < n; i++)
        {
            num += (x[i] - meanX) * (y[i] - meanY);
            den += (x[i] - meanX) * (x[i] - meanX);
        }

        // All samples at the same moment give den 0, so the slope is 0.
        return den > 0 ? num / den : 0;
    }
}
