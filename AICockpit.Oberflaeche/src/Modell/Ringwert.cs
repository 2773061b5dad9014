namespace AICockpit.Oberflaeche.Modell;

/// <summary>Ein Stellwert für den Ring: Kennung, Beschriftung, Prozent verbraucht.</summary>
public sealed record Ringwert(string Kennung, string Beschriftung, double Prozent);
