/*
 * Declares the JSON shapes for stored reading state: a Lesestand holds DateiStand entries and
 * GespeicherterPunkt values keyed by string, plus a Kompakt map of longs, while OffeneCharge pairs
 * a batch number with a list of file names. Properties map to short or one-letter JSON keys, so
 * renaming a C# property leaves the stored format unchanged, but changing a key does not.
 */
using System.Text.Json.Serialization;

namespace AICockpit.Core.Verbrauch;

internal sealed class DateiStand
{
    [JsonPropertyName("q")] public VerbrauchsQuelle Quelle { get; set; }
    [JsonPropertyName("g")] public long Groesse { get; set; }
    [JsonPropertyName("t")] public long Geaendert { get; set; }
    [JsonPropertyName("o")] public long Offset { get; set; }
    [JsonPropertyName("k")] public Dateikopf? Kopf { get; set; }
    [JsonPropertyName("p")] public string? Projekt { get; set; }
    [JsonPropertyName("x")] public CodexLesestand? Codex { get; set; }
}

internal sealed class GespeicherterPunkt
{
    /// <summary>
    /// System.Text.Json uses this parameterless constructor when reading, then fills the properties
    /// through their setters.
    /// </summary>
    public GespeicherterPunkt() { }
    public GespeicherterPunkt(Messpunkt p)
    {
        Zeit = p.Zeit;
        Prozent = p.Prozent;
        ResetsAt = p.ResetsAt;
    }
    [JsonPropertyName("z")] public DateTimeOffset Zeit { get; set; }
    [JsonPropertyName("p")] public double Prozent { get; set; }
    [JsonPropertyName("r")] public DateTimeOffset? ResetsAt { get; set; }
    /// <summary>
    /// Builds a new Messpunkt from the three stored values on each read, reversing the copying
    /// constructor; JsonIgnore keeps it out of the JSON.
    /// </summary>
    [JsonIgnore] public Messpunkt Punkt { get => new(Zeit, Prozent, ResetsAt); }
}

internal sealed class Lesestand
{
    /// <summary>
    /// Stored JSON without a "version" key keeps the value 1 after reading.
    /// </summary>
    [JsonPropertyName("version")] public int Version { get; set; } = 1;
    [JsonPropertyName("charge")] public int Charge { get; set; }
    [JsonPropertyName("gesichertSeit")] public DateTimeOffset? GesichertSeit { get; set; }
    [JsonPropertyName("dateien")] public Dictionary<string, DateiStand> Dateien { get; set; } = new(StringComparer.Ordinal);
    [JsonPropertyName("mess")] public Dictionary<string, GespeicherterPunkt> Mess { get; set; } = new(StringComparer.Ordinal);
    [JsonPropertyName("kompakt")] public Dictionary<string, long> Kompakt { get; set; } = new(StringComparer.Ordinal);
    [JsonPropertyName("letzteAktualisierung")] public DateTimeOffset? LetzteAktualisierung { get; set; }
    [JsonPropertyName("letzteBereinigung")] public DateTimeOffset? LetzteBereinigung { get; set; }
    [JsonPropertyName("aeltesteStunde")] public int? AeltesteStunde { get; set; }
}

internal sealed class OffeneCharge
{
    [JsonPropertyName("charge")] public int Charge { get; set; }
    [JsonPropertyName("dateien")] public List<string> Dateien { get; set; } = new();
}
