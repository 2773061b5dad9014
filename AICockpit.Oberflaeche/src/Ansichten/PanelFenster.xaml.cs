using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using static AICockpit.Core.Gesamtkosten;
using static AICockpit.Core.Kostenbremse;
using AICockpit.Oberflaeche.Modell;

namespace AICockpit.Oberflaeche.Ansichten;

/// <summary>
/// Das schlanke Cockpit-Panel: ein Fenster, das an der Kante der Arbeitsfläche aufklappt und die
/// Anbieterkarten zeigt. Die Sicht berechnet nichts und fragt nichts ab.
/// </summary>
public partial class PanelFenster : Window
{
    /// <summary>Abstand zum Rand der Arbeitsfläche, in DIP.</summary>
    private const double Rand = 8;

    /// <summary>Das Zeichen, das den Erklärungstext der gemischten Summe als Tooltip trägt.</summary>
    private const string Hinweiszeichen = "ℹ";

    /// <summary>Das Datenformat, unter dem eine gezogene Karte ihre Kennung trägt.</summary>
    internal const string Ziehformat = "AICockpit.Kartenkennung";

    /// <summary>
    /// Die Zeit nach dem Zuklappen, in der ein erneutes <see cref="Umschalten"/> nichts tut. Das Panel
    /// schließt bei Fokusverlust – auch dann, wenn der Klick, der es aufklappen will, den Fokus wegnimmt.
    /// </summary>
    private static readonly TimeSpan Nachklappsperre = TimeSpan.FromMilliseconds(250);

    /// <summary>Zeitpunkt des letzten Zuklappens – der Schutz gegen sofortiges Nachklappen.</summary>
    private DateTimeOffset _zuletztVersteckt = DateTimeOffset.MinValue;

    /// <summary>Der gewählte Schnitt des Segmentwählers.</summary>
    private string _segment = "alle";

    /// <summary>Gesetzt, solange <see cref="SegmentSetzen"/> die Knöpfe nachzieht.</summary>
    private bool _segmentWirdGesetzt;

    public PanelFenster()
    {
        InitializeComponent();
        Title = Texte.AppName;
        Ueberschrift.Text = Texte.AppName;

        VerbrauchKnopf.Content = Texte.VerbrauchTitel;
        VerbrauchKnopf.ToolTip = Texte.VerbrauchKnopfHinweis;
        VerbrauchKnopf.Click += (_, _) => VerbrauchGewuenscht?.Invoke(this, EventArgs.Empty);

        // Die Anbieterkarten lesen den Veraltet-Hinweis als Ressource des Fensters.
        Resources["KennzahlVeraltetHinweis"] = Texte.KennzahlVeraltet;

        SegmentwaehlerAufbauen();
    }

    /// <summary>Der Nutzer möchte die Verbrauchsansicht sehen.</summary>
    internal event EventHandler? VerbrauchGewuenscht;

    /// <summary>Das Panel klappt gleich auf.</summary>
    internal event EventHandler? KlapptAuf;

    /// <summary>Die linke Spalte, in die Karten gezogen werden.</summary>
    internal System.Windows.Controls.Panel LinkeKarten => LinkeSpalte;

    /// <summary>Die rechte Spalte, in die Karten gezogen werden.</summary>
    internal System.Windows.Controls.Panel RechteKarten => RechteSpalte;

    /// <summary>Der Querbereich, in den Karten gezogen werden.</summary>
    internal System.Windows.Controls.Panel QuerKarten => Querbereich;

    /// <summary>Zeigt oder versteckt den Demo-Hinweisstreifen.</summary>
    /// <param name="sichtbar">Ob der Streifen sichtbar ist.</param>
    internal void DemobandSetzen(bool sichtbar)
    {
        Demotext.Text = Texte.DemoBand;
        Demoband.Visibility = sichtbar ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Zeigt die Kennzahlen; ohne Kennzahlen bleibt die Leiste verborgen.</summary>
    /// <param name="werte">Die anzuzeigenden Kennzahlen.</param>
    internal void KennzahlenSetzen(IReadOnlyList<Kennzahl> werte)
    {
        Kennzahlenleiste.ItemsSource = werte;
        // An empty list hides the bar.
        Kennzahlenleiste.Visibility = werte.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Zeigt die Gesamtkosten im Gesamtkosten-Band und, sobald die Aufstellung gemischt ist, das
    /// Hinweiszeichen mit dem Erklärungstext als Tooltip. <c>null</c> verbirgt das Band.
    /// </summary>
    /// <param name="aufstellung">Die fertig geformte Gesamtkosten-Aufstellung, oder <c>null</c>.</param>
    /// <param name="waehrung">Das Währungszeichen; leer zeigt den Betrag ohne Währung.</param>
    /// <param name="budget">Die Budget-Anzeige unter den Kosten, oder <c>null</c> für keine.</param>
    internal void GesamtkostenSetzen(Aufstellung? aufstellung, string waehrung, Budgetanzeige? budget = null)
    {
        // A null Aufstellung hides the whole band and leaves the budget row as it was.
        if (aufstellung is null)
        {
            Gesamtkostenband.Visibility = Visibility.Collapsed;
            return;
        }
        BudgetSetzen(budget);
        var betrag = Texte.GesamtkostenBetrag(aufstellung.Summe);
        // A null or blank currency counts as none and picks the overload without a currency sign.
        var waehr = (waehrung ?? string.Empty).Trim();
        Gesamtkostentext.Text = waehr.Length == 0
            ? Texte.GesamtkostenZeile(betrag)
            : Texte.GesamtkostenZeile(waehr, betrag);
        Gesamtkostenhinweis.Text = Hinweiszeichen;
        Gesamtkostenhinweis.ToolTip = Texte.GesamtkostenGemischt;
        // The hint text and tooltip are always set, but only a mixed Aufstellung makes them
        // visible.
        Gesamtkostenhinweis.Visibility = aufstellung.Gemischt ? Visibility.Visible : Visibility.Collapsed;
        Gesamtkostenband.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Malt die Budget-Zeile samt dünnem Balken, eingefärbt nach der Stufe der Kostenbremse.
    /// Ohne Budget bleiben Zeile und Balken verborgen und das Band trägt den neutralen Rahmen.
    /// </summary>
    private void BudgetSetzen(Budgetanzeige? budget)
    {
        if (budget is null)
        {
            Budgettext.Visibility = Visibility.Collapsed;
            Budgetbalken.Visibility = Visibility.Collapsed;
            // SetResourceReference follows later changes to the resource, such as a switch of
            // colour theme.
            Gesamtkostenband.SetResourceReference(Border.BorderBrushProperty, "cardBorder");
            return;
        }

        // Only Warnung and Erreicht get a warning colour. Every other Stufe falls back to the
        // neutral resource keys below.
        string? budgetSchlüssel = budget.Stufe is Stufe.Warnung ? "orange"
            : budget.Stufe is Stufe.Erreicht ? "red" : null;
        Budgettext.Text = Texte.BudgetZeile(Texte.BudgetBetrag(budget.Ausgaben), Texte.BudgetGrenze(budget.Budget));
        Budgettext.ToolTip = Texte.BudgetAnteil(budget.Prozent);
        Budgettext.SetResourceReference(TextBlock.ForegroundProperty, budgetSchlüssel ?? "secondary");
        Budgettext.Visibility = Visibility.Visible;
        // Anteil is treated as a fraction, so 0.42 fills the bar to 42. ProgressBar coerces values
        // outside 0 to 100 to the nearest end.
        Budgetbalken.Value = budget.Anteil * 100d;
        Budgetbalken.ToolTip = Budgettext.ToolTip;
        Budgetbalken.SetResourceReference(Control.ForegroundProperty, budgetSchlüssel ?? "accent");
        Budgetbalken.Visibility = Visibility.Visible;
        Gesamtkostenband.SetResourceReference(Border.BorderBrushProperty, budgetSchlüssel ?? "cardBorder");
    }

    /// <summary>Nutzer hat „Neue Fassung herunterladen" gewählt.</summary>
    internal event EventHandler? FassungLadenGewuenscht;

    /// <summary>Nutzer hat „Später" gewählt.</summary>
    internal event EventHandler? FassungSpaeterGewuenscht;

    /// <summary>Nutzer hat „Diese Fassung überspringen" gewählt.</summary>
    internal event EventHandler? FassungUeberspringenGewuenscht;

    /// <summary>
    /// Zeigt den Fassungshinweis als Band auf dem Panel, oder verbirgt ihn. Das Band bringt drei Knöpfe:
    /// herunterladen → <see cref="FassungLadenGewuenscht"/>, später → <see cref="FassungSpaeterGewuenscht"/>
    /// und überspringen → <see cref="FassungUeberspringenGewuenscht"/>.
    /// </summary>
    /// <param name="hinweis">Der anzuzeigende Fassungshinweis, oder <c>null</c> zum Verbergen.</param>
    internal void FassungSetzen(Fassungshinweis? hinweis)
    {
        if (hinweis is null || !hinweis.ImPanel)
        {
            Fassungsband.Visibility = Visibility.Collapsed;
            return;
        }
        Fassungstext.Text = Texte.NeueFassungBand(hinweis.Fassung);
        FassungLadenKnopf.Content = Texte.NeueFassungHerunterladen;
        FassungSpaeterKnopf.Content = Texte.NeueFassungSpaeter;
        FassungUeberspringenKnopf.Content = Texte.NeueFassungUeberspringen;
        Fassungsband.Visibility = Visibility.Visible;
    }

    private void FassungLadenGeklickt(object sender, RoutedEventArgs e) => FassungLadenGewuenscht?.Invoke(this, EventArgs.Empty);

    private void FassungSpaeterGeklickt(object sender, RoutedEventArgs e) => FassungSpaeterGewuenscht?.Invoke(this, EventArgs.Empty);

    private void FassungUeberspringenGeklickt(object sender, RoutedEventArgs e)
        => FassungUeberspringenGewuenscht?.Invoke(this, EventArgs.Empty);

    /// <summary>Der gewählte Schnitt hat gewechselt; das Programm hält die Einstellung fest.</summary>
    internal event EventHandler<string>? SegmentGewaehlt;

    /// <summary>Baut den Segmentwähler auf, in Reihenfolge Alle/Limits/Kosten/Sitzungen.</summary>
    private void SegmentwaehlerAufbauen()
    {
        (string Schnitt, string Anzeige)[] schnitte =
        [
            ("alle", Texte.FilterAlle),
            ("limits", Texte.FilterLimits),
            ("kosten", Texte.FilterKosten),
            ("sitzungen", Texte.FilterSitzungen),
        ];
        foreach (var (schnitt, anzeige) in schnitte)
        {
            var knopf = new RadioButton
            {
                Content = anzeige,
                Tag = schnitt,
                GroupName = "Kartenfilter",
                IsChecked = string.Equals(schnitt, _segment, StringComparison.Ordinal),
            };
            // EINE Stil-Referenz auf den gemeinsamen Segmentknopf-Stil – kein zweiter Stil hier.
            knopf.SetResourceReference(StyleProperty, "Segmentknopf");
            // Only Checked is subscribed, so unchecking the previous button raises nothing and
            // each change is reported once.
            knopf.Checked += SegmentAngeklickt;
            Segmentleiste.Children.Add(knopf);
        }
        Segmentleiste.ToolTip = Texte.FilterTitel;
    }

    /// <summary>Ein Segment wurde angeklickt; die Sicht wendet den Schnitt an und meldet ihn.</summary>
    private void SegmentAngeklickt(object sender, RoutedEventArgs e)
    {
        // Kein Echo, solange SegmentSetzen die Knöpfe nachzieht.
        if (_segmentWirdGesetzt)
        {
            return;
        }
        if (sender is not RadioButton { Tag: string schnitt })
        {
            return;
        }
        _segment = schnitt;
        SegmentAnwenden();
        SegmentGewaehlt?.Invoke(this, schnitt);
    }

    /// <summary>Setzt den zu zeigenden Schnitt aus dem gespeicherten Rohwert.</summary>
    internal void SegmentSetzen(string? rohwert)
    {
        _segment = KartenFilter.AusRohwert(rohwert);
        // Setting IsChecked below raises Checked. This flag makes SegmentAngeklickt ignore those
        // events, so restoring a saved value never reports SegmentGewaehlt back. The finally block
        // clears the flag even if a handler throws.
        _segmentWirdGesetzt = true;
        try
        {
            foreach (var kind in Segmentleiste.Children)
            {
                if (kind is RadioButton { Tag: string schnitt } knopf)
                {
                    knopf.IsChecked = string.Equals(schnitt, _segment, StringComparison.Ordinal);
                }
            }
        }
        finally
        {
            _segmentWirdGesetzt = false;
        }
        // The filter is applied once, after the buttons are updated, with the value as normalised
        // by KartenFilter.AusRohwert.
        SegmentAnwenden();
    }

    /// <summary>
    /// Wendet den Schnitt auf die Karten an: welche Karte gezeigt wird, entscheidet der
    /// <see cref="KartenFilter"/>.
    /// </summary>
    private void SegmentAnwenden()
    {
        var kennungen = new List<string>();
        foreach (var band in new[] { LinkeSpalte, RechteSpalte })
        {
            foreach (var kind in band.Children)
            {
                // Cards without a Kennung are neither filtered nor counted.
                if (kind is not Anbieterkarte karte || karte.Kennung is not { Length: > 0 } kennung)
                {
                    continue;
                }
                // Only column cards go into the list; cards in Querbereich only set the flag that
                // is passed to SegmentIstLeer.
                kennungen.Add(kennung);
                karte.Visibility = KartenFilter.Zeigt(_segment, kennung) ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        var querbereichBelegt = false;
        foreach (var kind in Querbereich.Children)
        {
            if (kind is not Anbieterkarte karte || karte.Kennung is not { Length: > 0 } kennung)
            {
                continue;
            }
            // Any card with a Kennung in Querbereich sets the flag, whether or not the filter
            // shows it.
            querbereichBelegt = true;
            karte.Visibility = KartenFilter.Zeigt(_segment, kennung) ? Visibility.Visible : Visibility.Collapsed;
        }
        // Der Sitzungen-Schnitt blendet die Spalten aus.
        Spaltenbereich.Visibility = string.Equals(_segment, "sitzungen", StringComparison.Ordinal)
            ? Visibility.Collapsed : Visibility.Visible;
        Leerhinweis.Text = Texte.FilterNichtsEingeblendet;
        // Whether the empty notice shows is left entirely to KartenFilter.SegmentIstLeer.
        Leerhinweis.Visibility = KartenFilter.SegmentIstLeer(_segment, kennungen, querbereichBelegt)
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Eine Karte wurde in eine Spalte geworfen; das Programm ordnet die Karten neu.</summary>
    internal event EventHandler<KartenwurfEreignis>? KarteGeworfen;

    /// <summary>Eine Spalte nimmt nur gezogene Karten an.</summary>
    private void SpalteUeberzogen(object sender, DragEventArgs e)
    {
        // Only drags that carry Ziehformat offer Move. Handled keeps the drag from reaching other
        // handlers.
        e.Effects = e.Data.GetDataPresent(Ziehformat) ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }

    private void SpalteBeworfen(object sender, DragEventArgs e)
    {
        // A drop without a non-empty Kennung is ignored and left unhandled.
        if (e.Data.GetData(Ziehformat) is not string gezogen || gezogen.Length == 0)
        {
            return;
        }
        if (sender is not Panel spalte)
        {
            return;
        }
        // OriginalSource is the innermost element hit, often a text inside a card. ZielkarteUnter
        // walks up from there to find the card.
        var ziel = ZielkarteUnter(e.OriginalSource as DependencyObject);
        // NachLinks is true only for LinkeSpalte. Ziel is null when the drop lands on empty column
        // space.
        KarteGeworfen?.Invoke(this, new KartenwurfEreignis(gezogen, ziel?.Kennung, spalte == LinkeSpalte));
        e.Handled = true;
    }

    /// <summary>Die <see cref="Anbieterkarte"/>, in der der Treffer liegt, oder <c>null</c>.</summary>
    private static Anbieterkarte? ZielkarteUnter(DependencyObject? treffer)
    {
        // Walks the visual tree up to the root and returns null if no Anbieterkarte encloses the
        // hit.
        while (treffer is not null)
        {
            if (treffer is Anbieterkarte karte)
            {
                return karte;
            }
            treffer = VisualTreeHelper.GetParent(treffer);
        }
        return null;
    }

    /// <summary>Klappt das Panel zu, wenn es sichtbar ist, sonst auf.</summary>
    internal void Umschalten()
    {
        if (IsVisible)
        {
            Zuklappen();
            return;
        }
        // Kurz nach dem Zuklappen durch Fokusverlust würde derselbe Klick das Panel sofort wieder öffnen.
        if (DateTimeOffset.UtcNow - _zuletztVersteckt < Nachklappsperre)
        {
            return;
        }
        Aufklappen();
    }

    /// <summary>
    /// Klappt das Panel an der Kante auf: zuerst wird <see cref="KlapptAuf"/> gemeldet, dann die
    /// Größe auf die Arbeitsfläche begrenzt und das Fenster platziert.
    /// </summary>
    internal void Aufklappen()
    {
        // KlapptAuf is raised before measuring, so anything the handlers change in the cards is
        // already part of the size that gets placed.
        KlapptAuf?.Invoke(this, EventArgs.Empty);

        var arbeitsflaeche = SystemParameters.WorkArea;
        // The size is capped to the work area minus Rand on each side, and Math.Max keeps the cap
        // from dropping below MinWidth. For example, a work area 1920 wide gives a MaxWidth of
        // 1904.
        MaxWidth = Math.Max(MinWidth, arbeitsflaeche.Width - 2 * Rand);
        MaxHeight = Math.Max(MinHeight, arbeitsflaeche.Height - 2 * Rand);

        // Opacity stays at zero while the window is shown and laid out, so it never flashes at its
        // previous position before Positionieren moves it.
        Opacity = 0;
        if (!IsVisible)
        {
            Show();
        }
        // UpdateLayout measures right away because Positionieren needs the ActualWidth and
        // ActualHeight that SizeToContent produces for the current content.
        UpdateLayout();
        Positionieren();
        Opacity = 1;
        Activate();
        Focus();
    }

    /// <summary>Klappt das Panel zu; späteres <see cref="Umschalten"/> öffnet es wieder.</summary>
    internal void Zuklappen()
    {
        if (!IsVisible)
        {
            return;
        }
        // The time is recorded before Hide, so Umschalten can ignore a click that arrives within
        // Nachklappsperre.
        _zuletztVersteckt = DateTimeOffset.UtcNow;
        Hide();
    }

    /// <summary>
    /// Platziert das Panel an der Ecke der Arbeitsfläche, die der Taskleiste zugewandt ist, mit dem
    /// Mindestabstand <see cref="Rand"/>.
    /// </summary>
    private void Positionieren()
    {
        var arbeitsflaeche = SystemParameters.WorkArea;
        var anzeigenbereichBreite = SystemParameters.PrimaryScreenWidth;
        double links;
        double oben;
        // A work area starting below the screen top means the taskbar is docked at the top, so the
        // panel goes to the upper right corner. The 0.5 tolerance absorbs fractional DIP values.
        if (arbeitsflaeche.Top > 0.5)
        {
            links = arbeitsflaeche.Right - ActualWidth - Rand;
            oben = arbeitsflaeche.Top + Rand;
        }
        else if (arbeitsflaeche.Left > 0.5)
        {
            // A work area starting right of zero means the taskbar is on the left, so the panel
            // goes to the lower left corner.
            links = arbeitsflaeche.Left + Rand;
            oben = arbeitsflaeche.Bottom - ActualHeight - Rand;
        }
        else if (arbeitsflaeche.Right < anzeigenbereichBreite - 0.5)
        {
            // A work area ending before the screen width means the taskbar is on the right, so the
            // panel goes to the lower right corner.
            links = arbeitsflaeche.Right - ActualWidth - Rand;
            oben = arbeitsflaeche.Bottom - ActualHeight - Rand;
        }
        else
        {
            // The taskbar is at the bottom or takes no space, so the panel goes to the lower right
            // corner.
            links = arbeitsflaeche.Right - ActualWidth - Rand;
            oben = arbeitsflaeche.Bottom - ActualHeight - Rand;
        }
        // These lower bounds keep the top-left corner inside the work area even when the panel is
        // wider or taller than the room left. The panel can then run past the right or bottom
        // edge.
        Left = Math.Max(arbeitsflaeche.Left + Rand, links);
        Top = Math.Max(arbeitsflaeche.Top + Rand, oben);
    }

    protected override void OnDeactivated(EventArgs e)
    {
        base.OnDeactivated(e);
        // Any loss of activation closes the panel, including the click that is meant to toggle it.
        // That is why Umschalten checks Nachklappsperre.
        Zuklappen();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Escape klappt das Panel zu.
        if (e.Key != Key.Escape)
        {
            return;
        }
        e.Handled = true;
        Zuklappen();
    }

    /// <summary>Schließen klappt das Panel nur zu, solange <see cref="DarfSchliessen"/> nicht gesetzt ist.</summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        base.OnClosing(e);
        if (DarfSchliessen)
        {
            return;
        }
        // Cancelling keeps this window alive so Aufklappen can show it again. The close only goes
        // through once DarfSchliessen is set.
        e.Cancel = true;
        Zuklappen();
    }

    /// <summary>Auf des Programms Wunsch ist das Schließen erlaubt (Programmende).</summary>
    internal bool DarfSchliessen { get; set; }
}
