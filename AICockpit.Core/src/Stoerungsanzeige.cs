namespace AICockpit.Core;

/// <summary>
/// Der Prüfschritt für Störungsmeldungen der Anbieterseiten.
/// </summary>
public static class Stoerungsanzeige
{
    /// <summary>
    /// Ob diese Quelle bei einem Prüfschritt einzubeziehen ist: nie während eines Kurzlaufs, sonst
    /// sobald eine ihrer Kartenarten zählt.
    /// </summary>
    /// <param name="quelle">Die Quelle, über deren Einbezug zu entscheiden ist.</param>
    /// <param name="demoLaeuft">Ob ein Kurzlauf läuft.</param>
    /// <param name="karteZaehlt">Ob eine Kartenart zählt.</param>
    public static bool IstRelevant(ProviderStatus.Quelle quelle, bool demoLaeuft, Func<string, bool> karteZaehlt)
    {
        // Both checks come before the demo flag, so a null argument throws even during a demo run.
        ArgumentNullException.ThrowIfNull(quelle);
        ArgumentNullException.ThrowIfNull(karteZaehlt);
        // Any stops at the first card type that counts; with no card types the source is never
        // relevant.
        return !demoLaeuft && quelle.Karten.Any(karteZaehlt);
    }

    /// <summary>
    /// Die Störungsmeldung mit dem Anbieter vorangestellt — <c>null</c>, wenn keine Meldung steht.
    /// </summary>
    public static string? Text(ProviderStatus.Meldung? meldung, string anbieter) =>
        meldung is null ? null : CoreTexte.AnbieterMeldet(anbieter, meldung.Beschreibung);

    /// <summary>Ob die Meldung die kritische Stufe trägt.</summary>
    public static bool IstKritisch(ProviderStatus.Meldung? meldung) =>
        meldung?.Indicator == ProviderStatusIndicator.Critical;
}
