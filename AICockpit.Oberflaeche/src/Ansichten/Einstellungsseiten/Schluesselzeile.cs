/*
 * A key row for one stored key: a title, a password box with Save and Remove buttons beside it,
 * and a status line below. The typed plaintext is read from the box only when Save is pressed,
 * handed to the model and cleared once the model reports success. _modell and _kennung together
 * pick out the key for every model call. ZustandNachziehen asks the model whether a key is stored,
 * colours the status line to match and then sets which buttons are enabled.
 */
using System.Windows;
using System.Windows.Controls;
using AICockpit.Oberflaeche.Modell;

namespace AICockpit.Oberflaeche.Ansichten.Einstellungsseiten;

/// Eine Schlüsselzeile: das Feld, das Sichern, das Entfernen und was im
/// der Anmeldeinformationsverwaltung steht, darunter. Der Klartext verlässt das Feld in diesem
/// Augenblick; einen Speicher kennt die Zeile sonst keinen.
internal sealed class Schluesselzeile : StackPanel
{
    /// <summary>
    /// The model does all reading, writing and deleting of keys; the row keeps no key of its own.
    /// </summary>
    private readonly EinstellungenModell _modell;
    /// <summary>
    /// Passed unchanged to every model call, so it decides which key this row shows and changes.
    /// </summary>
    private readonly string _kennung;

    private readonly PasswordBox _feld;
    private readonly Button _sichern;
    private readonly Button _entfernen;
    private readonly TextBlock _zustand;

    internal Schluesselzeile(EinstellungenModell modell, string kennung, string beschriftung)
    {
        ArgumentNullException.ThrowIfNull(modell);
        _modell = modell;
        _kennung = kennung;
        Orientation = Orientation.Vertical;
        Margin = new Thickness(0, 2, 0, 0);

        var titel = new TextBlock { Text = beschriftung, Margin = new Thickness(0, 0, 0, 4) };
        titel.SetResourceReference(StyleProperty, "Zeilentitel");

        _feld = new PasswordBox
        {
            MinWidth = 260,
            Padding = new Thickness(6, 4, 6, 4),
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        // Re-checks the buttons on every keystroke, so Save becomes usable as soon as the box
        // holds something other than whitespace.
        _feld.PasswordChanged += (_, _) => KnoepfeNachziehen();

        _sichern = Bausteine.Knopf(Texte.KnopfSichern, Sichern);
        _entfernen = Bausteine.Knopf(Texte.KnopfEntfernen, Entfernen);
        _zustand = Bausteine.Zustandstext(string.Empty, "faint");

        var knoepfe = new Grid { Margin = new Thickness(0, 6, 0, 0) };
        knoepfe.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        knoepfe.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        knoepfe.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(_feld, 0);
        Grid.SetColumn(_sichern, 1);
        Grid.SetColumn(_entfernen, 2);
        _feld.Margin = new Thickness(0, 0, 8, 0);
        _entfernen.Margin = new Thickness(0);
        knoepfe.Children.Add(_feld);
        knoepfe.Children.Add(_sichern);
        knoepfe.Children.Add(_entfernen);

        Children.Add(titel);
        Children.Add(knoepfe);
        Children.Add(_zustand);
        // Must stay after all controls are assigned, because it writes to _zustand, _sichern and
        // _entfernen.
        ZustandNachziehen();
    }

    /// Holt den Stand aus der Anmeldeinformationsverwaltung.
    internal void ZustandNachziehen()
    {
        var gesichert = _modell.HatSchluessel(_kennung);
        _zustand.Text = _modell.Schluesselzustand(_kennung);
        // Accent when a key is stored, faint otherwise; the text itself comes from the model.
        _zustand.SetResourceReference(TextBlock.ForegroundProperty, gesichert ? "accent" : "faint");
        _zustand.Margin = new Thickness(0, 5, 0, 0);
        KnoepfeNachziehen();
    }

    private void KnoepfeNachziehen()
    {
        // The box is trimmed only for this check: "   " trims to length 0 and leaves Save
        // disabled.
        _sichern.IsEnabled = _feld.Password.Trim().Length > 0;
        // Remove is enabled only while the model reports a stored key, whatever the box holds.
        _entfernen.IsEnabled = _modell.HatSchluessel(_kennung);
    }

    private void Sichern()
    {
        // On success, clearing and refreshing come first and the success text is written last; in
        // the other order the refresh would overwrite it with the model's status text.
        if (_modell.SchluesselSchreiben(_kennung, _feld.Password))
        {
            _feld.Clear();
            ZustandNachziehen();
            _zustand.Text = Texte.SchluesselGesichert;
            _zustand.SetResourceReference(TextBlock.ForegroundProperty, "accent");
        }
        else
        {
            // On failure the box keeps its content, so the user can press Save again without
            // retyping.
            _zustand.Text = Texte.SchluesselNichtGesichert;
            _zustand.SetResourceReference(TextBlock.ForegroundProperty, "orange");
        }
    }

    private void Entfernen()
    {
        // Nothing is checked here; the field is cleared and the status is read back from the
        // model.
        _modell.SchluesselLoeschen(_kennung);
        _feld.Clear();
        ZustandNachziehen();
    }
}
