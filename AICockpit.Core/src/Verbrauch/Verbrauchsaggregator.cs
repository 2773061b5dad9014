using System.Globalization;

namespace AICockpit.Core.Verbrauch;

/// <summary>Provider-Wert als stabile Datei- und Dateiinhalt-Form.</summary>
public static class VerbrauchsQuelleText
{
    /// <summary>
    /// Every value other than Claude is written as "codex".
    /// </summary>
    public static string Roh(this VerbrauchsQuelle q) => q == VerbrauchsQuelle.Claude ? "claude" : "codex";

    /// <summary>
    /// The match is case-sensitive. Any other text, including null, gives null.
    /// </summary>
    public static VerbrauchsQuelle? Aus(string? roh) => roh switch
    {
        "claude" => VerbrauchsQuelle.Claude,
        "codex" => VerbrauchsQuelle.Codex,
        _ => null,
    };
}

/// <summary>Stabile Kennung für einen unbekannten Namen.</summary>
public static class VerbrauchsName
{
    public const string Unbekannt = "_unbekannt";

    /// <summary>Nimmt Daten aus der Zeit vor der stabilen Kennung: „Unbekannt“ und
    /// „unbekannt“.</summary>
    public static string Normiert(string name) =>
        name is "Unbekannt" or "unbekannt" ? Unbekannt : name;

    /// <summary>
    /// The old spellings "Unbekannt" and "unbekannt" also count as unknown.
    /// </summary>
    public static bool IstUnbekannt(string name) => Normiert(name) == Unbekannt;

    /// <summary>Zeigt für eine unbekannte Kennung den übergebenen Text an.</summary>
    public static string Anzeige(string name, string unbekannt) => IstUnbekannt(name) ? unbekannt : name;
}

/// <summary>Die Bucketzeit: eine Stunde in UTC, als ganze Stunde seit
/// dem 1970‑01‑01.</summary>
public static class UtcStunde
{
    /// <summary>
    /// Math.Floor over a double quotient rounds times before 1970 down, not toward zero. For
    /// example, one millisecond before the epoch gives hour -1, not 0.
    /// </summary>
    public static int Index(DateTimeOffset zeit) => (int)Math.Floor(zeit.ToUnixTimeMilliseconds() / 3_600_000d);

    /// <summary>
    /// The long multiplier keeps stunde * 3600 from overflowing int for large hour indices.
    /// </summary>
    public static DateTimeOffset Beginn(int stunde) => DateTimeOffset.FromUnixTimeSeconds(stunde * 3600L);

    /// <summary>
    /// This is floor division, so a negative hour falls on the day that contains it. Hour -1 gives
    /// (-24)/24 = -1, hour -24 gives -47/24 = -1, and hour -25 gives -2.
    /// </summary>
    public static int Tag(int stunde) => stunde < 0 ? (stunde - 23) / 24 : stunde / 24;
    public static int Tag(DateTimeOffset zeit) => Tag(Index(zeit));

    /// <summary>Die Stunde als „JJJJ‑MM‑TTTHH" UTC, stabil und lexikografisch
    /// sortierbar.</summary>
    public static string Text(int stunde)
    {
        var (j, m, t) = Datum(Tag(stunde));
        // This subtraction keeps the hour of day in 0..23 even for negative indices. For example,
        // hour -1 gives day -1 and hour 23, which is 1969-12-31T23.
        var h = stunde - Tag(stunde) * 24;
        return string.Create(CultureInfo.InvariantCulture, $"{j:0000}-{m:00}-{t:00}T{h:00}");
    }

    /// <summary>Die Stunde `JJJJ‑MM‑TTTHH` → Index.</summary>
    public static int? Parse(string text)
    {
        // The fixed length and separator positions reject every form except the one Text produces.
        if (text is null || text.Length != 13 || text[4] != '-' || text[7] != '-' || text[10] != 'T') return null;
        if (Zahl(text, 0, 4) is not { } j || Zahl(text, 5, 2) is not { } m || m is < 1 or > 12 ||
            Zahl(text, 8, 2) is not { } t || t is < 1 or > 31 ||
            Zahl(text, 11, 2) is not { } h || h >= 24)
            return null;
        return TageSeitEpoche(j, m, t) * 24 + h;
    }

    /// <summary>Der Tag als „JJJJ‑MM‑TT".</summary>
    public static string TagText(int tag)
    {
        var (j, m, t) = Datum(tag);
        return string.Create(CultureInfo.InvariantCulture, $"{j:0000}-{m:00}-{t:00}");
    }

    /// <summary>`TagText()` → Tag</summary>
    public static int? ParseTag(string text)
    {
        if (text is null || text.Length != 10 || text[4] != '-' || text[7] != '-') return null;
        if (Zahl(text, 0, 4) is not { } j || Zahl(text, 5, 2) is not { } m || m is < 1 or > 12 ||
            Zahl(text, 8, 2) is not { } t || t is < 1 or > 31)
            return null;
        return TageSeitEpoche(j, m, t);
    }

    /// <summary>Der Monat des Tages, als „JJJJ‑MM" in UTC.</summary>
    public static string Monat(int tag)
    {
        var (j, m, _) = Datum(tag);
        return string.Create(CultureInfo.InvariantCulture, $"{j:0000}-{m:00}");
    }

    /// <summary>Der erste Tag nach einem Monat.</summary>
    internal static int? TagNachMonat(string monat)
    {
        var t = monat.Split('-');
        // NumberStyles.None rejects signs, spaces and thousands separators, so "-5" or " 3" yield
        // null.
        if (t.Length != 2 || !int.TryParse(t[0], System.Globalization.NumberStyles.None, CultureInfo.InvariantCulture, out var j) ||
            !int.TryParse(t[1], System.Globalization.NumberStyles.None, CultureInfo.InvariantCulture, out var m) || m is < 1 or > 12)
            return null;
        // December rolls over to January 1 of the following year.
        return m == 12 ? TageSeitEpoche(j + 1, 1, 1) : TageSeitEpoche(j, m + 1, 1);
    }

    /// <summary>Tag aus Kalenderdatum UTC nach `days_from_civil`.</summary>
    public static int TageSeitEpoche(int jahr, int monat, int tag)
    {
        // The year is counted from March, so January and February belong to the previous year.
        // This puts the leap day at the end of the year.
        var j = monat <= 2 ? jahr - 1 : jahr;
        // This is a floor division by 400, so years before 0 land in the right 400-year era.
        var aera = (j >= 0 ? j : j - 399) / 400;
        var yoe = j - aera * 400;
        var mp = monat > 2 ? monat - 3 : monat + 9;
        var doy = (153 * mp + 2) / 5 + tag - 1;
        var doe = yoe * 365 + yoe / 4 - yoe / 100 + doy;
        // 719468 is the day count from 0000-03-01 to 1970-01-01. Subtracting it makes day 0 the
        // Unix epoch.
        return (int)(aera * 146_097L + doe - 719_468L);
    }

    /// <summary>Tag &rarr; Kalenderdatum (`civil_from_days`).</summary>
    internal static (int Jahr, int Monat, int Tag) Datum(int tage)
    {
        var z = tage + 719_468;
        // This is floor division for days before 0000-03-01, the mirror of the era step in
        // TageSeitEpoche.
        var aera = (z >= 0 ? z : z - 146096) / 146_097;
        var doe = z - aera * 146097;
        var yoe = (doe - doe / 1460 + doe / 36_524 - doe / 146_096) / 365;
        var doy = doe - (365 * yoe + yoe / 4 - yoe / 100);
        var mp = (5 * doy + 2) / 153;
        var tag = doy - (153 * mp + 2) / 5 + 1;
        var monat = mp < 10 ? mp + 3 : mp - 9;
        // Months 1 and 2 are the tail of the March-based year, so they belong to the next calendar
        // year.
        return (yoe + aera * 400 + (monat <= 2 ? 1 : 0), monat, tag);
    }

    private static int? Zahl(string t, int von, int anzahl)
    {
        // Only ASCII digits are accepted. At most four digits are read, so the result stays at
        // 9999 or below and cannot overflow.
        var i = 0;
        for (var k = von; k < von + anzahl; k++)
            if (t[k] is < '0' or > '9') return null;
            else i = i * 10 + (t[k] - '0');
        return i;
    }
}

/// <summary>Die Verbrauchszahlen einer Zeile.</summary>
/// <remarks>
/// Die Summe <see cref="RohTokens"/> zählt jeden Token wie den andern: Eingabe und Ausgabe
/// ebenso wie den Cache.
/// <para>
/// Der Gegenwert in Dollar ist <see cref="GegenwertUsd"/>. Er geht nicht in
/// <see cref="RohTokens"/> ein.
/// </para>
/// </remarks>
public record struct VerbrauchsWerte(long Input = 0, long Output = 0, long CacheRead = 0, long CacheWrite5m = 0,
    long CacheWrite1h = 0, long Reasoning = 0, long Anzahl = 0, double GegenwertUsd = 0) : IEquatable<VerbrauchsWerte>
{
    /// <summary>Ein‑ und Ausgabe, Cache‑Lesen bzw. ‑Schreiben: die Menge an Tokens, die der
    /// Zug für sich selbst beziffert. Reasoning geht nicht hinein: Codex nennt es innerhalb von
    /// Ausgabe, und ein Bestandteil nur von ihr kann nicht in einer Zahl mit ihr zählen.</summary>
    public readonly long RohTokens => Input + Output + CacheRead + CacheWrite5m + CacheWrite1h;

    /// <summary>Alle Werte sind null.</summary>
    public readonly bool IstLeer => this == default;

    /// <summary>
    /// Anzahl and GegenwertUsd add up like the token counts, so a sum of rows stays a plain row.
    /// </summary>
    public static VerbrauchsWerte operator +(VerbrauchsWerte l, VerbrauchsWerte r) => new(
        l.Input + r.Input, l.Output + r.Output, l.CacheRead + r.CacheRead, l.CacheWrite5m + r.CacheWrite5m,
        l.CacheWrite1h + r.CacheWrite1h, l.Reasoning + r.Reasoning, l.Anzahl + r.Anzahl, l.GegenwertUsd + r.GegenwertUsd);
}

/// <summary>Der Schlüssel einer Zeile in einer Bucketdatei.</summary>
public readonly record struct StundenSchluessel(int Stunde, VerbrauchsQuelle Quelle, string Projekt, string Modell, string Effort);

/// <summary>Eine Zeile einer Bucketdatei.</summary>
public sealed record StundenZeile(StundenSchluessel Schluessel, VerbrauchsWerte Werte, int Charge = 0)
{
    /// <summary>
    /// Werte and Charge can be reassigned while the key stays fixed. Record equality and the hash
    /// still include them, so a row must not change while it is used as a set or dictionary key.
    /// </summary>
    public VerbrauchsWerte Werte { get; set; } = Werte;
    public int Charge { get; set; } = Charge;
    public int Stunde => Schluessel.Stunde;
}

/// <summary>Der Schlüssel einer Sitzung an einem Tag.</summary>
public readonly record struct SitzungsSchluessel(int Tag, VerbrauchsQuelle Quelle, string Sitzung, string Projekt);
