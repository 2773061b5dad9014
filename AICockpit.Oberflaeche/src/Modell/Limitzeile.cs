/*
 * Builds one display row for a usage-limit window, computing every value once in the constructor.
 * It sets the shown percentage (used or remaining), a threshold colour, the reset text, an
 * optional time marker that splits the bar, a history series and a projection. Vorwarnung later
 * decides, against a given time, whether the projection should be raised as an early warning.
 */
using AICockpit.Core;

namespace AICockpit.Oberflaeche.Modell;

public sealed class Limitzeile
{
    /// <summary>
    /// The default of 1 lets the "after" part fill the bar when no time marker is computed, because
    /// ZeitmarkeVor then stays 0.
    /// </summary>
    public double ZeitmarkeNach { get; } = 1;

    internal Limitzeile(string titel, LimitWindow fenster, double warnSchwelle, double kritischSchwelle,
        ProzentAnzeige anzeige,
        string? nebentext = null, IReadOnlyList<double>? verlauf = null, string? hochrechnung = null,
        bool zeitmarke = false, DateTimeOffset? jetzt = null, bool tempo = false)
    {
        ArgumentNullException.ThrowIfNull(fenster);
        Titel = titel;
        Prozent = ProzentAnzeigeRegel.Wert(anzeige, fenster.UsedPercent);
        Verbraucht = fenster.UsedPercent;
        ProzentText = Texte.AnteilMitWort(fenster.UsedPercent, anzeige);
        // The thresholds compare the raw used share, not the displayed value. With warn 80,
        // critical 95 and 85 used, the colour is "orange" even in remaining mode.
        Farbschluessel = fenster.UsedPercent >= kritischSchwelle ? "red"
            : fenster.UsedPercent >= warnSchwelle ? "orange" : "accent";

        var jetztWert = jetzt ?? DateTimeOffset.UtcNow;
        // An explicit nebentext wins. A future reset shows the time plus the time remaining, a
        // past reset shows only the time, and a missing ResetsAt gives null.
        Zuruecksetzung = nebentext ?? (fenster.ResetsAt is { } ende
            ? (ende > jetztWert
                ? Texte.ZuruecksetzungMitRest(Texte.Zeitpunkt(ende), ende - jetztWert)
                : Texte.KurzinfoZuruecksetzung(Texte.Zeitpunkt(ende)))
            : null);

        if (zeitmarke && Zeitmarke.Berechnen(fenster, jetztWert) is { } tm)
        {
            HatZeitmarke = true;
            ZeitmarkeVor = tm.Position(anzeige);
            ZeitmarkeNach = 1.0 - ZeitmarkeVor;
            Planlage = Texte.Planlage(tm);
            UeberPlan = tm.Lage == AICockpit.Core.Planlage.UeberPlan;
        }
        // Fewer than two points gives no series. In remaining mode each point is converted the
        // same way as Prozent.
        Verlauf = verlauf is { Count: >= 2 }
            ? (anzeige == ProzentAnzeige.Verbleibend
                ? verlauf.Select(w => ProzentAnzeigeRegel.Wert(anzeige, w)).ToList().AsReadOnly()
                : verlauf)
            : null;
        // The tempo projection is computed only when no projection text was passed and tempo or
        // zeitmarke is requested. A passed-in text always warns and is marked as coming from
        // history.
        if (hochrechnung is null && (tempo || zeitmarke)
            && Tempo.Berechnen(fenster, jetztWert) is { } tempowert)
        {
            Tempo = tempowert;
            Hochrechnung = Texte.TempoText(tempowert);
            HochrechnungWarnt = tempowert.Knapp(95);
        }
        else
        {
            Hochrechnung = hochrechnung;
            HochrechnungWarnt = hochrechnung is not null;
            HochrechnungAusVerlauf = hochrechnung is not null;
        }
    }

    public Tempo? Tempo { get; }

    public bool HochrechnungAusVerlauf { get; }

    /// <summary>
    /// A history-based projection is always returned. A computed one is returned only when VollUm
    /// lies strictly between now plus 5 minutes and now plus 4 hours. At 12:00, full at 12:03 gives
    /// null and full at 14:00 gives the text. A null Tempo makes both comparisons false.
    /// </summary>
    internal string? Vorwarnung(DateTimeOffset jetzt) =>
        HochrechnungAusVerlauf ? Hochrechnung
        : Hochrechnung is not null && jetzt.Add(VorwarnungFruehestens) < Tempo?.VollUm
            && Tempo?.VollUm < jetzt.Add(VorwarnungSpaetestens) ? Hochrechnung : null;

    internal static readonly TimeSpan VorwarnungFruehestens = TimeSpan.FromMinutes(5);

    internal static readonly TimeSpan VorwarnungSpaetestens = TimeSpan.FromHours(4);

    public string Titel { get; }

    public double Prozent { get; }

    /// <summary>Der verbrauchte Anteil ungerundet, an dem die Schwellen messen — gleich welche Anzeige.</summary>
    internal double Verbraucht { get; }

    public string ProzentText { get; }
    public string Farbschluessel { get; }
    public string? Zuruecksetzung { get; }
    public IReadOnlyList<double>? Verlauf { get; }
    public string? Hochrechnung { get; }

    public bool HochrechnungWarnt { get; }

    public bool HatZeitmarke { get; }

    public double ZeitmarkeVor { get; }

    public string? Planlage { get; }

    public bool UeberPlan { get; }

    public string PlanFarbschluessel => UeberPlan ? "orange" : "faint";
}
