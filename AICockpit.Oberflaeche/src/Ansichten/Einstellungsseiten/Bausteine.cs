/*
 * Builds the WPF building blocks that the settings pages are assembled from: section titles,
 * explanatory and warning text, checkboxes, combo boxes, slider rows, label-and-control rows,
 * buttons and text boxes. Each factory returns a new element with no parent, and the caller adds
 * it to a panel, usually the vertical StackPanel from Seite. Colours and styles are bound with
 * SetResourceReference, so the elements follow resource changes instead of keeping the colour they
 * had when created. Controls that edit a value receive the stored value plus a callback. The
 * callback is attached only after the initial value is set, so building a page never reports a
 * change.
 */
using System.Windows;
using System.Windows.Controls;
using WpfButton = System.Windows.Controls.Button;

namespace AICockpit.Oberflaeche.Ansichten.Einstellungsseiten;

/// <summary>
/// Bausteine der Einstellungsseiten: Abschnittstitel, Erläuterungen, Schalter, Auswahllisten,
/// Reglerzeilen und Eingabefelder. Sie übernehmen jeweils die Stilvorlagen der Fenster, damit
/// die Seiten Hell-/Dunkel-fest bleiben und nicht mit Rohfarben arbeiten.
/// </summary>
internal static class Bausteine
{
    /// <summary>
    /// Die Seite, in die Bereichsmodule ihre Inhalte setzen.
    /// Die Überschriften trägt die Bereichsliste links; das Innenfeld des Fensters sorgt für den Rand.
    /// </summary>
    internal static StackPanel Seite() => new()
    {
        Orientation = System.Windows.Controls.Orientation.Vertical,
        Margin = new Thickness(22, 16, 22, 24),
    };

    /// <summary>Unterüberschrift innerhalb eines Bereichs.</summary>
    internal static TextBlock Abschnitt(string titel)
    {
        var abschnitt = new TextBlock
        {
            Text = titel,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 20, 0, 8),
        };
        // Only the foreground is bound to the "primary" key, not a style, so just the colour
        // follows the theme while size and weight stay fixed here.
        abschnitt.SetResourceReference(TextBlock.ForegroundProperty, "primary");
        return abschnitt;
    }

    /// <summary>Nebentext unter der Bereichsüberschrift oder einem Abschnitt.</summary>
    internal static TextBlock Erlaeuterung(string inhalt)
    {
        var text = new TextBlock
        {
            Text = inhalt,
            Margin = new Thickness(0, 3, 0, 10),
        };
        // Erlaeuterung, Warnung and Fliesstext differ only in their style key and margin; the look
        // of each comes from the window's resources.
        text.SetResourceReference(FrameworkElement.StyleProperty, "Nebentext");
        return text;
    }

    /// <summary>Hervorgehobener Hinweis, etwa zu einem Mangel.</summary>
    internal static TextBlock Warnung(string inhalt)
    {
        var text = new TextBlock
        {
            Text = inhalt,
            Margin = new Thickness(0, 3, 0, 10),
        };
        text.SetResourceReference(FrameworkElement.StyleProperty, "Warntext");
        return text;
    }

    /// <summary>Erklärender Fließtext im Hauptton.</summary>
    internal static TextBlock Fliesstext(string inhalt)
    {
        var text = new TextBlock
        {
            Text = inhalt,
            Margin = new Thickness(0, 0, 0, 6),
        };
        text.SetResourceReference(FrameworkElement.StyleProperty, "Hinweistext");
        return text;
    }

    /// <summary>Ein Kontrollkästchen, das beim Umschalten sofort gesetzt wird.</summary>
    internal static CheckBox Schalter(string beschriftung, bool wert, Action<bool> gesetzt)
    {
        // A null callback is rejected while the page is being built instead of failing on the
        // first click.
        ArgumentNullException.ThrowIfNull(gesetzt);

        var schalter = new CheckBox
        {
            Content = beschriftung,
            IsChecked = wert,
            Margin = new Thickness(0, 4, 0, 4),
        };
        schalter.SetResourceReference(Control.ForegroundProperty, "primary");

        // The handlers are attached after IsChecked is set, so the initial value does not call
        // gesetzt. After that, each toggle by the user reports true or false once.
        schalter.Checked += (_, _) => gesetzt(true);
        schalter.Unchecked += (_, _) => gesetzt(false);
        return schalter;
    }

    /// <summary>
    /// Eine feste Auswahl. Jede Möglichkeit trägt ihren Rohwert in <see cref="FrameworkElement.Tag"/>;
    /// damit wird stets der Rohwert gesetzt, nie ein angezeigter Text.
    /// </summary>
    internal static ComboBox Auswahl(
        IReadOnlyList<(string Rohwert, string Anzeige)> moeglichkeiten,
        string wert,
        Action<string> gesetzt)
    {
        ArgumentNullException.ThrowIfNull(moeglichkeiten);
        ArgumentNullException.ThrowIfNull(gesetzt);

        var auswahl = new ComboBox
        {
            MinWidth = 240,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 2, 0, 4),
        };

        foreach (var (rohwert, anzeige) in moeglichkeiten)
        {
            // The display text goes into Content and the raw value into Tag; the selection handler
            // reads only Tag.
            auswahl.Items.Add(new ComboBoxItem { Content = anzeige, Tag = rohwert });
        }

        // The index is set before the SelectionChanged handler exists, so the initial selection is
        // not reported. If wert matches no raw value, the index is -1 and the box shows no
        // selection.
        auswahl.SelectedIndex = SucheRohwert(moeglichkeiten, wert);
        auswahl.SelectionChanged += (_, _) =>
        {
            // The pattern skips a cleared selection (SelectedItem is null) and any item whose Tag
            // is not a string.
            if (auswahl.SelectedItem is ComboBoxItem { Tag: string rohwert })
            {
                gesetzt(rohwert);
            }
        };
        return auswahl;
    }

    /// <summary>
    /// Returns the position of the first option whose raw value equals wert, compared ordinally and
    /// case-sensitively, so duplicates resolve to the earliest one. Example: with options ("a","A")
    /// and ("b","B"), wert "b" gives 1 and wert "B" gives -1.
    /// </summary>
    private static int SucheRohwert(IReadOnlyList<(string Rohwert, string Anzeige)> moeglichkeiten, string wert)
    {
        for (var i = 0; i < moeglichkeiten.Count; i++)
        {
            if (string.Equals(moeglichkeiten[i].Rohwert, wert, StringComparison.Ordinal))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Eine Reglerzeile: beschriftet mit dem aktuellen Wert und gefangen in seiner Spanne.
    /// </summary>
    internal static StackPanel Reglerzeile(
        Func<double, string> beschriftung,
        double von,
        double bis,
        double schritt,
        double wert,
        Action<double> gesetzt)
    {
        ArgumentNullException.ThrowIfNull(beschriftung);
        ArgumentNullException.ThrowIfNull(gesetzt);

        var zeile = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Vertical,
            Margin = new Thickness(0, 6, 0, 2),
        };

        // Math.Clamp pins the stored value into the range, so 120 with 50–95 becomes 95; it throws
        // if von is greater than bis. The clamped value is only displayed and is not passed to
        // gesetzt, so the stored value stays as it was until the slider moves.
        var eingefangen = Math.Clamp(wert, von, bis);

        var titel = new TextBlock { Text = beschriftung(eingefangen) };
        titel.SetResourceReference(FrameworkElement.StyleProperty, "Zeilentitel");

        // Snapping to ticks makes each move by the user land on a multiple of schritt counted from
        // Minimum. LargeChange is four steps, for example 20 when schritt is 5.
        var regler = new Slider
        {
            Minimum = von,
            Maximum = bis,
            Value = eingefangen,
            TickFrequency = schritt,
            IsSnapToTickEnabled = true,
            SmallChange = schritt,
            LargeChange = schritt * 4,
            Margin = new Thickness(0, 2, 0, 0),
        };

        // The label is reformatted before the callback runs, so the number shown matches the value
        // gesetzt receives.
        regler.ValueChanged += (_, ereignis) =>
        {
            titel.Text = beschriftung(ereignis.NewValue);
            gesetzt(ereignis.NewValue);
        };

        zeile.Children.Add(titel);
        zeile.Children.Add(regler);
        return zeile;
    }

    /// <summary>Beschriftung links, das genannte Steuerelement daneben.</summary>
    internal static Grid Nebeneinander(string beschriftung, FrameworkElement steuerelement)
    {
        ArgumentNullException.ThrowIfNull(steuerelement);

        var raster = new Grid { Margin = new Thickness(0, 4, 0, 4) };
        // The auto-width column keeps the label at its natural width, and the star column gives
        // the remaining space to the control.
        raster.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        raster.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var name = new TextBlock
        {
            Text = beschriftung,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0),
        };
        name.SetResourceReference(FrameworkElement.StyleProperty, "Zeilentitel");
        Grid.SetColumn(name, 0);

        // This changes the caller's element directly by overwriting its column and alignment. The
        // element must not already belong to another panel, because WPF refuses to add a child
        // that has a parent.
        Grid.SetColumn(steuerelement, 1);
        steuerelement.HorizontalAlignment = HorizontalAlignment.Left;

        raster.Children.Add(name);
        raster.Children.Add(steuerelement);
        return raster;
    }

    /// <summary>Eine Schaltfläche der Seite.</summary>
    internal static WpfButton Knopf(string beschriftung, Action gedrueckt)
    {
        ArgumentNullException.ThrowIfNull(gedrueckt);

        var knopf = new WpfButton
        {
            Content = beschriftung,
            Margin = new Thickness(0, 0, 8, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // Only the right margin is set, so buttons placed in a horizontal row sit 8 units apart.
        knopf.SetResourceReference(FrameworkElement.StyleProperty, "KleinerKnopf");

        knopf.Click += (_, _) => gedrueckt();
        return knopf;
    }

    /// <summary>Kurzer Zustandstext neben einem Knopf, in der genannten Farbe.</summary>
    internal static TextBlock Zustandstext(string inhalt, string farbschluessel)
    {
        var text = new TextBlock
        {
            Text = inhalt,
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        };
        // farbschluessel names a brush resource, and the text colour follows that resource the
        // same way as the other references here.
        text.SetResourceReference(TextBlock.ForegroundProperty, farbschluessel);
        return text;
    }

    /// <summary>Ein einzeiliges Eingabefeld der Bereiche.</summary>
    internal static System.Windows.Controls.TextBox Eingabefeld(string inhalt, double breite) => new()
    {
        Text = inhalt,
        MinWidth = breite,
        VerticalContentAlignment = VerticalAlignment.Center,
        Padding = new Thickness(6, 3, 6, 3),
    };
}
