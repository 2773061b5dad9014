namespace AICockpit.Core;

/// <summary>Woran eine Abfrage scheiterte.</summary>
public enum ProviderErrorKind
{
    /// <summary>Nicht angemeldet.</summary>
    NotSignedIn,

    /// <summary>Der Schlüssel wird nicht akzeptiert.</summary>
    Unauthorized,

    /// <summary>Der Endpunkt ist nicht verfügbar.</summary>
    Unavailable,

    /// <summary>Die Antwort ließ sich nicht lesen.</summary>
    Decoding,

    /// <summary>Netzwerkfehler (DNS, Verbindung abgelehnt, Zeitüberschreitung).</summary>
    Network,

    /// <summary>Zeitweise — das Dienstende antwortete mit 5xx. Erneuter Versuch lohnt.</summary>
    Transient,

    /// <summary>Der Dienst nimmt vorläufig keine Abfragen an (HTTP 429, Retry-After).</summary>
    RateLimited,

    /// <summary>Die Abfrage wurde abgebrochen.</summary>
    Abgebrochen,
}

/// <summary>Fehler einer Anbieterabfrage: Art, Detailtext, gegebenenfalls Wartezeit und Satz.</summary>
public sealed class ProviderError : Exception, IEquatable<ProviderError>
{
    public ProviderErrorKind Kind { get; }
    public string Detail { get; }

    /// <summary>Vom Dienst genannte Wartezeit (Retry-After). Nur beim Drosselfall (429) gesetzt.</summary>
    public TimeSpan? RetryAfter { get; }

    /// <summary>Der Satz, aus dem der Fehler entstand; null, wenn er nur aus einem Text gebildet wurde.</summary>
    public KernSatz? Satz { get; }

    /// <summary>
    /// Detail is also passed as the exception message, so Message and Detail always match.
    /// </summary>
    private ProviderError(ProviderErrorKind kind, string detail, TimeSpan? retryAfter = null, KernSatz? satz = null)
        : base(detail)
    {
        Kind = kind;
        Detail = detail;
        RetryAfter = retryAfter;
        Satz = satz;
    }

    public static ProviderError NotSignedIn(KernSatz satz) => new(ProviderErrorKind.NotSignedIn, satz.Text, satz: satz);
    public static ProviderError Unauthorized(KernSatz satz) => new(ProviderErrorKind.Unauthorized, satz.Text, satz: satz);
    public static ProviderError Unavailable(KernSatz satz) => new(ProviderErrorKind.Unavailable, satz.Text, satz: satz);
    public static ProviderError Decoding(KernSatz satz) => new(ProviderErrorKind.Decoding, satz.Text, satz: satz);
    public static ProviderError Network(KernSatz satz) => new(ProviderErrorKind.Network, satz.Text, satz: satz);
    public static ProviderError Transient(KernSatz satz) => new(ProviderErrorKind.Transient, satz.Text, satz: satz);
    public static ProviderError RateLimited(KernSatz satz, TimeSpan? retryAfter = null)
        => new(ProviderErrorKind.RateLimited, satz.Text, retryAfter, satz);

    /// <summary>Ganze Minuten bis zur nächsten Anfrage, aufgerundet; null ohne Angabe des Dienstes.</summary>
    public int? WarteMinuten
        => Kind == ProviderErrorKind.RateLimited && RetryAfter is { } r && r > TimeSpan.Zero
            ? (int)Math.Ceiling(r.TotalSeconds / 60)
            : null;

    /// <summary>Fehler ohne Satz: der rohe Text wird zum Detail.</summary>
    public static ProviderError NotSignedIn(string text) => new(ProviderErrorKind.NotSignedIn, text);
    public static ProviderError Unauthorized(string text) => new(ProviderErrorKind.Unauthorized, text);
    public static ProviderError Unavailable(string text) => new(ProviderErrorKind.Unavailable, text);
    public static ProviderError Decoding(string text) => new(ProviderErrorKind.Decoding, text);
    public static ProviderError Network(string text) => new(ProviderErrorKind.Network, text);
    public static ProviderError Transient(string text) => new(ProviderErrorKind.Transient, text);
    public static ProviderError RateLimited(string text, TimeSpan? retryAfter = null)
        => new(ProviderErrorKind.RateLimited, text, retryAfter);
    public static ProviderError Abgebrochen(string text) => new(ProviderErrorKind.Abgebrochen, text);

    // ────────────────────────────────────────────────────────────── Menschtext

    /// <summary>Verständlicher Text für die Anzeige; beim Drosselfall mit der Wartezeit.</summary>
    public string UserMessage
    {
        get
        {
            // Decoding errors are always wrapped as an unexpected-format message, even if a wait
            // time were set.
            if (Kind == ProviderErrorKind.Decoding)
                return CoreTexte.UnerwartetesFormat(Detail);
            // Without a positive wait time the detail text is shown unchanged.
            if (WarteMinuten is not { } min)
                return Detail;
            // A single minute gets its own wording instead of a plural form.
            return min == 1 ? CoreTexte.FruehestensInEinerMinute(Detail) : CoreTexte.FruehestensInMinuten(Detail, min);
        }
    }

    /// <summary>Lohnt ein erneuter Versuch? Nur bei zeitweisen Fehlern.</summary>
    public bool IsWorthRetrying => Kind == ProviderErrorKind.Transient;

    /// <summary>Mindestpause vor dem nächsten Versuch: beim Drosselfall die genannte Wartezeit oder, ohne
    /// Angabe, fünf Minuten; null bei allen anderen Fehlern.</summary>
    public TimeSpan? MinimumPause
        => Kind == ProviderErrorKind.RateLimited
            ? (RetryAfter ?? TimeSpan.FromMinutes(5))
            : null;

    // Gleichheit über Kind, Detail und RetryAfter.
    public bool Equals(ProviderError? other) => other is not null
                                                && Kind == other.Kind
                                                && Detail == other.Detail
                                                && RetryAfter == other.RetryAfter;
    public override bool Equals(object? obj) => Equals(obj as ProviderError);
    /// <summary>
    /// The hash uses the same three fields as Equals, so equal errors share a hash code.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Kind, Detail, RetryAfter);
}
