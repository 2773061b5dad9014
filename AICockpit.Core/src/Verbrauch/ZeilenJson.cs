/*
 * Turns hour, session and measurement rows into compact one-line UTF-8 JSON and reads them back
 * from a JsonElement. The three Kodiere overloads and the matching Lies methods share the same
 * short keys. The writers leave out optional keys (effort, reasoning, bis, z, s) when they hold
 * the empty, zero or absent value. The readers get fields through Text, Ganz and Bruch, which give
 * null or 0 for a missing or wrongly typed property, so only the key fields can make a row come
 * back as null. Charge reads just the "b" key.
 */
using System.Text;
using System.Text.Json;

namespace AICockpit.Core.Verbrauch;

/// <summary>
/// Die kompakte JSON-Form der Zeilen in der Datenbank: Stundenzeilen, Sitzungszeilen und
/// Messzeilen, jeweils mit der Charge unter dem Schlüssel <c>"b"</c>.
/// </summary>
internal static class ZeilenJson
{
    /// <summary>
    /// One options instance serves all writers. Validation stays on, so an unbalanced object makes
    /// the writer throw instead of producing broken JSON.
    /// </summary>
    private static readonly JsonWriterOptions Schreiben = new() { Indented = false, SkipValidation = false };

    /// <summary>Die Form der Zeilen <c>verbrauch</c>.</summary>
    public static byte[] Kodiere(StundenZeile z)
    {
        using var ms = new MemoryStream();
        // The writer has its own block so that disposing it flushes its buffered bytes into the
        // stream before ToArray reads the stream.
        using (var w = new Utf8JsonWriter(ms, Schreiben))
        {
            w.WriteStartObject();
            w.WriteNumber("b", z.Charge);
            w.WriteString("t", UtcStunde.Text(z.Schluessel.Stunde));
            w.WriteString("q", VerbrauchsQuelleText.Roh(z.Schluessel.Quelle));
            w.WriteString("p", z.Schluessel.Projekt);
            w.WriteString("m", z.Schluessel.Modell);
            // An empty effort is left out, and LiesStunde turns a missing "e" back into "", so the
            // value survives the round trip.
            if (z.Schluessel.Effort.Length > 0) w.WriteString("e", z.Schluessel.Effort);
            var x = z.Werte;
            w.WriteNumber("input", x.Input);
            w.WriteNumber("output", x.Output);
            w.WriteNumber("cacheRead", x.CacheRead);
            w.WriteNumber("cacheWrite5m", x.CacheWrite5m);
            w.WriteNumber("cacheWrite1h", x.CacheWrite1h);
            // A reasoning count of 0 is left out, and Ganz returns 0 for the missing key, which
            // gives back the same value.
            if (x.Reasoning != 0) w.WriteNumber("reasoning", x.Reasoning);
            w.WriteNumber("anzahl", x.Anzahl);
            // NaN und Unendlich kann JSON nicht tragen; sie werden als 0 geschrieben.
            w.WriteNumber("gegenwertUSD", EndlichOderNull(x.GegenwertUsd));
            w.WriteEndObject();
        }
        return ms.ToArray();
    }

    /// <summary>Wie <see cref="Kodiere(StundenZeile)"/>, für die Sitzungszeilen.</summary>
    public static byte[] Kodiere(SitzungsZeile z)
    {
        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms, Schreiben))
        {
            w.WriteStartObject();
            w.WriteNumber("b", z.Charge);
            w.WriteString("d", UtcStunde.TagText(z.Schluessel.Tag));
            w.WriteString("q", VerbrauchsQuelleText.Roh(z.Schluessel.Quelle));
            w.WriteString("s", z.Schluessel.Sitzung);
            w.WriteString("p", z.Schluessel.Projekt);
            w.WriteNumber("anzahl", z.Anzahl);
            w.WriteNumber("rohTokens", z.RohTokens);
            w.WriteNumber("gegenwertUSD", EndlichOderNull(z.GegenwertUsd));
            w.WriteEndObject();
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Die Form der Zeilen <c>verbrauchsmessung</c>. <c>"bis"</c> steht nur, wenn es
    /// von <c>"t"</c> abweicht; Projekt, Modell und Effort nur, wenn die Messung ein Ziel hat.
    /// </summary>
    public static byte[] Kodiere(MessZeile z)
    {
        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms, Schreiben))
        {
            w.WriteStartObject();
            w.WriteNumber("b", z.Charge);
            w.WriteString("r", MessReiheInfo.Roh(z.Schluessel.Reihe));
            w.WriteString("t", UtcStunde.Text(z.Schluessel.Von));
            // When Von equals Bis, no "bis" is written, and LiesMessung then uses the start value
            // for the end.
            if (z.Schluessel.Bis != z.Schluessel.Von)
            {
                w.WriteString("bis", UtcStunde.Text(z.Schluessel.Bis));
            }
            if (z.Schluessel.Ziel is { } ziel)
            {
                w.WriteString("p", ziel.Projekt);
                w.WriteString("m", ziel.Modell);
                if (ziel.Effort.Length > 0) w.WriteString("e", ziel.Effort);
            }
            w.WriteNumber("d", EndlichOderNull(z.Delta));
            // Zero resets are left out, and reading gives 0 again through Ganz.
            if (z.Resets != 0) w.WriteNumber("z", z.Resets);
            w.WriteNumber("n", z.Punkte);
            // A null Stand writes no "s", and Bruch reads the missing key back as null. A
            // non-finite Stand is written as 0, so it reads back as 0, not null.
            if (z.Stand is { } s) w.WriteNumber("s", EndlichOderNull(s));
            w.WriteEndObject();
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Die Zeile nach dieser Form, oder <c>null</c>, wenn Stunde, Quelle, Projekt oder
    /// Modell fehlen oder nicht lesbar sind.
    /// </summary>
    public static StundenZeile? LiesStunde(JsonElement o)
    {
        // Each pattern fails on null, so a missing or non-string key, or an hour or source that
        // cannot be parsed, rejects the whole row.
        if (UtcStunde.Parse(Text(o, "t")) is not { } stunde
            || VerbrauchsQuelleText.Aus(Text(o, "q")) is not { } quelle
            || Text(o, "p") is not { } pName || Text(o, "m") is not { } mName)
        {
            return null;
        }
        var schluessel = new StundenSchluessel(
            stunde, quelle, VerbrauchsName.Normiert(pName), VerbrauchsName.Normiert(mName),
            Text(o, "e") ?? "");
        var werte = new VerbrauchsWerte(
            Ganz(o, "input"), Ganz(o, "output"), Ganz(o, "cacheRead"),
            Ganz(o, "cacheWrite5m"), Ganz(o, "cacheWrite1h"), Ganz(o, "reasoning"),
            Ganz(o, "anzahl"), Bruch(o, "gegenwertUSD") ?? 0.0);
        // The batch comes from Ganz, so a missing or non-integer "b" yields batch 0.
        return new StundenZeile(schluessel, werte, (int)Ganz(o, "b"));
    }

    public static SitzungsZeile? LiesSitzung(JsonElement o)
    {
        if (UtcStunde.ParseTag(Text(o, "d")) is not { } tag
            || VerbrauchsQuelleText.Aus(Text(o, "q")) is not { } quelle
            || Text(o, "p") is not { } pName || Text(o, "s") is not { } sitzung)
        {
            return null;
        }
        return new SitzungsZeile(
            new SitzungsSchluessel(tag, quelle, sitzung, VerbrauchsName.Normiert(pName)),
            Ganz(o, "anzahl"), Ganz(o, "rohTokens"), Bruch(o, "gegenwertUSD") ?? 0.0,
            (int)Ganz(o, "b"));
    }

    /// <summary>
    /// Die Messzeile, oder <c>null</c>, wenn Beginn oder Reihe fehlen. Ein fehlendes
    /// <c>"bis"</c> gilt als der Beginn, ein negatives Delta als 0.
    /// </summary>
    public static MessZeile? LiesMessung(JsonElement o)
    {
        if (UtcStunde.Parse(Text(o, "t")) is not { } von
            || MessReiheInfo.Aus(Text(o, "r")) is not { } reihe)
        {
            return null;
        }
        // A missing or unparsable "bis" falls back to the start. Math.Max below also keeps an end
        // that lies before the start from coming through, because the end then becomes the start.
        var bis = UtcStunde.Parse(Text(o, "bis")) ?? von;
        MessZiel? ziel = null;
        // A target exists only when "p" is present. A missing "m" becomes the normalised empty
        // string, and a missing "e" becomes "".
        if (Text(o, "p") is { } p)
        {
            ziel = new MessZiel(
                VerbrauchsName.Normiert(p), VerbrauchsName.Normiert(Text(o, "m") ?? ""),
                Text(o, "e") ?? "");
        }
        return new MessZeile(
            new MessSchluessel(reihe, von, Math.Max(von, bis), ziel),
            Math.Max(0, Bruch(o, "d") ?? 0), (int)Ganz(o, "z"), (int)Ganz(o, "n"),
            Bruch(o, "s"), (int)Ganz(o, "b"));
    }

    /// <summary>Die Charge einer Zeile, ohne ihren übrigen Inhalt zu lesen.</summary>
    public static int? Charge(JsonElement o)
    {
        // Only a JSON number that fits a whole long counts. A string "b", a fraction such as 1.5,
        // or a missing key gives null.
        if (!o.TryGetProperty("b", out var wert) || wert.ValueKind != JsonValueKind.Number
            || !wert.TryGetInt64(out var v))
        {
            return null;
        }
        // Values outside int range are clamped rather than wrapped, so 5000000000 becomes
        // int.MaxValue.
        return (int)Math.Clamp(v, int.MinValue, int.MaxValue);
    }

    /// <summary>
    /// Returns null for a missing key and for any non-string kind, including JSON null.
    /// </summary>
    internal static string? Text(JsonElement o, string name)
        => o.TryGetProperty(name, out var wert) && wert.ValueKind == JsonValueKind.String
            ? wert.GetString()
            : null;

    /// <summary>
    /// Returns 0 for a missing key, a non-number, a fraction, or a number outside long range.
    /// </summary>
    internal static long Ganz(JsonElement o, string name)
        => o.TryGetProperty(name, out var wert) && wert.ValueKind == JsonValueKind.Number
           && wert.TryGetInt64(out var v)
            ? v
            : 0;

    /// <summary>
    /// Returns null for a missing, non-numeric or non-finite value, so callers pick their own
    /// default with ??.
    /// </summary>
    internal static double? Bruch(JsonElement o, string name)
        => o.TryGetProperty(name, out var wert) && wert.ValueKind == JsonValueKind.Number
           && wert.TryGetDouble(out var v) && double.IsFinite(v)
            ? v
            : null;

    /// <summary>Der Wert, wenn er endlich ist, sonst 0.</summary>
    private static double EndlichOderNull(double d) => double.IsFinite(d) ? d : 0.0;
}
