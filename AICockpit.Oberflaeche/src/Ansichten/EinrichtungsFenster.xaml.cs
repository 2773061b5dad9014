using System.Windows;
using AICockpit.Platform;

namespace AICockpit.Oberflaeche.Ansichten;

/// <summary>
/// Der Willkommensbildschirm beim ersten Start: die Demo ausprobieren, die Zugänge anlegen oder
/// fertig melden. Jede Wahl gilt als gesehen (<see cref="Einstellungen.OnboardingSeen"/>); erst
/// „fertig“ schließt das Fenster und meldet es dem Programm.
/// </summary>
public partial class EinrichtungsFenster : Window
{
    private readonly Einstellungen _einstellungen;
    private readonly Action _demoGewaehlt;
    private readonly Action _zugaengeGewaehlt;
    private readonly Action _fertig;

    public EinrichtungsFenster(Einstellungen einstellungen, Action demoGewaehlt, Action zugaengeGewaehlt, Action fertig)
    {
        ArgumentNullException.ThrowIfNull(einstellungen);
        ArgumentNullException.ThrowIfNull(demoGewaehlt);
        ArgumentNullException.ThrowIfNull(zugaengeGewaehlt);
        ArgumentNullException.ThrowIfNull(fertig);
        _einstellungen = einstellungen;
        _demoGewaehlt = demoGewaehlt;
        _zugaengeGewaehlt = zugaengeGewaehlt;
        _fertig = fertig;

        InitializeComponent();
        Title = Texte.AppName;
        Ueberschrift.Text = Texte.AppName;
        DemoTitel.Text = Texte.AbschnittDemo;
        DemoHinweis.Text = Texte.DemoErlaeuterung;
        DemoKnopf.Content = Texte.DemoSchalter;
        ZugaengeTitel.Text = Texte.SeiteKonten;
        ZugaengeHinweis.Text = Texte.KontenKopf;
        ZugaengeKnopf.Content = Texte.KontenOeffnen;
        FertigKnopf.Content = Texte.EinstellungenSchliessen;
    }

    private void DemoGeklickt(object sender, RoutedEventArgs e)
    {
        // Set before the callback, which saves the settings.
        _einstellungen.OnboardingSeen = true;
        _demoGewaehlt();
    }

    private void ZugaengeGeklickt(object sender, RoutedEventArgs e)
    {
        _einstellungen.OnboardingSeen = true;
        _zugaengeGewaehlt();
    }

    private void FertigGeklickt(object sender, RoutedEventArgs e)
    {
        _einstellungen.OnboardingSeen = true;
        // The callback saves the settings and opens the panel; the window closes afterwards.
        _fertig();
        Close();
    }
}
