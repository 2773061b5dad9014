using System.Windows;
using Microsoft.Win32;

namespace AICockpit.Oberflaeche.Design;

/// <summary>
/// Schaltet das Erscheinungsbild um: Er legt die helle oder die dunkle Farbtafel in die
/// Ressourcen des Programms und folgt, solange „system“ gewählt ist, dem Erscheinungsbild
/// der Windows-Apps.
/// </summary>
public sealed class Designumschalter : IDisposable
{
    private static readonly Uri HelleTafel = new("/AI-Cockpit;component/src/Design/Hell.xaml", UriKind.Relative);
    private static readonly Uri DunkleTafel = new("/AI-Cockpit;component/src/Design/Dunkel.xaml", UriKind.Relative);

    private const string Personalisierung = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    private readonly Application _programm;
    private string _modus = "dark";
    private ResourceDictionary? _tafel;
    private bool _dunkel;

    public Designumschalter(Application programm)
    {
        ArgumentNullException.ThrowIfNull(programm);
        _programm = programm;
        // Subscribed on the UI thread, so the system raises the event there as well.
        SystemEvents.UserPreferenceChanged += AufSystemwechsel;
    }

    /// <summary>Das Erscheinungsbild hat gewechselt; die Farben der Tafel sind neu.</summary>
    public event EventHandler? Gewechselt;

    /// <summary>
    /// Wendet das Erscheinungsbild an: "light", "system" oder sonst "dark".
    /// </summary>
    public void Anwenden(string modus)
    {
        _modus = modus;
        Setzen(modus switch
        {
            "light" => false,
            "system" => !SystemIstHell(),
            // "dark" is the default, so an unknown value also shows dark.
            _ => true,
        });
    }

    public void Dispose()
    {
        // The system event is static and would otherwise keep this object alive.
        SystemEvents.UserPreferenceChanged -= AufSystemwechsel;
    }

    private void AufSystemwechsel(object sender, UserPreferenceChangedEventArgs e)
    {
        if (_modus == "system")
        {
            Setzen(!SystemIstHell());
        }
    }

    private void Setzen(bool dunkel)
    {
        // Nothing changes while the same table is already in place.
        if (_tafel is not null && _dunkel == dunkel)
        {
            return;
        }
        var neu = new ResourceDictionary { Source = dunkel ? DunkleTafel : HelleTafel };
        var tafeln = _programm.Resources.MergedDictionaries;
        if (_tafel is not null)
        {
            tafeln.Remove(_tafel);
        }
        tafeln.Add(neu);
        var erstesMal = _tafel is null;
        _tafel = neu;
        _dunkel = dunkel;
        // The first table is no change of look, so only later swaps are announced.
        if (!erstesMal)
        {
            Gewechselt?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Ob Windows die Apps hell zeigt; ohne Eintrag gilt hell, wie bei Windows selbst.
    /// </summary>
    private static bool SystemIstHell()
    {
        using var schluessel = Registry.CurrentUser.OpenSubKey(Personalisierung);
        return schluessel?.GetValue("AppsUseLightTheme") is not int wert || wert != 0;
    }
}
