using System;

namespace AICockpit.Core;

/// <summary>
/// Der gemeinsame Takt für die Abfragen der Quellen.
/// </summary>
/// <remarks>
/// Wiederholte Drosselungen durch den Anbieter heben eine Stufe an, die den Abstand
/// verdoppelt, höchstens bis zum <see cref="Deckel"/>. Nach jeder
/// <see cref="Erholungsfrist"/> ohne neue Drosselung fällt die Stufe um eins.
/// <see cref="Versatz"/> liefert einen zufälligen Zuschlag, damit nicht alle Instanzen
/// zum selben Zeitpunkt abfragen.
/// </remarks>
public sealed class Abfragetakt
{
    private const int Stufengrenze = 8;

    private DateTimeOffset? _letzteDrosselung;
    private DateTimeOffset? _stufeSeit;

    /// <summary>
    /// Der Deckel. Der größte Abstand, auf den die Drosselung einen Abstand dehnt.
    /// </summary>
    public static readonly TimeSpan Deckel = Quellenzustand.Rueckzugsdeckel;

    /// <summary>
    /// Die Frist, nach der eine Stufe fällt. Eine zweite Drosselung innerhalb dieser
    /// Frist hebt die Stufe an.
    /// </summary>
    public static readonly TimeSpan Erholungsfrist = TimeSpan.FromMinutes(60);

    /// <summary>
    /// Die größte Verzögerung des Versatzes.
    /// </summary>
    public static readonly TimeSpan GroessterVersatz = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Wie oft der Abstand schon gedrosselt wurde. Null ist die Grundstellung.
    /// </summary>
    public int Stufe { get; private set; }

    /// <summary>
    /// Der Abstand, der sich aus dem eingestellten Abstand und <see cref="Stufe"/> ergibt:
    /// je Stufe verdoppelt, höchstens bis zum <see cref="Deckel"/>.
    /// </summary>
    public TimeSpan Wirksam(TimeSpan eingestellt)
    {
        if (Stufe == 0 || eingestellt <= TimeSpan.Zero || eingestellt >= Deckel)
        {
            return eingestellt;
        }

        // Example: 5 min at stage 2 gives 5 × 4 = 20 min, or the cap if that is smaller.
        return TimeSpan.FromSeconds(
            Math.Min(eingestellt.TotalSeconds * Math.Pow(2, Stufe), Deckel.TotalSeconds));
    }

    /// <summary>
    /// Ein Nein des Anbieters. Fällt es in die Erholungsfrist nach der vorigen Drosselung,
    /// steigt die Stufe, solange sie unter acht liegt und der wirksame Abstand den Deckel
    /// noch nicht erreicht hat.
    /// </summary>
    public void Gedrosselt(TimeSpan eingestellt, DateTimeOffset jetzt)
    {
        // Expired recovery periods lower the stage first, so the checks below see the current
        // stage rather than a stale one.
        Nachfuehren(jetzt);

        // Only a refusal within one recovery period of the previous one counts as repeated. A
        // first or isolated refusal never raises the stage.
        bool frisch = _letzteDrosselung is { } letzte && jetzt - letzte < Erholungsfrist;
        // This is stored after the check, so the comparison above always uses the previous
        // refusal.
        _letzteDrosselung = jetzt;

        // Once the effective interval reaches the cap, further refusals do not raise the stage.
        if (frisch && Stufe < Stufengrenze && Wirksam(eingestellt) < Deckel && eingestellt > TimeSpan.Zero)
        {
            Stufe++;
        }

        if (Stufe > 0)
        {
            // Every refusal restarts the recovery clock, even when the stage stays the same.
            _stufeSeit = jetzt;
        }
    }

    /// <summary>
    /// Senkt die Stufe um eins für jede abgelaufene Erholungsfrist, gezählt vom letzten
    /// Schritt aus.
    /// </summary>
    public void Nachfuehren(DateTimeOffset jetzt)
    {
        while (Stufe > 0 && _stufeSeit is { } seit && jetzt - seit >= Erholungsfrist)
        {
            Stufe--;
            // The start time moves forward by exactly one period rather than to now, so the
            // leftover time still counts. Example: stage 3 with 2.5 h elapsed gives stage 1, and
            // 30 minutes already run toward the next step.
            _stufeSeit = seit + Erholungsfrist;
        }

        if (Stufe == 0)
        {
            _stufeSeit = null;
        }
    }

    /// <summary>
    /// Ein zufälliger Versatz bis <see cref="GroessterVersatz"/>, damit diese Instanz
    /// nicht mit jeder anderen zum selben Zeitpunkt am Anbieter steht — wird zur
    /// Wartezeit dazugelegt.
    /// </summary>
    public static TimeSpan Versatz(Random zufall)
    {
        ArgumentNullException.ThrowIfNull(zufall);
        // NextDouble is below 1, so the offset lies between zero and just under 20 s.
        return TimeSpan.FromSeconds(zufall.NextDouble() * GroessterVersatz.TotalSeconds);
    }

    /// <summary>
    /// Der Abstand zwischen zwei Anstößen einer Quelle: der wirksame Abstand, bis zu der
    /// gemeldeten Frist hin verlängert — eine Frist in der Vergangenheit und negative Werte
    /// zählen nicht — und der Versatz obendrauf.
    /// </summary>
    /// <param name="wirksam">Der Abstand der Quelle, schon durch <see cref="Wirksam"/> gegangen.</param>
    /// <param name="frist">Die Frist des Anbieters, falls eine gemeldet ist.</param>
    /// <param name="jetzt">Die Zeit, bei der die Wartezeit ansetzt.</param>
    /// <param name="versatz">Ein eigener Beitrag je Instanz — siehe <see cref="Versatz"/>.</param>
    public static TimeSpan Wartezeit(TimeSpan wirksam, DateTimeOffset? frist, DateTimeOffset jetzt, TimeSpan versatz)
    {
        TimeSpan warten = wirksam < TimeSpan.Zero ? TimeSpan.Zero : wirksam;
        // A deadline in the past gives a negative difference and never beats warten, which is at
        // least zero. Example: 2 min effective and a deadline in 5 min gives 5 min.
        if (frist is { } bis && bis - jetzt > warten)
        {
            warten = bis - jetzt;
        }

        return warten + (versatz < TimeSpan.Zero ? TimeSpan.Zero : versatz);
    }
}
