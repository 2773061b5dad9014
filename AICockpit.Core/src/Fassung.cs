using System.Globalization;
using System.Reflection;

namespace AICockpit.Core;

/// <summary>
/// Eine semantische Fassung nach <see href="https://semver.org"/>:
/// <c>Haupt.Neben.Flick</c> mit optionalem Vorab-Anhang <c>-rc.1</c> und ohne
/// jede Build-Nummer im Angebot.
///
/// Die Ordnung ist absichtlich total: Die Fassung, die jemand gerade benutzt,
/// und das Angebot, das bereitliegt, müssen sich vergleichen lassen – auch
/// dann, wenn der Vorab-Anhang Zahlen enthält.
/// </summary>
public sealed record Fassung(
    int    Haupt,
    int    Neben,
    int    Flick,
    string? Vorab = null) : IComparable<Fassung>
{
    /// <summary>
    /// Liest Werte wie <c>1.4.2</c>, <c>v1.4.2</c>, <c>1.4.2-rc.1</c> oder
    /// <c>1.4.2+build.7</c>. Alles, was sich nicht eindeutig als semantische
    /// Fassung deuten lässt, liefert <c>null</c> – nie eine Schätzung.
    /// </summary>
    public static Fassung? Lesen(string? text)
    {
        // Null, empty or whitespace-only input yields null rather than throwing.
        if (string.IsNullOrWhiteSpace(text)) return null;

        var arbeitstext = text.Trim();
        // Only one leading v or V is dropped, so "vv1.2.3" fails in the number check below.
        if (arbeitstext.StartsWith('v') || arbeitstext.StartsWith('V'))
            arbeitstext = arbeitstext[1..];

        // Build-Metadaten (+...) sind zwar Teil der semantischen Fassung, aber
        // für den Vergleich bedeutungslos.
        var plusIndex = arbeitstext.IndexOf('+', StringComparison.Ordinal);
        // Build metadata is cut before the hyphen is searched, so a hyphen inside "+build-7" never
        // counts as a pre-release.
        if (plusIndex >= 0) arbeitstext = arbeitstext[..plusIndex];

        string? vorab = null;
        // The first hyphen splits, so "1.4.2-rc-1" keeps "rc-1" as one pre-release tag.
        var minusIndex = arbeitstext.IndexOf('-', StringComparison.Ordinal);
        if (minusIndex >= 0)
        {
            vorab      = arbeitstext[(minusIndex + 1)..];
            arbeitstext = arbeitstext[..minusIndex];

            // An empty tag or an empty dot-separated part, as in "1.4.2-" or "1.4.2-rc..1", is
            // rejected.
            if (vorab.Length == 0 || vorab.Split('.').Any(t => t.Length == 0))
                return null;
        }

        var stuecke = arbeitstext.Split('.');
        // Two parts are accepted too: "1.4" reads as 1.4.0 because the third slot stays 0.
        if (stuecke.Length is not (2 or 3)) return null;

        var zahlen = new int[3];
        for (var i = 0; i < stuecke.Length; i++)
        {
            // NumberStyles.None allows no sign, spaces or separators, so "-1" or " 2" in the core
            // fails; values above int.MaxValue fail as well.
            if (!int.TryParse(stuecke[i], NumberStyles.None, CultureInfo.InvariantCulture, out zahlen[i]))
                return null;
        }

        return new Fassung(zahlen[0], zahlen[1], zahlen[2], vorab);
    }

    /// <summary>
    /// Fassung der ausgelieferten Baugruppe.
    ///
    /// Bevorzugt die Anzeige-Fassung. Lässt sie sich nicht lesen, gilt die
    /// Fassung aus dem Namen der Baugruppe.
    /// </summary>
    public static Fassung? AusBaugruppe(Assembly baugruppe)
    {
        ArgumentNullException.ThrowIfNull(baugruppe);

        var anzeige = Lesen(baugruppe
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion);
        if (anzeige is not null) return anzeige;

        var version = baugruppe.GetName().Version;
        // Version.Build is -1 when the assembly name has only two parts; Math.Max turns that into
        // 0.
        return version is null ? null : new Fassung(version.Major, version.Minor, Math.Max(0, version.Build));
    }

    public bool IstVorab => !string.IsNullOrEmpty(Vorab);

    public int CompareTo(Fassung? other)
    {
        // Any version sorts after null.
        if (other is null) return 1;

        // Tuple comparison orders by major, then minor, then patch.
        var basis = (Haupt, Neben, Flick).CompareTo((other.Haupt, other.Neben, other.Flick));
        if (basis != 0) return basis;

        // Laut SemVer 2.0: Fassung mit Vorab-Anhang ist *vor* der Fassung ohne –
        // 1.4.2-rc.1 < 1.4.2.
        if (!IstVorab) return other.IstVorab ? 1 : 0;
        // Only this side has a pre-release tag here, so it sorts first.
        if (!other.IstVorab) return -1;

        var meine  = Vorab!.Split('.');
        var andere = other.Vorab!.Split('.');

        for (var i = 0; i < Math.Min(meine.Length, andere.Length); i++)
        {
            var meines  = meine[i];
            var andersA = andere[i];

            int vergleich;
            // Numeric parts compare as long, so "rc.10" sorts after "rc.9", which plain text
            // comparison would reverse.
            if (long.TryParse(meines, NumberStyles.None, CultureInfo.InvariantCulture, out var zahlA) &&
                long.TryParse(andersA, NumberStyles.None, CultureInfo.InvariantCulture, out var zahlB))
            {
                vergleich = zahlA.CompareTo(zahlB);
            }
            else if (long.TryParse(meines, NumberStyles.None, CultureInfo.InvariantCulture, out _))
            {
                vergleich = -1;                          // Zahlenstücke kommen zuerst
            }
            else if (long.TryParse(andersA, NumberStyles.None, CultureInfo.InvariantCulture, out _))
            {
                vergleich = 1;
            }
            else
            {
                vergleich = string.CompareOrdinal(meines, andersA);
            }

            // Math.Sign keeps the result at -1, 0 or 1, since CompareOrdinal may return any
            // magnitude.
            if (vergleich != 0) return Math.Sign(vergleich);
        }

        // Der kürzere Anhang ist kleiner – 1.4.2-rc.1 < 1.4.2-rc.1.5.
        return meine.Length.CompareTo(andere.Length);
    }

    /// <summary>
    /// Invariant culture keeps the digits free of local formatting; the tag is appended unchanged.
    /// </summary>
    public override string ToString() =>
        string.Create(CultureInfo.InvariantCulture, $"{Haupt}.{Neben}.{Flick}") + (IstVorab ? $"-{Vorab}" : string.Empty);
}
