using System;
using System.Linq;

namespace AICockpit.Oberflaeche.Modell;

/// <summary>
/// Was eine Quelle für die Kennzahl-Kacheln gerade hergibt
/// (<see cref="Kennzahlengedaechtnis"/>).
/// </summary>
internal sealed record Kennzahlenbeitrag(
    string Kennung,
    bool Zeigen,
    bool Zugang,
    System.Collections.Generic.IReadOnlyList<Kennzahl>? Frisch);

/// <summary>
/// Das Gedächtnis der Kennzahl-Kacheln: was eine Quelle zuletzt hergab, bleibt
/// stehen und verblasst, solange die Quelle gerade nichts liefert,
/// aber weiter Zugang hat — bis sie sich erholt. Die Sitzungen veralten nie.
/// Zuletzt wird nach Reihenfolge und versteckten Kacheln angeordnet
/// (Obergrenze acht).
/// </summary>
internal sealed class Kennzahlengedaechtnis
{
    /// <summary>
    /// One shared instance so the remembered metrics survive across rebuilds of the tile row.
    /// </summary>
    internal static Kennzahlengedaechtnis Gemeinsam { get; } = new();

    private readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.IReadOnlyList<Kennzahl>> _gemerkt =
        new(System.StringComparer.Ordinal);

    /// <summary>
    /// Beim Wechsel zwischen Demo- und Echtbetrieb die gemerkten Kennzahlen
    /// verwerfen, damit kein Stand des anderen Betriebs stehen bleibt.
    /// </summary>
    internal void Demomodus(bool laeuft)
    {
        // Clearing only on an actual change keeps repeated calls with the same mode from wiping
        // memory every pass.
        if (laeuft == _imDemomodus)
            return;
        _imDemomodus = laeuft;
        _gemerkt.Clear();
    }

    private bool _imDemomodus;

    /// <summary>Ob die Kennzahlen einer Quelle veraltet stehen bleiben dürfen — die Sitzungen nicht.</summary>
    internal static bool KannVeralten(string kennung) => !string.Equals(kennung, "sitzungen", StringComparison.Ordinal);

    internal System.Collections.Generic.IReadOnlyList<Kennzahl> Gemerkte(string kennung) =>
        _gemerkt.TryGetValue(kennung, out var alt) ? alt : [];

    /// <summary>Alles Gemerkte verwerfen und zurück in den Echtbetrieb.</summary>
    internal void Leeren()
    {
        _gemerkt.Clear();
        _imDemomodus = false;
    }

    /// <summary>
    /// Die Kachelbeiträge dieses Durchgangs einsammeln, das Gedächtnis
    /// nachführen und die Kennzahlen anordnen.
    /// </summary>
    internal System.Collections.Generic.List<Kennzahl> Zusammenstellen(
        System.Collections.Generic.IEnumerable<Kennzahlenbeitrag> beitraege, string reihenfolge, string versteckt)
    {
        ArgumentNullException.ThrowIfNull(beitraege);
        System.Collections.Generic.IEnumerable<Kennzahl> alle = [];
        foreach (var beitrag in beitraege)
        {
            if (!beitrag.Zeigen)
            {
                // A source that is switched off loses its memory, so turning it back on never
                // shows an old value.
                _gemerkt.Remove(beitrag.Kennung);
                continue;
            }
            var frisch = beitrag.Frisch;
            // Sessions never go stale: no data for them is treated as an empty result and nothing
            // is shown.
            if (frisch is null && !KannVeralten(beitrag.Kennung))
                frisch = [];
            if (frisch is not null)
            {
                // An empty fresh result means the source truly has nothing; memory is cleared
                // rather than showing old values.
                if (frisch.Count == 0)
                    _gemerkt.Remove(beitrag.Kennung);
                else
                {
                    if (KannVeralten(beitrag.Kennung))
                        _gemerkt[beitrag.Kennung] = [.. frisch];
                    alle = alle.Concat(frisch);
                }
                continue;
            }
            // Without access the stale values would mislead, so they are dropped instead of faded.
            if (!beitrag.Zugang)
            {
                _gemerkt.Remove(beitrag.Kennung);
                continue;
            }
            // Die Quelle liefert den Schritt gerade nicht: die bekannten
            // Kennzahlen bleiben stehen, verblassen und warnen nicht mehr.
            alle = alle.Concat(Gemerkte(beitrag.Kennung).Select(k => k with { Warnt = false, Veraltet = true }));
        }
        return Kennzahlenauswahl.Anordnen(alle, reihenfolge, versteckt);
    }
}
