using AICockpit.Core;
using AICockpit.Platform;

namespace AICockpit.Oberflaeche.Modell;

/// <summary>
/// Die Karten verteilen sich auf zwei Spalten und muessen sich umsortieren lassen. Beides
/// liegt hier — aber bewusst ohne ein einziges Wort ueber Ansichten, Portraets und WPF.
/// </summary>
internal static class Kartenanordnung
{
    /// <summary>
    /// Base order for the left column; a card here starts on the left until the user moves it.
    /// </summary>
    internal static readonly IReadOnlyList<string> GrundordnungLinks = ["claude", "claude2", "anthropic", "kimi", "openrouter"];

    internal static readonly IReadOnlyList<string> GrundordnungRechts = ["chatgpt", "openai", "xai", "copilot", "deepseek"];

    /// <summary>Gibt es diese Karte ueberhaupt her — anders als <see cref="IstEingeblendet"/>.</summary>
    internal static bool IstSichtbar(string kennung, Einstellungen einstellungen) =>
        kennung switch
        {
            "claude" => true,
            "claude2" => einstellungen.ShowClaude2,
            "chatgpt" => einstellungen.ShowCodex,
            "openai" => einstellungen.ShowOpenAI,
            "anthropic" => einstellungen.ShowAnthropic,
            "kimi" => einstellungen.ShowKimi,
            "openrouter" => einstellungen.ShowOpenRouter,
            "xai" => einstellungen.ShowXAI,
            "copilot" => einstellungen.ShowCopilot,
            "deepseek" => einstellungen.ShowDeepSeek,

            // Die Sitzungskarte ist nicht Teil der Anordnung: sie ist keine dritte Spalte.
            "sitzungen" => false,
            _ => false
        };

    /// <summary>
    /// Wird die Karte gezeichnet — nicht: ob sie sich sortieren laesst.
    /// </summary>
    internal static bool IstEingeblendet(string kennung, Einstellungen einstellungen)
    {
        // IstSichtbar does not check for null itself, so the check is made here before the switch
        // is evaluated.
        ArgumentNullException.ThrowIfNull(einstellungen);

        return kennung switch
        {
            "sitzungen" => einstellungen.ShowSessions,
            "copilot" => einstellungen.ShowCopilot,
            _ => IstSichtbar(kennung, einstellungen)
        };
    }

    /// <summary>
    /// Die Karten einer Spalte, wie sie ihr nach der Anordnung gehoeren — die
    /// eingeblendeten, in ihrer Reihenfolge, die zuletzt nicht vorkamen hinten.
    /// </summary>
    internal static List<string> Spalte(bool links, Einstellungen einstellungen)
    {
        // Each column is read next to the other so that a card the user has already placed in the
        // opposite column is not added here as well.
        var (eigene, andere) = links
            ? (CardLayout.ParseOrder(einstellungen.CardOrderLeft), CardLayout.ParseOrder(einstellungen.CardOrderRight))
            : (CardLayout.ParseOrder(einstellungen.CardOrderRight), CardLayout.ParseOrder(einstellungen.CardOrderLeft));

        var grundordnung = links ? GrundordnungLinks : GrundordnungRechts;

        // Stored cards keep their saved order; a card that is switched off drops out here but
        // stays in the stored string until the next save.
        var spalte = eigene.Where(k => IstSichtbar(k, einstellungen)).ToList();

        foreach (var kennung in grundordnung)
        {
            if (!IstSichtbar(kennung, einstellungen))
            {
                continue;
            }

            // Only cards that appear in neither stored order are appended, in base order; this is
            // how cards that are newly switched on reach the end of their default column.
            if (eigene.Contains(kennung, StringComparer.Ordinal) || andere.Contains(kennung, StringComparer.Ordinal))
            {
                continue;
            }

            spalte.Add(kennung);
        }

        return spalte;
    }

    /// <summary>
    /// Nimmt <paramref name="gezogen"/> aus seiner Spalte und setzt sie an die Stelle von
    /// <paramref name="ziel"/> — in dessen Spalte, vor dessen Karte.
    /// </summary>
    internal static bool Verschiebe(string gezogen, string ziel, Einstellungen einstellungen)
    {
        // Dropping a card onto itself changes nothing and saves nothing.
        if (string.Equals(gezogen, ziel, StringComparison.Ordinal))
        {
            return false;
        }

        // Both columns are rebuilt before the move so that the card is removed from whichever
        // column holds it.
        var links = Spalte(true, einstellungen);
        var rechts = Spalte(false, einstellungen);

        // Removal happens before the target index is searched, so the index already accounts for
        // the missing card; for example, dragging index 0 onto index 2 places it before the card
        // that now sits at index 1.
        links.RemoveAll(k => string.Equals(k, gezogen, StringComparison.Ordinal));
        rechts.RemoveAll(k => string.Equals(k, gezogen, StringComparison.Ordinal));

        var indexLinks = links.FindIndex(k => string.Equals(k, ziel, StringComparison.Ordinal));

        if (indexLinks >= 0)
        {
            links.Insert(indexLinks, gezogen);
        }
        else
        {
            var indexRechts = rechts.FindIndex(k => string.Equals(k, ziel, StringComparison.Ordinal));

            // If the target is in neither visible column, nothing is saved; the removal above only
            // touched local lists.
            if (indexRechts < 0)
            {
                return false;
            }

            rechts.Insert(indexRechts, gezogen);
        }

        Sichern(links, rechts, einstellungen);

        return true;
    }

    /// <summary>
    /// Setzt <paramref name="gezogen"/> ans Ende der gewaehlten Spalte.
    /// </summary>
    /// <returns><c>false</c>, wenn sie dort schon zuletzt steht.</returns>
    internal static bool VerschiebeAnsEnde(string gezogen, bool nachLinks, Einstellungen einstellungen)
    {
        var links = Spalte(true, einstellungen);
        var rechts = Spalte(false, einstellungen);

        var ziel = nachLinks ? links : rechts;

        // The early return avoids a save when the card already sits last in that column; for an
        // empty column it always moves.
        if (ziel.Count > 0 && string.Equals(ziel[^1], gezogen, StringComparison.Ordinal))
        {
            return false;
        }

        links.RemoveAll(k => string.Equals(k, gezogen, StringComparison.Ordinal));
        rechts.RemoveAll(k => string.Equals(k, gezogen, StringComparison.Ordinal));

        if (nachLinks)
        {
            links.Add(gezogen);
        }
        else
        {
            rechts.Add(gezogen);
        }

        Sichern(links, rechts, einstellungen);

        return true;
    }

    /// <summary>Faengt die Anordnung wieder ganz vorn an.</summary>
    internal static void Zuruecksetzen(Einstellungen einstellungen)
    {
        // Empty strings make both columns fall back entirely to the base order in Spalte.
        einstellungen.CardOrderLeft = "";
        einstellungen.CardOrderRight = "";
    }

    private static void Sichern(List<string> links, List<string> rechts, Einstellungen einstellungen)
    {
        // Both columns are always saved together, because a move can take a card out of one and
        // put it into the other.
        einstellungen.CardOrderLeft = CardLayout.SerializeOrder(links);
        einstellungen.CardOrderRight = CardLayout.SerializeOrder(rechts);
    }
}
