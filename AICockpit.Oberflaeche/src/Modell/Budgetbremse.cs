using AICockpit.Core;
using AICockpit.Platform;

namespace AICockpit.Oberflaeche.Modell;

/// <summary>
/// Anzeige und Schutzmeldung des Budgets.
/// </summary>
/// <remarks>Die Einstufung des Verbrauchs kommt aus dem Core.</remarks>
/// <param name="Ausgaben">Ausgaben des Monats in Dollar.</param>
/// <param name="Budget">Budget je Monat in Dollar.</param>
/// <param name="Stufe">Der gemeldete Bereich des Verbrauchs.</param>
internal sealed record Budgetanzeige(decimal Ausgaben, decimal Budget, Kostenbremse.Stufe Stufe)
{
    /// <summary>Verbrauchter Anteil des Budgets; über dem Budget <c>1.0</c>.</summary>
    internal double Anteil => Budget > 0
        ? (double)System.Math.Clamp(Ausgaben / Budget, 0m, 1m)
        : 0d;

    /// <summary>Verbrauch in ganzen Prozent; über dem Budget mehr als hundert.</summary>
    internal int Prozent => Budget > 0
        ? (int)System.Math.Round(System.Math.Max(0m, Ausgaben) / Budget * 100m, System.MidpointRounding.AwayFromZero)
        : 0;
}

/// <summary>
/// Zusammenspiel des Budgets mit Mitteilung und Einstellung.
/// </summary>
/// <remarks>
/// Einstufung und Merkfeld entscheidet der Core (→ <see cref="Kostenbremse"/>); hier liegen die Einstellung
/// und der Weg zur Mitteilung.
/// </remarks>
internal static class Budgetbremse
{
    /// <summary>
    /// Anzeige des Budgets aus den API-Ausgaben und der Einstufung der gemeldeten Monatsausgaben.
    /// </summary>
    /// <param name="einstellungen">Budget.</param>
    /// <param name="api">Ausgaben des Monats in Dollar.</param>
    /// <param name="werte">Von den Anbietern gemeldete Monatsausgaben.</param>
    /// <param name="jetzt">Die jetzige Zeit.</param>
    /// <returns>Die Anzeige; leer ohne Budget.</returns>
    internal static Budgetanzeige? Anzeige(Einstellungen einstellungen, decimal api, IReadOnlyList<Kostenbremse.Monatswert> werte, DateTimeOffset jetzt)
    {
        ArgumentNullException.ThrowIfNull(einstellungen);
        // Without a usable budget amount there is nothing to display, whatever the spending.
        if (Kostenbremse.Betrag(einstellungen.GesamtBudget) is not { } budget)
        {
            return null;
        }
        // The level comes from the reported month values, not from the api amount shown. With no
        // value it falls back to the enum default.
        Kostenbremse.Stufe stufe = Kostenbremse.Ausgaben(werte, jetzt) is { } ausgaben
            ? Kostenbremse.Einstufen(ausgaben, budget)
            : default;
        // Prozent can exceed 100 while Anteil stays capped. For example, spending 150 against 100
        // gives 150 percent and a share of 1.0.
        return new Budgetanzeige(api, budget, stufe);
    }

    /// <summary>
    /// Schaltet die Mitteilung zum Budget.
    /// </summary>
    /// <param name="einstellungen">Budget, Demomodus, Mitteilung und Merkfeld.</param>
    /// <param name="werte">Von den Anbietern gemeldeter Verbrauch.</param>
    /// <param name="jetzt">Die jetzige Zeit.</param>
    /// <param name="melden">Zustellung der Mitteilung; kritisch für den Überstieg.</param>
    /// <returns>Ob das Merkfeld fortzuschreiben ist; das schreibt das Aufrufende.</returns>
    internal static bool Pruefen(Einstellungen einstellungen, IReadOnlyList<Kostenbremse.Monatswert> werte, DateTimeOffset jetzt, Action<string, string, bool> melden)
    {
        ArgumentNullException.ThrowIfNull(einstellungen);
        ArgumentNullException.ThrowIfNull(melden);
        // Demo mode neither notifies nor touches the marker, so demo figures cannot consume a real
        // alert.
        if (einstellungen.DemoMode)
        {
            return false;
        }
        if (Kostenbremse.Betrag(einstellungen.GesamtBudget) is not { } budget
            || Kostenbremse.Ausgaben(werte, jetzt) is not { } ausgaben)
        {
            return false;
        }
        (Kostenbremse.Stufe? stufe, string merkfeld) = Kostenbremse.Pruefe(
            Kostenbremse.Einstufen(ausgaben, budget),
            einstellungen.BudgetGemeldet,
            jetzt);
        // The ordinal comparison means the caller is asked to persist only when the marker text
        // really changed.
        bool aendert = !string.Equals(einstellungen.BudgetGemeldet, merkfeld, StringComparison.Ordinal);
        if (aendert)
        {
            einstellungen.BudgetGemeldet = merkfeld;
        }
        // Grey never notifies. With notifications switched off, the marker above is still
        // advanced, so the alert is not sent later.
        if (stufe is { } neu && neu != Kostenbremse.Stufe.Normal && einstellungen.NotifyEnabled)
        {
            // Only the red level is delivered as critical; the warning level is not.
            melden(
                neu == Kostenbremse.Stufe.Erreicht ? Texte.MeldungBudgetErreicht : Texte.MeldungBudgetWarnung,
                Texte.MeldungBudgetText(Texte.BudgetDollar(ausgaben), Texte.BudgetDollar(budget)),
                neu == Kostenbremse.Stufe.Erreicht);
        }
        return aendert;
    }
}
