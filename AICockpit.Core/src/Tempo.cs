namespace AICockpit.Core;

/// <summary>
/// Das Tempo eines Begrenzungsfensters: wie weit der Verbrauch bis zum Ablauf reicht, wenn er so weitergeht wie
/// bisher. Wie die <see cref="Zeitmarke"/> braucht es den Ablauf und die Spanne des Fensters.
/// </summary>
/// <param name="AmEnde">Der hochgerechnete Verbrauch in Prozent beim Ablauf des Fensters.</param>
/// <param name="VollUm">Wann 100 % erreicht sind, wenn das vor dem Ablauf geschieht; sonst null.</param>
public sealed record Tempo(double AmEnde, DateTimeOffset? VollUm)
{
    /// <summary>Ob der hochgerechnete Verbrauch beim Ablauf die genannte Prozentzahl erreicht.</summary>
    public bool Knapp(double prozent) => AmEnde >= prozent;

    /// <summary>
    /// Das Tempo zu einem Fenster — oder null: ohne Ablauf, ohne Spanne oder bevor Zeit im Fenster vergangen ist,
    /// lässt sich keines angeben.
    /// </summary>
    public static Tempo? Berechnen(LimitWindow fenster, DateTimeOffset jetzt)
    {
        ArgumentNullException.ThrowIfNull(fenster);
        if (fenster.ResetsAt is not { } reset || reset <= jetzt) return null;
        if (Zeitmarke.Fensterminuten(fenster) is not { } minuten || minuten <= 0) return null;
        var rest = (reset - jetzt).TotalMinutes;
        var verstrichen = minuten - rest;
        if (verstrichen <= 0) return null;
        var verbrauch = double.IsNaN(fenster.UsedPercent) ? 0 : Math.Clamp(fenster.UsedPercent, 0, 100);
        // Prozent je Minute: 30 % nach 60 Minuten sind 0,5 je Minute.
        var proMinute = verbrauch / verstrichen;
        var amEnde = verbrauch + proMinute * rest;
        DateTimeOffset? vollUm = null;
        if (verbrauch >= 100) vollUm = jetzt;
        else if (proMinute > 0 && (100 - verbrauch) / proMinute < rest) vollUm = jetzt.AddMinutes((100 - verbrauch) / proMinute);
        return new Tempo(amEnde, vollUm);
    }
}
