namespace AICockpit.Core;

/// <summary>
/// Der Rückzug einer Quelle nach Fehlschlägen: die Wartefrist bis zum nächsten Versuch
/// wächst mit jedem Fehlschlag in Folge.
/// </summary>
public sealed class Quellenzustand
{
    /// <summary>Obergrenze der Wartefrist.</summary>
    public static readonly TimeSpan Rueckzugsdeckel = TimeSpan.FromSeconds(900);

    /// <summary>
    /// Die Verdopplung läuft nur bis zur achten Stufe — danach begrenzt <see cref="Rueckzugsdeckel"/>
    /// den Rückzug.
    /// </summary>
    private const int Verdopplungsgrenze = 8;

    /// <summary>Fehlschläge in Folge; ein Erfolg — oder eine Abschaltung — setzt das auf null.</summary>
    public int Fehlversuche { get; private set; }

    /// <summary>Frühester nächster Versuch; <c>null</c> heißt ohne Wartefrist.</summary>
    public DateTimeOffset? NaechsterVersuch { get; private set; }

    /// <summary>Erfolg — Fehlschläge und Wartefrist werden zurückgesetzt.</summary>
    public void Geglueckt()
    {
        // Geglueckt and Leerlauf reset the same way; they are kept apart only by the situation the
        // caller reports.
        Fehlversuche = 0;
        NaechsterVersuch = null;
    }

    /// <summary>Abgeschaltet — ein früherer Fehlschlag verzögert den nächsten Start nicht.</summary>
    public void Leerlauf()
    {
        Fehlversuche = 0;
        NaechsterVersuch = null;
    }

    /// <summary>
    /// Den Rückzug für den nächsten Versuch aufheben — ein manueller Abruf wartet die Frist nicht ab.
    /// Die Zahl der Fehlversuche bleibt; scheitert der Versuch, kommt der Rückzug zurück
    /// (<see cref="Gescheitert"/>).
    /// </summary>
    public void WartefristAufheben() => NaechsterVersuch = null;

    /// <summary>
    /// Den Fehlschlag verbuchen: die Wartefrist verdoppelt sich am Zeittakt, höchstens am
    /// <see cref="Rueckzugsdeckel"/>, und eine vom Anbieter gemeldete Mindestwartefrist wird
    /// eingehalten.
    /// </summary>
    /// <returns>
    /// <c>false</c> bei Abbruch: ein Stillsetzen ist kein Fehlversuch, verlangt also keinen längeren Abstand.
    /// </returns>
    public bool Gescheitert(Exception fehler, TimeSpan takt, DateTimeOffset jetzt)
    {
        // A cancellation leaves count and waiting time untouched, so a stopped run does not
        // lengthen the next interval.
        if (IstAbbruch(fehler)) return false;

        Fehlversuche++;
        // Factor is 2^(n−1), capped at n = 8: with a 60 s interval the waits are 60, 120, 240,
        // 480, then 900 s from the cap on.
        double faktor = Math.Pow(2, Math.Min(Fehlversuche, Verdopplungsgrenze) - 1);
        // A negative interval counts as 0, which gives no waiting time from doubling alone.
        double sekunden = Math.Max(takt.TotalSeconds, 0) * faktor;
        NaechsterVersuch = jetzt + TimeSpan.FromSeconds(Math.Min(sekunden, Rueckzugsdeckel.TotalSeconds));

        // The provider's minimum pause can only lengthen the wait, never shorten it, and is itself
        // limited to the cap.
        if (fehler is ProviderError { MinimumPause: { } minimum })
        {
            DateTimeOffset halt = jetzt + TimeSpan.FromSeconds(
                Math.Min(Math.Max(minimum.TotalSeconds, 0), Rueckzugsdeckel.TotalSeconds));
            if ((NaechsterVersuch ?? jetzt) < halt) NaechsterVersuch = halt;
        }
        return true;
    }

    /// <summary>Ob die Wartefrist noch läuft.</summary>
    public bool SollAussetzen(DateTimeOffset jetzt) =>
        NaechsterVersuch is { } naechster && jetzt < naechster;

    /// <summary>
    /// Die Sekundenzahl, nach der das Cockpit erneut versucht, für die Rückmeldung auf der Zeile.
    /// <c>null</c> heißt ohne Wartefrist oder beim ersten Fehlschlag.
    /// </summary>
    public int? Wartesekunden(DateTimeOffset jetzt)
    {
        // The first failure waits only one regular interval, so no countdown is shown for it.
        if (Fehlversuche <= 1) return null;
        if (NaechsterVersuch is not { } naechster || naechster <= jetzt) return null;
        // Truncates toward zero: 4.9 s left shows as 4.
        return (int)(naechster - jetzt).TotalSeconds;
    }

    /// <summary>
    /// Ein Abbruch ist ein Stillsetzen, kein Fehlschlag — darum verlangt er keine Wartefrist.
    /// </summary>
    public static bool IstAbbruch(Exception fehler) =>
        fehler is OperationCanceledException
            or ProviderError { Kind: ProviderErrorKind.Abgebrochen };
}
