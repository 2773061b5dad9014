namespace AICockpit.Core.Verbrauch;

/// <summary>
/// Eine zusammengefasste Sitzungs-Zeile des Archivs. Anzahl, Tokens, Gegenwert und Charge lassen sich
/// nachträglich fortschreiben, der Schlüssel bleibt fest.
/// </summary>
public sealed record SitzungsZeile(
    SitzungsSchluessel Schluessel,
    long Anzahl,
    long RohTokens,
    double GegenwertUsd,
    int Charge = 0)
{
    /// <summary>
    /// Redeclaring the positional parameter as a settable property lets the count be updated later
    /// while the key stays init-only. Mutation still changes record equality and hash codes.
    /// </summary>
    public long Anzahl { get; set; } = Anzahl;

    public long RohTokens { get; set; } = RohTokens;

    public double GegenwertUsd { get; set; } = GegenwertUsd;

    public int Charge { get; set; } = Charge;
}

/// <summary>Archivkennung einer Messreihe (Rohname).</summary>
public static class MessReiheInfo
{
    /// <summary>
    /// The discard arm maps every other value to "codex-7d", including values outside the enum. Add
    /// a new series here explicitly.
    /// </summary>
    public static string Roh(this MessReihe r) => r switch
    {
        MessReihe.Claude5h => "claude-5h",
        MessReihe.Claude7d => "claude-7d",
        MessReihe.Codex5h => "codex-5h",
        _ => "codex-7d",
    };

    /// <summary>
    /// An unknown or differently cased raw name yields null instead of throwing. Callers must
    /// handle rows they cannot read.
    /// </summary>
    public static MessReihe? Aus(string roh) => roh switch
    {
        "claude-5h" => MessReihe.Claude5h,
        "claude-7d" => MessReihe.Claude7d,
        "codex-5h" => MessReihe.Codex5h,
        "codex-7d" => MessReihe.Codex7d,
        _ => null,
    };

    /// <summary>
    /// Only the two Claude series count as Claude. Every other value, including a new series, is
    /// treated as Codex.
    /// </summary>
    public static VerbrauchsQuelle Quelle(this MessReihe r) =>
        r is MessReihe.Claude5h or MessReihe.Claude7d ? VerbrauchsQuelle.Claude : VerbrauchsQuelle.Codex;

    public static bool IstFuenfStunden(this MessReihe r) => r is MessReihe.Claude5h or MessReihe.Codex5h;

    /// <summary>Länge des Zeitfensters, aus dem die Reihe misst.</summary>
    public static TimeSpan FensterLaenge(this MessReihe r) =>
        r.IstFuenfStunden() ? TimeSpan.FromHours(5) : TimeSpan.FromDays(7);
}

/// <summary>Eine Messung aus dem Rest-Kontingent eines Limit-Fensters.</summary>
public readonly record struct Messpunkt
{
    public Messpunkt(DateTimeOffset zeit, double prozent, DateTimeOffset? resetsAt = null)
    {
        Zeit = zeit;
        // NaN and infinities become 0, and finite values are clamped. For example, 120 is stored
        // as 100 and -5 as 0, so Prozent always stays within 0–100.
        Prozent = double.IsFinite(prozent) ? Math.Clamp(prozent, 0, 100) : 0;
        ResetsAt = resetsAt;
    }

    public DateTimeOffset Zeit { get; }

    /// <summary>Rest-Kontingent in Prozent, 0–100.</summary>
    public double Prozent { get; }

    /// <summary>Ablaufzeit des Fensters, wenn die Messquelle eine liefert.</summary>
    public DateTimeOffset? ResetsAt { get; }
}

/// <summary>Wo eine Messreihe misst: Projekt, Modell und Effort.</summary>
public readonly record struct MessZiel(string Projekt, string Modell, string Effort);

/// <summary>Schlüssel einer Messzeile: Reihe, Bereich von–bis und optionales Ziel.</summary>
public readonly record struct MessSchluessel(
    MessReihe Reihe, int Von, int Bis, MessZiel? Ziel = null);

/// <summary>Zusammengefasste Messung einer Reihe: angerechneter Verbrauch.</summary>
public sealed record MessZeile(
    MessSchluessel Schluessel,
    double Delta,
    int Resets,
    int Punkte,
    double? Stand = null,
    int Charge = 0)
{
    /// <summary>
    /// Settable so later batches can add to the delta, resets and points of an existing row.
    /// </summary>
    public double Delta { get; set; } = Delta;

    public int Resets { get; set; } = Resets;

    public int Punkte { get; set; } = Punkte;

    public double? Stand { get; set; } = Stand;

    public int Charge { get; set; } = Charge;
}

/// <summary>Alle Archiv-Rohdaten als ein Schnappschuss.</summary>
public sealed record ArchivDaten(
    IReadOnlyList<StundenZeile> Stunden,
    IReadOnlyList<SitzungsZeile> Sitzungen,
    IReadOnlyList<MessZeile> Messungen)
{
    /// <summary>Leerer Satz als Rückgabewert.</summary>
    public static ArchivDaten Leer { get; } = new(
        Array.Empty<StundenZeile>(), Array.Empty<SitzungsZeile>(), Array.Empty<MessZeile>());
}
