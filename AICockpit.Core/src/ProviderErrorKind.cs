namespace AICockpit.Core;

/// <summary>
/// Fehler eines Datenlieferanten, eingeteilt nach Aktionsbedarf statt nach Entstehungsort.
/// Verschiedene Zustände verlangen verschiedene Reaktionen, und wer jeden Fehler gleich
/// behandelt, versteckt zugleich den, der Handeln verlangt.
/// </summary>
public enum ProviderErrorKind
{
    /// <summary>Kein Zugang auf diesem Gerät. Neuversuchen bringt nichts; die einzige Maßnahme
    /// liegt bei der Anmeldung.</summary>
    NotSignedIn,

    /// <summary>Der Zugang ist vorhanden, aber abgelehnt — Anmeldung abgelaufen oder widerrufen.</summary>
    Unauthorized,

    /// <summary>Der Dienst selbst ist gestört (5xx).</summary>
    Unavailable,

    /// <summary>Die Antwort kam, lässt sich aber nicht zuordnen.</summary>
    Decoding,

    /// <summary>Keine Verbindung.</summary>
    Network,

    /// <summary>Ein vorübergehender Fehler, bei dem ein späterer Abruf gelingen kann.</summary>
    Transient,

    /// <summary>Der Dienst nennt von sich aus, dass er diesen Aufrufer für eine Zeitspanne
    /// nicht bedienen will.</summary>
    RateLimited,

    /// <summary>Der Vorgang wurde abgebrochen; das ist kein Fehler des Dienstes.</summary>
    Abgebrochen,
}
