namespace AICockpit.Core;

/// <summary>
/// One subscription limit window. WindowMinutes and ResetsAt may be null when the source omits
/// them.
/// </summary>
public sealed record LimitWindow(
    string Label,
    double UsedPercent,
    DateTimeOffset? ResetsAt = null,
    int? WindowMinutes = null)
{
    public string Label { get; init; } = Label;

    public double UsedPercent { get; init; } = UsedPercent;

    public DateTimeOffset? ResetsAt { get; init; } = ResetsAt;

    public int? WindowMinutes { get; init; } = WindowMinutes;
}

/// <summary>
/// Latest Claude subscription window usage.
/// </summary>
public sealed record ClaudeLimits(
    LimitWindow? FiveHour,
    LimitWindow? Weekly,
    IReadOnlyList<LimitWindow> WeeklyScoped,
    DateTimeOffset FetchedAt)
{
    /// <summary>
    /// Convenience constructor for data with no scoped weekly windows; it supplies an empty list,
    /// never null.
    /// </summary>
    public ClaudeLimits(LimitWindow? fiveHour, LimitWindow? weekly, DateTimeOffset fetchedAt)
        : this(fiveHour, weekly, Array.Empty<LimitWindow>(), fetchedAt)
    {
    }

    /// <summary>
    /// True only when no window of any kind is present; FetchedAt is ignored.
    /// </summary>
    public bool IsEmpty => FiveHour is null && Weekly is null && WeeklyScoped.Count == 0;

    // The scoped windows are compared by content, not by list reference.
    public bool Equals(ClaudeLimits? other) =>
        other is not null
        && FiveHour == other.FiveHour
        && Weekly == other.Weekly
        && FetchedAt == other.FetchedAt
        && WeeklyScoped.SequenceEqual(other.WeeklyScoped);

    /// <summary>
    /// The hash uses only the count of WeeklyScoped, so lists with equal content hash alike,
    /// matching Equals.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(FiveHour, Weekly, FetchedAt, WeeklyScoped.Count);
}

/// <summary>
/// Latest Codex rate-limit snapshot.
/// </summary>
public sealed record CodexLimits(
    LimitWindow? FiveHour,
    LimitWindow? Weekly,
    string? PlanType,
    string? CreditBalance,
    DateTimeOffset ObservedAt,
    CodexSource Source);

/// <summary>
/// OpenAI API platform spend.
/// </summary>
public sealed record OpenAICosts(
    decimal Today,
    decimal Month,
    decimal Total,
    DateTimeOffset? Since,
    string Currency,
    DateTimeOffset FetchedAt);

/// <summary>
/// Die API-Ausgaben bei Anthropic: heute, im Monat und insgesamt, mit den Posten und der Tagesreihe.
/// </summary>
public sealed record AnthropicCosts(
    decimal Today,
    decimal Month,
    decimal Total,
    DateTimeOffset? Since,
    string Currency,
    DateTimeOffset FetchedAt,
    IReadOnlyList<CostLine> Lines,
    IReadOnlyList<UsageSample> Daily);

/// <summary>
/// Ein Wert einer Reihe zu einem Zeitpunkt.
/// </summary>
public readonly record struct UsageSample(DateTimeOffset At, double Value);

/// <summary>
/// Spend for one project or item, this month and overall.
/// </summary>
public sealed record CostLine(
    string Id,
    string Name,
    decimal Month,
    decimal Total);
