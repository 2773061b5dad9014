using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using AICockpit.Oberflaeche.Ansichten.Einstellungsseiten;
using AICockpit.Oberflaeche.Modell;

namespace AICockpit.Oberflaeche.Ansichten;

/// <summary>
/// Die Karte eines Anbieters im Panel, eine Sicht über das <see cref="Kartenmodell"/> im
/// DataContext: Kopf mit Kürzel, Titel und Etikett, die Limitzeilen mit Balken, Zeitmarke,
/// Hochrechnung und Verlaufslinie, die Wertzeilen, Störung, Fehler, Befehle und die Kontozeile.
/// Ein Klick auf den Kopf klappt die Karte um, Ziehen am Kopf verschiebt sie.
/// </summary>
public sealed class Anbieterkarte : UserControl
{
    /// <summary>Die Breite, ab der umbrechende Texte umbrechen (das Panel misst ohne Breitenvorgabe).</summary>
    private const double Textbreite = 300;

    private readonly Border _rahmen;
    private readonly Border _kuerzel;
    private readonly TextBlock _kuerzeltext;
    private readonly TextBlock _titel;
    private readonly TextBlock _etikett;
    private readonly TextBlock _pfeil;
    private readonly TextBlock _kurzfassung;
    private readonly TextBlock _stoerung;
    private readonly TextBlock _fehler;
    private readonly StackPanel _inhalt;
    private readonly TextBlock _ladehinweis;
    private readonly StackPanel _zeilen;
    private readonly StackPanel _werte;
    private readonly WrapPanel _knoepfe;
    private readonly Button _kontozeile;
    private readonly TextBlock _stand;

    private Kartenmodell? _modell;

    /// <summary>Wo die linke Maustaste auf dem Kopf gedrückt wurde; <c>null</c>, solange nichts gedrückt ist.</summary>
    private Point? _druckpunkt;

    public Anbieterkarte()
    {
        SetResourceReference(ForegroundProperty, "primary");
        MinWidth = 280;

        _kuerzeltext = new TextBlock { FontSize = 11, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center };
        _kuerzeltext.SetResourceReference(TextBlock.ForegroundProperty, "aufAnbieter");
        _kuerzel = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(5, 1, 5, 1),
            MinWidth = 22,
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = _kuerzeltext,
        };
        _titel = new TextBlock { FontSize = 13.5, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        _titel.SetResourceReference(TextBlock.ForegroundProperty, "primary");
        _etikett = new TextBlock { FontSize = 11, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        _etikett.SetResourceReference(TextBlock.ForegroundProperty, "secondary");
        _pfeil = new TextBlock { FontSize = 12, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        _pfeil.SetResourceReference(TextBlock.ForegroundProperty, "faint");

        var kopf = new DockPanel { Background = Brushes.Transparent, Cursor = Cursors.Hand };
        DockPanel.SetDock(_kuerzel, Dock.Left);
        DockPanel.SetDock(_pfeil, Dock.Right);
        kopf.Children.Add(_kuerzel);
        kopf.Children.Add(_pfeil);
        var titelzeile = new StackPanel { Orientation = Orientation.Horizontal };
        titelzeile.Children.Add(_titel);
        titelzeile.Children.Add(_etikett);
        kopf.Children.Add(titelzeile);
        kopf.MouseLeftButtonDown += KopfGedrueckt;
        kopf.MouseMove += KopfGezogen;
        kopf.MouseLeftButtonUp += KopfLosgelassen;

        _kurzfassung = Textzeile(12);
        _stoerung = Textzeile(12);
        _fehler = Textzeile(12);
        _fehler.SetResourceReference(StyleProperty, "Warntext");

        _ladehinweis = Textzeile(12);
        _ladehinweis.SetResourceReference(TextBlock.ForegroundProperty, "faint");
        _ladehinweis.Text = Texte.KurzinfoWirdGeladen;
        _zeilen = new StackPanel();
        _werte = new StackPanel();
        _knoepfe = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };

        _stand = new TextBlock { FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
        _stand.SetResourceReference(TextBlock.ForegroundProperty, "faint");
        var kontotext = new TextBlock { Text = Texte.KontenOeffnen + " ›", FontSize = 11 };
        kontotext.SetResourceReference(TextBlock.ForegroundProperty, "secondary");
        _kontozeile = new Button { Content = kontotext, Padding = new Thickness(4, 2, 4, 2), HorizontalAlignment = HorizontalAlignment.Left };
        _kontozeile.SetResourceReference(StyleProperty, "Kontozeile");
        AutomationProperties.SetName(_kontozeile, Texte.KontenOeffnen);
        _kontozeile.Click += (_, _) =>
        {
            // Der Empfänger wird erst beim Klick gelesen, so greift auch ein später gesetzter.
            if (_modell is { } modell)
            {
                Kartenmodell.ZugangOeffnen?.Invoke(modell.Kennung);
            }
        };
        var fuss = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
        DockPanel.SetDock(_stand, Dock.Right);
        fuss.Children.Add(_stand);
        fuss.Children.Add(_kontozeile);

        _inhalt = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
        _inhalt.Children.Add(_ladehinweis);
        _inhalt.Children.Add(_zeilen);
        _inhalt.Children.Add(_werte);
        _inhalt.Children.Add(_knoepfe);
        _inhalt.Children.Add(fuss);

        var stapel = new StackPanel();
        stapel.Children.Add(kopf);
        stapel.Children.Add(_kurzfassung);
        stapel.Children.Add(_stoerung);
        stapel.Children.Add(_fehler);
        stapel.Children.Add(_inhalt);

        _rahmen = new Border
        {
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(12, 10, 12, 10),
            Child = stapel,
        };
        _rahmen.SetResourceReference(Border.BackgroundProperty, "card");
        _rahmen.SetResourceReference(Border.BorderBrushProperty, "cardBorder");
        Content = _rahmen;

        DataContextChanged += (_, e) => Anschliessen(e.NewValue as Kartenmodell);
    }

    /// <summary>Die Kennung der gezeigten Karte, oder <c>null</c> ohne Modell.</summary>
    public string? Kennung => _modell?.Kennung;

    /// <summary>Ob die Karte sich am Kopf ziehen lässt; die Sitzungskarte im Querbereich lässt es nicht.</summary>
    public bool Verschiebbar { get; set; } = true;

    /// <summary>Der Kopf wurde angeklickt und <see cref="Kartenmodell.Eingeklappt"/> gewechselt.</summary>
    public event EventHandler? Umgeklappt;

    /// <summary>
    /// Hängt die Sicht an ein neues Modell. Die schwachen Ereignisse halten eine abgelöste Karte
    /// nicht am Leben, wenn das Panel seine Karten neu aufbaut.
    /// </summary>
    private void Anschliessen(Kartenmodell? modell)
    {
        if (_modell is { } bisher)
        {
            PropertyChangedEventManager.RemoveHandler(bisher, ModellGeaendert, string.Empty);
            CollectionChangedEventManager.RemoveHandler(bisher.Zeilen, ZeilenGeaendert);
            CollectionChangedEventManager.RemoveHandler(bisher.Werte, ZeilenGeaendert);
        }
        _modell = modell;
        if (modell is not null)
        {
            // An empty name listens to every property.
            PropertyChangedEventManager.AddHandler(modell, ModellGeaendert, string.Empty);
            CollectionChangedEventManager.AddHandler(modell.Zeilen, ZeilenGeaendert);
            CollectionChangedEventManager.AddHandler(modell.Werte, ZeilenGeaendert);
        }
        // Built at once, not deferred: the panel measures its size right after the rows change.
        ZeilenAufbauen();
        KnoepfeAufbauen();
        ZustandNachziehen();
    }

    private void ModellGeaendert(object? sender, PropertyChangedEventArgs e)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(() => ModellGeaendert(sender, e)));
            return;
        }
        // The buttons are rebuilt only when the commands can have changed, so a click is not lost
        // to a button replaced under the mouse while a fetch starts or ends.
        if (e.PropertyName is null or "" or nameof(Kartenmodell.Befehle) or nameof(Kartenmodell.ZeigtBefehle)
            or nameof(Kartenmodell.ZeigtAktion) or nameof(Kartenmodell.Aktionstext)
            or nameof(Kartenmodell.ZeigtZugangshinweis))
        {
            KnoepfeAufbauen();
        }
        ZustandNachziehen();
    }

    private void ZeilenGeaendert(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(ZeilenAufbauen));
            return;
        }
        ZeilenAufbauen();
    }

    /// <summary>Kopf, Kurzfassung, Störung, Fehler, Ladehinweis, Stand und Kontozeile.</summary>
    private void ZustandNachziehen()
    {
        if (_modell is not { } modell)
        {
            _rahmen.Visibility = Visibility.Collapsed;
            return;
        }
        _rahmen.Visibility = Visibility.Visible;
        _kuerzeltext.Text = modell.Kennbuchstabe;
        _kuerzel.SetResourceReference(Border.BackgroundProperty, modell.Farbschluessel);
        _titel.Text = modell.Titel;
        AutomationProperties.SetName(this, modell.Titel);
        Zeigen(_etikett, modell.Etikett);
        _pfeil.Text = modell.Eingeklappt ? "▸" : "▾";

        Zeigen(_kurzfassung, modell.ZeigtKurzfassung ? modell.Kurzfassung : null);
        _kurzfassung.SetResourceReference(TextBlock.ForegroundProperty, modell.KurzfassungWarnt ? "orange" : "secondary");

        Zeigen(_stoerung, modell.Stoerungstext);
        _stoerung.SetResourceReference(TextBlock.ForegroundProperty, modell.StoerungKritisch ? "red" : "orange");
        // A critical outage also colours the frame, so it shows on a collapsed card.
        _rahmen.SetResourceReference(Border.BorderBrushProperty, modell.StoerungKritisch ? "red" : "cardBorder");

        // The error (and the access hint, which travels as the error) shows on a collapsed card too.
        Zeigen(_fehler, modell.Fehler);

        _inhalt.Visibility = modell.ZeigtInhalt ? Visibility.Visible : Visibility.Collapsed;
        _ladehinweis.Visibility = modell.ZeigtLadehinweis ? Visibility.Visible : Visibility.Collapsed;
        Zeigen(_stand, modell.Standtext);
        // The account line is left out where the access hint already brings its own button, and on
        // cards without an account (sessions).
        _kontozeile.Visibility = !modell.ZeigtZugangshinweis && HatKonto(modell.Kennung)
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private static bool HatKonto(string kennung) =>
        Kontenuebersicht.Alle.Any(dienst => string.Equals(Kontenuebersicht.Karte(dienst), kennung, StringComparison.Ordinal));

    /// <summary>Der Aktionsknopf (etwa erneut versuchen oder anmelden) und die Befehle der Karte.</summary>
    private void KnoepfeAufbauen()
    {
        _knoepfe.Children.Clear();
        if (_modell is { } modell)
        {
            if (modell.ZeigtAktion)
            {
                _knoepfe.Children.Add(Knopf(modell.Aktionstext, modell.Aktion));
            }
            foreach (var befehl in modell.Befehle)
            {
                _knoepfe.Children.Add(Knopf(befehl.Beschriftung, befehl.Ausfuehren));
            }
        }
        _knoepfe.Visibility = _knoepfe.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private static Button Knopf(string beschriftung, Action ausfuehren)
    {
        var knopf = Bausteine.Knopf(beschriftung, ausfuehren);
        knopf.Margin = new Thickness(0, 0, 6, 4);
        return knopf;
    }

    /// <summary>Baut die Limit- und Wertzeilen aus den Sammlungen des Modells neu.</summary>
    private void ZeilenAufbauen()
    {
        _zeilen.Children.Clear();
        _werte.Children.Clear();
        if (_modell is not { } modell)
        {
            return;
        }
        foreach (var zeile in modell.Zeilen.ToList())
        {
            _zeilen.Children.Add(Limitansicht(zeile));
        }
        foreach (var wert in modell.Werte.ToList())
        {
            _werte.Children.Add(Wertansicht(wert));
        }
    }

    /// <summary>Eine Limitzeile: Titel und Anteil, der Balken mit Zeitmarke, Verlauf, Rücksetzung, Planlage, Hochrechnung.</summary>
    private static FrameworkElement Limitansicht(Limitzeile zeile)
    {
        var block = new StackPanel { Margin = new Thickness(0, 4, 0, 4) };
        var kopf = new DockPanel();
        var anteil = new TextBlock { Text = zeile.ProzentText, FontSize = 12, FontWeight = FontWeights.SemiBold, Margin = new Thickness(8, 0, 0, 0) };
        anteil.SetResourceReference(TextBlock.ForegroundProperty, zeile.Farbschluessel);
        DockPanel.SetDock(anteil, Dock.Right);
        var titel = new TextBlock { Text = zeile.Titel, TextTrimming = TextTrimming.CharacterEllipsis };
        titel.SetResourceReference(StyleProperty, "Zeilentitel");
        kopf.Children.Add(anteil);
        kopf.Children.Add(titel);
        block.Children.Add(kopf);
        block.Children.Add(Balken(zeile));
        if (zeile.Verlauf is { } verlauf)
        {
            // Percent rows share the fixed 0-100 scale.
            block.Children.Add(Verlaufslinie(verlauf, zeile.Farbschluessel, festeSkala: true));
        }
        Nebenzeile(block, zeile.Zuruecksetzung, "secondary");
        Nebenzeile(block, zeile.Planlage, zeile.PlanFarbschluessel);
        Nebenzeile(block, zeile.Hochrechnung, zeile.HochrechnungWarnt ? "orange" : "secondary");
        return block;
    }

    /// <summary>Der Balken: gefüllt bis zum angezeigten Anteil, mit dem Strich der Zeitmarke.</summary>
    private static FrameworkElement Balken(Limitzeile zeile)
    {
        var balken = new Grid { Height = 6, Margin = new Thickness(0, 3, 0, 2) };
        var grund = new Border { CornerRadius = new CornerRadius(3) };
        grund.SetResourceReference(Border.BackgroundProperty, "hairline");
        balken.Children.Add(grund);

        var anteil = Math.Clamp(zeile.Prozent, 0, 100);
        var fuellung = new Grid();
        fuellung.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(anteil, GridUnitType.Star) });
        fuellung.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100 - anteil, GridUnitType.Star) });
        var fuell = new Border { CornerRadius = new CornerRadius(3) };
        fuell.SetResourceReference(Border.BackgroundProperty, zeile.Farbschluessel);
        fuellung.Children.Add(fuell);
        balken.Children.Add(fuellung);

        if (zeile.HatZeitmarke)
        {
            // The mark sits where the two parts meet; before and after always sum to 1.
            var marke = new Grid();
            marke.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(zeile.ZeitmarkeVor, GridUnitType.Star) });
            marke.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(zeile.ZeitmarkeNach, GridUnitType.Star) });
            var strich = new Rectangle { Width = 2, HorizontalAlignment = HorizontalAlignment.Left };
            strich.SetResourceReference(Shape.FillProperty, zeile.PlanFarbschluessel);
            Grid.SetColumn(strich, 1);
            marke.Children.Add(strich);
            balken.Children.Add(marke);
            balken.ToolTip = zeile.Planlage;
        }
        return balken;
    }

    /// <summary>Eine Wertzeile: Titel und Wert, darunter Nebentext und Verlauf.</summary>
    private static FrameworkElement Wertansicht(Wertzeile zeile)
    {
        var block = new StackPanel { Margin = new Thickness(0, 3, 0, 3) };
        var kopf = new DockPanel();
        var wert = new TextBlock { Text = zeile.Wert, FontWeight = FontWeights.SemiBold, Margin = new Thickness(8, 0, 0, 0) };
        wert.SetResourceReference(TextBlock.ForegroundProperty, zeile.Farbschluessel);
        DockPanel.SetDock(wert, Dock.Right);
        var titel = new TextBlock { Text = zeile.Titel, TextTrimming = TextTrimming.CharacterEllipsis };
        titel.SetResourceReference(StyleProperty, "Zeilentitel");
        kopf.Children.Add(wert);
        kopf.Children.Add(titel);
        block.Children.Add(kopf);
        Nebenzeile(block, zeile.Nebentext, "secondary");
        if (zeile.Verlauf is { } verlauf)
        {
            // Amounts have no fixed scale; the line spans their own range.
            block.Children.Add(Verlaufslinie(verlauf, zeile.Farbschluessel, festeSkala: false));
        }
        return block;
    }

    private static Sparkline Verlaufslinie(IReadOnlyList<double> werte, string farbschluessel, bool festeSkala)
    {
        var linie = new Sparkline { Werte = werte, FesteSkala = festeSkala, Height = 16, Margin = new Thickness(0, 2, 0, 0) };
        linie.SetResourceReference(Sparkline.LinieProperty, farbschluessel);
        return linie;
    }

    private static void Nebenzeile(Panel block, string? text, string farbschluessel)
    {
        if (text is not { Length: > 0 })
        {
            return;
        }
        var zeile = Textzeile(11.5);
        zeile.Text = text;
        zeile.Margin = new Thickness(0, 1, 0, 0);
        zeile.SetResourceReference(TextBlock.ForegroundProperty, farbschluessel);
        block.Children.Add(zeile);
    }

    private static TextBlock Textzeile(double groesse) => new()
    {
        FontSize = groesse,
        TextWrapping = TextWrapping.Wrap,
        MaxWidth = Textbreite,
        HorizontalAlignment = HorizontalAlignment.Left,
        Margin = new Thickness(0, 4, 0, 0),
    };

    /// <summary>Setzt den Text; ohne Text verschwindet die Zeile.</summary>
    private static void Zeigen(TextBlock ziel, string? text)
    {
        ziel.Text = text ?? string.Empty;
        ziel.Visibility = text is { Length: > 0 } ? Visibility.Visible : Visibility.Collapsed;
    }

    // ----- Umklappen und Ziehen am Kopf -----

    private void KopfGedrueckt(object sender, MouseButtonEventArgs e)
    {
        _druckpunkt = e.GetPosition(this);
        e.Handled = true;
    }

    private void KopfGezogen(object sender, MouseEventArgs e)
    {
        if (_druckpunkt is not { } start)
        {
            return;
        }
        // A press released outside the header is forgotten here.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            _druckpunkt = null;
            return;
        }
        if (!Verschiebbar || Kennung is not { Length: > 0 } kennung)
        {
            return;
        }
        var weg = e.GetPosition(this) - start;
        if (Math.Abs(weg.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(weg.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }
        // Once the drag starts the press no longer counts as a click.
        _druckpunkt = null;
        DragDrop.DoDragDrop(this, new DataObject(PanelFenster.Ziehformat, kennung), DragDropEffects.Move);
    }

    private void KopfLosgelassen(object sender, MouseButtonEventArgs e)
    {
        if (_druckpunkt is null)
        {
            return;
        }
        _druckpunkt = null;
        e.Handled = true;
        if (_modell is not { } modell)
        {
            return;
        }
        modell.Eingeklappt = !modell.Eingeklappt;
        Umgeklappt?.Invoke(this, EventArgs.Empty);
    }
}
