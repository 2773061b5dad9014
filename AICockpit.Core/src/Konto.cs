using System.Security.Cryptography;
using System.Text.Json;

namespace AICockpit.Core;

/// <summary>Die zwei Claude-Konten: Stichwort, Zugang, Namen und Zeichen je Konto.</summary>
public static class Konto
{
    /// <summary>Beide Konten in fester Reihenfolge.</summary>
    public static readonly IReadOnlyList<KontoKennung> Alle = new KontoKennung[]
        { KontoKennung.Eins, KontoKennung.Zwei };

    /// <summary>Das Stichwort des Kontos.</summary>
    public static string Kennung(KontoKennung konto) => konto switch
    {
        KontoKennung.Eins => "claude",
        KontoKennung.Zwei => "claude2",
        _ => throw new ArgumentOutOfRangeException(nameof(konto)),
    };

    /// <summary>Das Anmeldedaten-Ziel des Kontos.</summary>
    public static string Zugang(KontoKennung konto) => konto switch
    {
        KontoKennung.Eins => "claude-oauth",
        KontoKennung.Zwei => "claude-oauth-2",
        _ => throw new ArgumentOutOfRangeException(nameof(konto)),
    };

    /// <summary>Der Vorgabename des Kontos, den die Karte zeigt.</summary>
    public static string Vorgabename(KontoKennung konto) => konto switch
    {
        KontoKennung.Eins => "Claude",
        KontoKennung.Zwei => "Claude 2",
        _ => throw new ArgumentOutOfRangeException(nameof(konto)),
    };

    /// <summary>Der Schlüssel des gespeicherten Namens des Kontos.</summary>
    public static string Namensschluessel(KontoKennung konto) => konto switch
    {
        KontoKennung.Eins => "claudeName",
        KontoKennung.Zwei => "claude2Name",
        _ => throw new ArgumentOutOfRangeException(nameof(konto)),
    };

    /// <summary>Der knappe Umschalt-Name des Kontos.</summary>
    public static string Zeichen(KontoKennung konto) => konto switch
    {
        KontoKennung.Eins => "C",
        KontoKennung.Zwei => "C2",
        _ => throw new ArgumentOutOfRangeException(nameof(konto)),
    };

    /// <summary>
    /// Der Name, den das Konto zeigt: der gespeicherte, auf 24 Zeichen gestutzt – oder der
    /// Vorgabename, wenn nichts steht.
    /// </summary>
    public static string Anzeigename(KontoKennung konto, string? gespeichert)
    {
        // A null or whitespace-only stored name counts as empty and falls back to the default
        // name.
        var name = (gespeichert ?? string.Empty).Trim();
        if (name.Length == 0) return Vorgabename(konto);
        // Truncation counts UTF-16 code units, so a surrogate pair at position 24 can be split.
        return name.Length <= 24 ? name : name[..24];
    }

    /// <summary>Das Konto eines Kartenstichworts, sonst <c>null</c>.</summary>
    public static KontoKennung? AusKarte(string kartenkennung) => kartenkennung switch
    {
        "claude" => KontoKennung.Eins,
        "claude2" => KontoKennung.Zwei,
        _ => null,
    };
}
