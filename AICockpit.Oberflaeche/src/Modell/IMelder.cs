namespace AICockpit.Oberflaeche.Modell;

/// Der Melder, den das Modell nach dem Sichern ruft.
internal interface IMelder
{
    /// <summary>
    /// dringend marks a notification as urgent.
    /// </summary>
    void Melden(string titel, string text, bool dringend);
}
