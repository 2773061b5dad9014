namespace AICockpit.Core.Verbrauch;

/// <summary>Ein Abschnitt einer Messreihe mit seinem Zuwachs und ob er einen Reset enthält.</summary>
public readonly record struct MessIntervall(DateTimeOffset Von, DateTimeOffset Bis, double Delta, bool Reset);

/// <summary>Der Verbrauch einer Stunde zu einem Schlüssel, mit den Anteilen an den Messfenstern.</summary>
public sealed class VerbrauchsPosten
{
    /// <summary>
    /// The shares and measured flags start at 0 and false; the code that works out the windows sets
    /// them afterwards.
    /// </summary>
    public VerbrauchsPosten(StundenSchluessel schluessel, VerbrauchsWerte werte)
    {
        Schluessel = schluessel;
        Werte = werte;
    }

    public StundenSchluessel Schluessel { get; }

    public VerbrauchsWerte Werte { get; set; }

    public double Anteil5h { get; set; }

    public double Anteil7d { get; set; }

    public bool Gemessen5h { get; set; }

    public bool Gemessen7d { get; set; }

    public int Stunde => Schluessel.Stunde;

    public VerbrauchsQuelle Quelle => Schluessel.Quelle;

    public string Projekt => Schluessel.Projekt;

    public string Modell => Schluessel.Modell;

    public string Effort => Schluessel.Effort;

    public DateTimeOffset Beginn => UtcStunde.Beginn(Schluessel.Stunde);
}

/// <summary>Der Rest einer Messreihe in Prozent zu einer Stunde.</summary>
public readonly record struct MessRest(int Stunde, MessReihe Reihe, double Prozent);

/// <summary>Die Summe der Posten zu einem Schlüssel, getrennt nach gemessenen und ungemessenen Fenstern.</summary>
public sealed class VerbrauchsSumme
{
    public VerbrauchsSumme(string schluessel)
    {
        Schluessel = schluessel;
    }

    public string Schluessel { get; }

    public VerbrauchsWerte Werte { get; private set; }

    public double Anteil5h { get; private set; }

    public double Anteil7d { get; private set; }

    public VerbrauchsWerte OhneMessung5h { get; private set; }

    public VerbrauchsWerte OhneMessung7d { get; private set; }

    /// <summary>
    /// Posts without a measurement in a window are also added separately, so the measured part
    /// equals Werte minus OhneMessung for each window.
    /// </summary>
    public void Nimm(VerbrauchsPosten p)
    {
        ArgumentNullException.ThrowIfNull(p);
        Werte += p.Werte;
        Anteil5h += p.Anteil5h;
        Anteil7d += p.Anteil7d;
        if (!p.Gemessen5h) OhneMessung5h += p.Werte;
        if (!p.Gemessen7d) OhneMessung7d += p.Werte;
    }
}
