namespace AICockpit.Core.Verbrauch;

/// <summary>
/// Der Tokenaufwand eines Nutzungsdatensatzes.
/// Input ist der NICHT-gecachte Input; CacheWrite5m/CacheWrite1h und CacheRead
/// sind gesondert abgerechnete Kategorien.
/// </summary>
public readonly record struct VerbrauchsTokens(long Input = 0, long Output = 0, long CacheWrite5m = 0, long CacheWrite1h = 0, long CacheRead = 0)
{
    /// <summary>
    /// A record counts as empty only when all five counts are zero.
    /// </summary>
    public bool IstLeer => Input is 0 && Output is 0 && CacheWrite5m is 0 && CacheWrite1h is 0 && CacheRead is 0;
}
