using System;
using System.Linq;
using AICockpit.Core;

namespace AICockpit.Oberflaeche.Modell;

/// <summary>
/// Die reine Berechnung hinter der Kennzahlen-Reihe: welche
/// Kennzahl zu welcher Kachelkennung gehört, in welcher Reihenfolge die Kacheln
/// stehen, welche gerade versteckt sind — und die 8-Kachel-Obergrenze. Rein,
/// ohne UI und ohne Speicher.
/// </summary>
internal static class Kennzahlenauswahl
{
    /// <summary>
    /// Die feste Obergrenze — die ersten 8 in Reihenfolge werden gezeigt, der
    /// Rest fällt weg.
    /// </summary>
    internal const int MaxKacheln = 8;

    /// <summary>
    /// Die Kachelkennung hinter einer rohen Kennzahl-Id — <c>claude-5h</c>→
    /// <c>claude5h</c>, <c>copilot-month-cur-included</c>→
    /// <c>copilotRequests</c>; eine unbekannte Variante → <c>null</c>.
    /// </summary>
    internal static string? Kachel(string kennzahlId)
    {
        // Only the first dash splits: "claude-7d-opus" gives source "claude" and rest "7d-opus".
        ArgumentNullException.ThrowIfNull(kennzahlId);
        var erst = kennzahlId.IndexOf('-', StringComparison.Ordinal);
        var quelle = erst < 0 ? kennzahlId : kennzahlId[..erst];
        var rest = erst < 0 ? string.Empty : kennzahlId[(erst + 1)..];
        // claude and claude2 feed the same tiles, so both sources' 5h values land on one tile id
        // and are shown side by side.
        if (quelle is "claude" or "claude2")
        {
            if (rest == "5h")
                return Kennzahlenkachel.Claude5h;
            if (rest == "7d")
                return Kennzahlenkachel.Claude7d;
            // Any 7d sub-variant, such as a per-model window, goes to the model tile; a bare "7d"
            // is caught above first.
            if (rest.StartsWith("7d-", StringComparison.Ordinal))
                return Kennzahlenkachel.Claude7dModelle;
        }
        // Matching is ordinal and exact, so "openai-Monat" or "sitzungen-x" yields null, while any
        // copilot suffix maps to the requests tile.
        return (quelle, rest) switch
        {
            ("chatgpt", "5h") => Kennzahlenkachel.ChatGpt5h,
            ("openai", "monat") => Kennzahlenkachel.OpenAiMonat,
            ("openai", "guthaben") => Kennzahlenkachel.OpenAiGuthaben,
            ("anthropic", "monat") => Kennzahlenkachel.AnthropicMonat,
            ("sitzungen", "") => Kennzahlenkachel.Sitzungen,
            ("copilot", _) => Kennzahlenkachel.CopilotAnfragen,
            _ => null,
        };
    }

    /// <summary>
    /// Die Reihenfolge aus dem Speicher — nur bekannte, nicht doppelte
    /// Kennungen, dann der Rest der Vorgabereihenfolge (so gewinnt auch eine
    /// bei einem früheren Programmstand gespeicherte Liste unbeschadet).
    /// </summary>
    internal static System.Collections.Generic.List<string> Reihenfolge(string gespeichert)
    {
        var reihe = new System.Collections.Generic.List<string>();
        var bekannt = new System.Collections.Generic.HashSet<string>(Kennzahlenkachel.Vorgabe, System.StringComparer.Ordinal);
        foreach (var teil in (gespeichert ?? string.Empty).Split(','))
        {
            var kennung = teil.Trim();
            // Unknown or repeated ids are dropped silently, so a stale or hand-edited list can
            // never add or double a tile.
            if (kennung.Length > 0 && bekannt.Contains(kennung) && !reihe.Contains(kennung, System.StringComparer.Ordinal))
                reihe.Add(kennung);
        }
        // Known ids missing from the saved list are appended in default order, so the result
        // always holds all nine ids exactly once.
        foreach (var kennung in Kennzahlenkachel.Vorgabe)
        {
            if (!reihe.Contains(kennung, System.StringComparer.Ordinal))
                reihe.Add(kennung);
        }
        return reihe;
    }

    /// <summary>Die gespeicherten versteckten Kacheln als Kennungsmenge — nur bekannte.</summary>
    internal static System.Collections.Generic.HashSet<string> Versteckt(string gespeichert)
    {
        var versteckt = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        foreach (var teil in (gespeichert ?? string.Empty).Split(','))
        {
            var kennung = teil.Trim();
            // Only known ids count; an empty string yields one empty part, which the length check
            // skips, so nothing is hidden.
            if (kennung.Length > 0 && Kennzahlenkachel.Vorgabe.Contains(kennung, System.StringComparer.Ordinal))
                versteckt.Add(kennung);
        }
        return versteckt;
    }

    /// <summary>
    /// Die sichtbaren Kennzahlen in Kachelreihenfolge, nach Kachelkennung
    /// gruppiert; Kennzahlen ohne Kachelkennung kommen ans Ende. Darüber die
    /// feste Obergrenze.
    /// </summary>
    internal static System.Collections.Generic.List<Kennzahl> Anordnen(
        System.Collections.Generic.IEnumerable<Kennzahl> vorhanden,
        string reihenfolge,
        string versteckt)
    {
        ArgumentNullException.ThrowIfNull(vorhanden);
        // The input is buffered once because it is walked nine times plus once more; a lazily
        // concatenated sequence would otherwise be re-evaluated each pass.
        System.Collections.Generic.IReadOnlyList<Kennzahl> quelle = vorhanden switch
        {
            System.Collections.Generic.IReadOnlyList<Kennzahl> l => l,
            _ => new System.Collections.Generic.List<Kennzahl>(vorhanden),
        };
        var reihe = Reihenfolge(reihenfolge);
        var verdeckt = Versteckt(versteckt);
        var anzeige = new System.Collections.Generic.List<Kennzahl>();
        foreach (var kennung in reihe)
        {
            if (verdeckt.Contains(kennung))
                continue;
            // Several metrics can share one tile id; all of them are added together at that tile's
            // position, each counting toward the cap.
            foreach (var kennzahl in quelle)
            {
                if (string.Equals(Kennzahlenauswahl.Kachel(kennzahl.Id), kennung, System.StringComparison.Ordinal))
                    anzeige.Add(kennzahl);
            }
        }
        // Metrics without a tile id are never hidden and always follow the tiled ones, so they
        // only show when fewer than eight tiled metrics precede them.
        foreach (var kennzahl in quelle)
        {
            if (Kennzahlenauswahl.Kachel(kennzahl.Id) is null)
                anzeige.Add(kennzahl);
        }
        // The cap counts metrics, not tile ids: e.g. three claude5h metrics plus five others fill
        // all eight places.
        return [.. anzeige.Take(MaxKacheln)];
    }

    /// <summary>Die Reihenfolge mit <paramref name="kachel"/> um <paramref name="um"/> Schritte verschoben.</summary>
    internal static string Verschieben(string kachel, int um, string gespeichert)
    {
        var reihe = Reihenfolge(gespeichert);
        var stelle = reihe.IndexOf(kachel);
        if (stelle < 0)
            return CardLayout.SerializeOrder(reihe);
        var ziel = stelle + um;
        // A move past either end is ignored rather than clamped; the order is still returned
        // normalized.
        if (ziel < 0 || ziel >= reihe.Count)
            return CardLayout.SerializeOrder(reihe);
        // Remove before insert: ziel indexes the list without the tile, which for one step up or
        // down lands it exactly one place over.
        reihe.RemoveAt(stelle);
        reihe.Insert(ziel, kachel);
        return CardLayout.SerializeOrder(reihe);
    }

    /// <summary>
    /// Kachel sichtbar/versteckt umschalten — die neue Liste der versteckten
    /// Kacheln in Vorgabereihenfolge; eine fremde Kennung bleibt außen vor.
    /// </summary>
    internal static string Umschalten(string kachel, bool sichtbar, string gespeichert)
    {
        var versteckt = Versteckt(gespeichert);
        if (sichtbar)
            versteckt.Remove(kachel);
        else if (Kennzahlenkachel.Vorgabe.Contains(kachel, System.StringComparer.Ordinal))
            versteckt.Add(kachel);
        // Writing in default order keeps the stored string stable regardless of toggle history.
        return CardLayout.SerializeOrder(Kennzahlenkachel.Vorgabe.Where(k => versteckt.Contains(k)));
    }
}
