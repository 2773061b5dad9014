/*
 * Shows usage data in a WPF window whose content is built entirely in code from one full
 * assignment fetched from the collector. Loading and rendering are separate steps. LadeAsync runs
 * on Loaded, on Activated and on the collector's change event. It fetches the whole history for
 * the current weight into _voll. AnsichtBauen then slices that result by period, source and
 * anonymisation without loading again. A load number discards results that arrive late.
 * ZustandZeigen refreshes the progress, status, error and hint rows. The export path runs the
 * collector's analysis, builds CSV or HTML off the UI thread and saves it, blocking a second
 * export meanwhile.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using AICockpit.Core.Verbrauch;
using AICockpit.Oberflaeche.Modell;
using WpfLinie = System.Windows.Shapes.Line;
using WpfRechteck = System.Windows.Shapes.Rectangle;

namespace AICockpit.Oberflaeche.Ansichten;

/// <summary>Das Verbrauchsfenster. Es zeigt bloß, was der <see cref="VerbrauchsSammler"/> zugeordnet
/// hat: Kennzahlen, Verlauf, Heatmap, Projekte und die Einstellungen der Ablage.</summary>
public partial class VerbrauchFenster : Window
{
  /// <summary>
  /// Sets the pixel height of the stacked chart and its axis, and also the width of the model-mix
  /// column in the project table. Bar heights scale as DiagrammHoehe * value / maximum.
  /// </summary>
  private const double DiagrammHoehe = 190;

  /// <summary>
  /// Holds resource keys for series colours, picked by series position. Any position past the sixth
  /// is clamped to the last key, so every later series shares "faint".
  /// </summary>
  private static readonly string[] Farben = ["claude", "chatGPT", "kimi", "openRouter", "xai", "copilot", "faint"];
  private static readonly Zeitraum[] Zeitraeume = [Zeitraum.Heute, Zeitraum.Tage7, Zeitraum.Tage30, Zeitraum.JahrBisher, Zeitraum.Tage365, Zeitraum.Alles];

  private readonly VerbrauchsSammler _sammler;
  /// <summary>
  /// These defaults must match the initially checked buttons the constructor creates: the 30-day
  /// period, Claude and Gegenwert.
  /// </summary>
  private Zeitraum _zeitraum = Zeitraum.Tage30;
  private VerbrauchsAnsicht.Quellen _quelle = VerbrauchsAnsicht.Quellen.Claude;
  private Gewicht _gewicht = Gewicht.Gegenwert;
  private bool _anonym;
  /// <summary>
  /// Holds the full assignment from the last load that won. It stays null until the first load
  /// completes, and AnsichtBauenIntern then shows only a spinner and the storage settings.
  /// </summary>
  private ZuordnungsErgebnis? _voll;
  /// <summary>
  /// Null means nothing has been loaded yet. It then differs from any bool Demo value, so the
  /// Activated handler always starts a load in that state.
  /// </summary>
  private bool? _geladenImDemo;
  /// <summary>
  /// Records the collector Stand the current _voll was requested at. It starts at -1 as the marker
  /// for "nothing loaded", and AufAenderung compares against it to decide whether to reload.
  /// </summary>
  private int _geladenerStand = -1;
  /// <summary>
  /// Each LadeAsync call increments this number; only the run holding the latest number may store
  /// its result.
  /// </summary>
  private int _ladeNummer;
  /// <summary>
  /// Stays true while an export is running. It disables both export buttons in ZustandZeigen and
  /// makes ErstelleAsync return at once.
  /// </summary>
  private bool _erstelltGerade;
  /// <summary>
  /// Holds an error caught in the window itself. It is shown only when the collector reports no
  /// LetzterFehler of its own.
  /// </summary>
  private string? _fensterFehler;
  /// <summary>
  /// Set to false on Closed, so code resuming after an await stops touching the closed window.
  /// </summary>
  private bool _offen = true;
  private readonly List<RadioButton> _gewichtKnoepfe = [];

  internal VerbrauchFenster(VerbrauchsSammler sammler)
  {
    ArgumentNullException.ThrowIfNull(sammler);
    _sammler = sammler;
    InitializeComponent();
    Title = Texte.VerbrauchTitel;

    // foreach gives each lambda its own z. A period click only rebuilds the view from _voll,
    // because the full history is already loaded.
    foreach (var z in Zeitraeume)
      Zeitraumwahl.Children.Add(Segment("zeitraum", Texte.VerbrauchZeitraum(z), z == _zeitraum,
          () => { _zeitraum = z; AnsichtBauen(); }));
    // Switching the source also only re-slices; the weight buttons are enabled or disabled in
    // QuelleSetzen.
    Quellenwahl.Children.Add(Segment("quelle", "Claude", true, () => QuelleSetzen(VerbrauchsAnsicht.Quellen.Claude)));
    Quellenwahl.Children.Add(Segment("quelle", "Codex", false, () => QuelleSetzen(VerbrauchsAnsicht.Quellen.Codex)));
    VerteilenBeschriftung.Text = Texte.VerbrauchVerteilenNach;
    // Unlike period and source, the weight changes the assignment itself, so GewichtSetzen
    // triggers a new load.
    _gewichtKnoepfe.Add(Segment("gewicht", Texte.VerbrauchGegenwert, true, () => GewichtSetzen(Gewicht.Gegenwert)));
    _gewichtKnoepfe.Add(Segment("gewicht", Texte.VerbrauchRoheTokens, false, () => GewichtSetzen(Gewicht.RohTokens)));
    foreach (var knopf in _gewichtKnoepfe)
    {
      knopf.ToolTip = Texte.VerbrauchVerteilenHinweis;
      Gewichtswahl.Children.Add(knopf);
    }

    AnonymSchalter.Content = Texte.VerbrauchAnonymisieren;
    AnonymSchalter.ToolTip = Texte.VerbrauchAnonymisierenHinweis;
    AnonymSchalter.Checked += (_, _) => { _anonym = true; AnsichtBauen(); };
    AnonymSchalter.Unchecked += (_, _) => { _anonym = false; AnsichtBauen(); };
    CsvKnopf.Content = Texte.VerbrauchCsv;
    // Both export buttons share ErstelleAsync; Sicher turns a failure into the error row instead
    // of an unobserved exception.
    CsvKnopf.Click += (_, _) => Sicher(() => ErstelleAsync(html: false));
    AnalyseKnopf.Content = Texte.VerbrauchAnalyse;
    AnalyseKnopf.ToolTip = Texte.VerbrauchAnalyseHinweis;
    AnalyseKnopf.Click += (_, _) => Sicher(() => ErstelleAsync(html: true));
    AbbrechenKnopf.Content = Texte.VerbrauchAbbrechen;
    AbbrechenKnopf.Click += (_, _) => _sammler.Abbrechen();
    HinweisKnopf.Content = Texte.VerbrauchVerstanden;
    HinweisKnopf.Click += (_, _) => _sammler.HinweisGesehen();

    // The handler is removed again in Closed, so later collector changes no longer reach this
    // window.
    _sammler.Geaendert += AufAenderung;
    Activated += (_, _) =>
    {
      // Noch nichts geladen oder zwischen Demo und echten Daten gewechselt: neu laden.
      if (_geladenImDemo != _sammler.Demo)
      {
        _sammler.Nachziehen();
        ZustandZeigen();
        Sicher(LadeAsync);
      }
    };
    Closed += (_, _) =>
    {
      _offen = false;
      _sammler.Geaendert -= AufAenderung;
    };
    // Loaded and Activated can each start a load when the window opens. The load number in
    // LadeAsync keeps only the result of the later one.
    Loaded += (_, _) =>
    {
      ZustandZeigen();
      Sicher(LadeAsync);
    };
  }

  /// <summary>
  /// The event may be raised off the UI thread, so the work is queued onto the dispatcher. A reload
  /// runs only when the collector's Stand or demo mode differs from what was loaded; otherwise only
  /// the status rows are refreshed.
  /// </summary>
  private void AufAenderung(object? sender, EventArgs e) =>
      Dispatcher.BeginInvoke(() =>
      {
        ZustandZeigen();
        if (_sammler.Stand != _geladenerStand || _sammler.Demo != _geladenImDemo)
          Sicher(LadeAsync);
      });

  /// <summary>Führt eine Aufgabe aus und fängt ihren Fehler ab, statt ihn unbeobachtet an den
  /// Prozess zu geben; der Fehler steht dann in der Anzeige.</summary>
  private async void Sicher(Func<Task> arbeit)
  {
    try
    {
      // Calling arbeit inside the try also catches exceptions thrown before its first await.
      await arbeit();
    }
    catch (Exception ex)
    {
      FehlerZeigen(ex);
    }
  }

  private void FehlerZeigen(Exception e)
  {
    // After closing, no control is updated, so late errors from running tasks are dropped.
    if (!_offen)
      return;
    _fensterFehler = e.Message;
    ZustandZeigen();
  }

  private async Task LadeAsync()
  {
    // Number, Stand and demo flag are captured before the await. If the collector changes during
    // the await, AufAenderung sees Stand != _geladenerStand and loads again. Example: run 3 is
    // still waiting when a weight change starts run 4; run 3 then finishes with nummer 3 != 4 and
    // returns without touching _voll.
    var nummer = ++_ladeNummer;
    var stand = _sammler.Stand;
    var demo = _sammler.Demo;
    // The start of Zeitraum.Alles is requested, so one load covers every period the buttons can
    // pick.
    var seit = ZeitraumInfo.Beginn(Zeitraum.Alles, DateTimeOffset.Now, TimeZoneInfo.Local);
    var ergebnis = await _sammler.ZuordnungAsync(_gewicht, seit);
    if (nummer != _ladeNummer)
      return; // Ein neuerer Lauf ist an der Reihe.
    _voll = ergebnis;
    _geladenerStand = stand;
    _geladenImDemo = demo;
    AnsichtBauen();
  }

  private void QuelleSetzen(VerbrauchsAnsicht.Quellen quelle)
  {
    _quelle = quelle;
    foreach (var knopf in _gewichtKnoepfe)
      knopf.IsEnabled = quelle == VerbrauchsAnsicht.Quellen.Claude;
    AnsichtBauen();
  }

  private void GewichtSetzen(Gewicht gewicht)
  {
    // Re-selecting the current weight skips a needless reload.
    if (_gewicht == gewicht)
      return;
    _gewicht = gewicht;
    Sicher(LadeAsync);
  }

  private void ZustandZeigen()
  {
    var laeuft = _sammler.Laeuft;
    Fortschrittszeile.Visibility = laeuft ? Visibility.Visible : Visibility.Collapsed;
    if (laeuft)
    {
      var fortschritt = _sammler.Fortschritt;
      // A missing progress object shows an empty bar; Anteil is multiplied by 100 for the bar's
      // value.
      Fortschrittsbalken.Value = (fortschritt?.Anteil ?? 0) * 100;
      // A count text is shown only when the total file count is known and positive; otherwise a
      // text without numbers is used.
      Fortschrittstext.Text = fortschritt is { DateienGesamt: > 0 } f
          ? Texte.VerbrauchLiest(f.DateienFertig, f.DateienGesamt)
          : Texte.VerbrauchLiestOhneZahl;
    }

    // Demo, Aus and KeineOrdner each get a fixed text; every other state shows the info line built
    // from collector metadata.
    Zustandszeile.Text = _sammler.Zustand switch
    {
      VerbrauchsSammler.Zustaende.Demo => Texte.VerbrauchDemo,
      VerbrauchsSammler.Zustaende.Aus => Texte.VerbrauchAus,
      VerbrauchsSammler.Zustaende.KeineOrdner => Texte.VerbrauchKeineOrdner,
      _ => Infozeile(),
    };

    // The collector's error takes precedence over the window's own error when both exist.
    var fehler = _sammler.LetzterFehler ?? _fensterFehler;
    Fehlerzeile.Text = fehler != null ? Texte.VerbrauchFehler(fehler) : "";
    Fehlerzeile.Visibility = fehler != null ? Visibility.Visible : Visibility.Collapsed;

    // The retroactive hint appears only with real data and a set day count; in demo mode the band
    // stays hidden.
    if (_sammler.RueckwirkendeTage is { } tage && !_sammler.Demo)
    {
      Hinweistext.Text = Texte.VerbrauchHinweisRueckwirkend(tage);
      Hinweisband.Visibility = Visibility.Visible;
    }
    else
      Hinweisband.Visibility = Visibility.Collapsed;

    CsvKnopf.IsEnabled = AnalyseKnopf.IsEnabled = !_erstelltGerade;
  }

  private string Infozeile()
  {
    var info = _sammler.Info;
    if (info == null)
      return "";
    // Only the parts whose values are present are joined. With none present, the line is an empty
    // string.
    var zeile = new List<string>();
    if (info.RueckwirkendAb is { } ab)
      zeile.Add(Texte.VerbrauchRueckwirkendAb(ab));
    if (info.GesichertSeit is { } seit)
      zeile.Add(Texte.VerbrauchGesichertSeit(seit));
    if (info.LetzteAktualisierung is { } letzt)
      zeile.Add(Texte.VerbrauchAktualisiert(DateTimeOffset.UtcNow - letzt));
    return string.Join("   ·   ", zeile);
  }

  // Je Zeitraum und Quelle nicht neu zuordnen: die vollständige Zuordnung liegt vor, die
  // Ansicht schneidet nur.
  private void AnsichtBauen()
  {
    // A rendering failure lands in the error row instead of escaping a click or load handler.
    try
    {
      AnsichtBauenIntern();
    }
    catch (Exception ex)
    {
      FehlerZeigen(ex);
    }
  }

  private void AnsichtBauenIntern()
  {
    // Everything is rebuilt from scratch each time. The storage block is appended in all three
    // branches, so its settings stay reachable before data exists and when the slice is empty.
    Inhalt.Children.Clear();
    if (_voll == null)
    {
      Inhalt.Children.Add(new ProgressBar { IsIndeterminate = true, Width = 160, Height = 4,
          Margin = new Thickness(0, 40, 0, 40) });
      Inhalt.Children.Add(Ablage());
      return;
    }
    // A new view over the unchanged _voll is created on every rebuild with the current period,
    // source and anonymisation.
    var ansicht = new VerbrauchsAnsicht(_voll, _zeitraum, _quelle, _anonym,
        DateTimeOffset.UtcNow, TimeZoneInfo.Local);
    if (ansicht.IstLeer)
    {
      var leer = Text(Texte.VerbrauchKeineDaten, 13, "faint");
      leer.HorizontalAlignment = HorizontalAlignment.Center;
      leer.Margin = new Thickness(0, 40, 0, 40);
      Inhalt.Children.Add(leer);
    }
    else
    {
      Inhalt.Children.Add(Kennzahlen(ansicht));
      Inhalt.Children.Add(Diagramm(ansicht));
      Inhalt.Children.Add(Heatmap(ansicht));
      Inhalt.Children.Add(Tabelle(ansicht));
      Inhalt.Children.Add(Fussnote());
    }
    Inhalt.Children.Add(Ablage());
  }

  private static UIElement Kennzahlen(VerbrauchsAnsicht ansicht)
  {
    var summe = ansicht.Summe;
    var istCodex = ansicht.Quelle == VerbrauchsAnsicht.Quellen.Codex;
    // Only real project rows count; rows for unmeasured or unassignable usage are not projects.
    var projekte = ansicht.Zeilen().Count(z => z.Art == VerbrauchsAnsicht.Zeilenart.Projekt);
    var kachelreihe = new UniformGrid { Rows = 1, Columns = 4, Margin = new Thickness(0, 0, 0, 18) };
    kachelreihe.Children.Add(Kachel(Texte.VerbrauchRoheTokens, Texte.Kompakt(summe.Werte.RohTokens)));
    // Codex shows a dash for Gegenwert, and its count tile is labelled as turns instead of
    // answers.
    kachelreihe.Children.Add(Kachel(Texte.VerbrauchGegenwert, istCodex ? "–" : Usd(summe.Werte.GegenwertUsd)));
    kachelreihe.Children.Add(Kachel(istCodex ? Texte.VerbrauchZuege : Texte.VerbrauchAntworten,
        Texte.Kompakt(summe.Werte.Anzahl)));
    kachelreihe.Children.Add(Kachel(Texte.VerbrauchProjekte, projekte.ToString(CultureInfo.InvariantCulture)));
    return kachelreihe;
  }

  private static Border Kachel(string titel, string wert)
  {
    var inhalt = new StackPanel();
    inhalt.Children.Add(Text(titel, 11, "secondary"));
    var wertText = Text(wert, 18, "primary");
    wertText.FontWeight = FontWeights.SemiBold;
    inhalt.Children.Add(wertText);
    var kachel = new Border
    {
      CornerRadius = new CornerRadius(8), Padding = new Thickness(10),
      Margin = new Thickness(0, 0, 8, 0), Child = inhalt,
    };
    // A resource reference instead of a fixed brush lets the tile follow theme changes.
    kachel.SetResourceReference(Border.BackgroundProperty, "card");
    return kachel;
  }

  private UIElement Diagramm(VerbrauchsAnsicht ansicht)
  {
    var heute = ansicht.Zeitraum == Zeitraum.Heute;
    // The Today period plots 24 hourly columns; every other period plots one column per day
    // starting at raster.StartTag.
    var balken = heute ? ansicht.StundenBalken() : ansicht.TagesBalken();
    var reihen = VerbrauchsAnsicht.Reihen(balken);
    var raster = ansicht.Saeulen(balken);
    var anzahl = raster.Anzahl;
    var startTag = raster.StartTag;
    var proSlot = raster.JeSlot;
    // The maximum is the tallest stacked column, meaning the sum of all series in one slot.
    // Example: slot sums 40 and 10 give maximum 40, and a value of 10 draws 190 * 10 / 40 = 47.5
    // px.
    var maximum = proSlot.Select(d => d.Values.Sum()).DefaultIfEmpty(0).Max();

    string Beschriftung(int spalte) => heute
        ? spalte.ToString("00", CultureInfo.InvariantCulture) + ":00"
        : startTag.AddDays(spalte).ToString("dd.MM.", CultureInfo.InvariantCulture);

    // This guards the division below when every slot is empty; no rectangles are drawn then
    // anyway, since zero values are skipped.
    if (maximum <= 0)
      maximum = 1;

    var saeulen = new UniformGrid { Rows = 1, Columns = anzahl, Height = DiagrammHoehe };
    for (var spalte = 0; spalte < anzahl; spalte++)
    {
      var stapel = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom,
          Margin = new Thickness(anzahl <= 90 ? 1 : 0, 0, anzahl <= 90 ? 1 : 0, 0) };
      // The vertical StackPanel is bottom-aligned and stacks top to bottom. Adding the series in
      // reverse puts the first series of reihen at the bottom of each column.
      foreach (var serie in reihen.Reverse())
      {
        if (!proSlot[spalte].TryGetValue(serie, out var wert) || wert <= 0)
          continue;
        // The one-pixel minimum keeps tiny but positive values visible.
        var teil = new WpfRechteck { Height = Math.Max(1, DiagrammHoehe * wert / maximum) };
        teil.SetResourceReference(WpfRechteck.FillProperty,
            Farben[Math.Min(Array.IndexOf(reihen.ToArray(), serie), Farben.Length - 1)]);
        stapel.Children.Add(teil);
      }
      // A transparent rather than null background makes the whole column area hit-testable, so the
      // tooltip shows above empty parts too.
      var saeule = new Border { Background = Brushes.Transparent, Child = stapel };
      var summe = proSlot[spalte].Values.Sum();
      saeule.ToolTip = (heute
          ? spalte.ToString("00", CultureInfo.InvariantCulture) + ":00"
          : startTag.AddDays(spalte).ToString("d", CultureInfo.CurrentCulture))
          + " · " + Achse(ansicht, summe);
      saeulen.Children.Add(saeule);
    }

    // The two equal rows put grid lines at full and half height, with the baseline at the bottom.
    // These match the axis labels for maximum and maximum / 2.
    var flaeche = new Grid { Height = DiagrammHoehe };
    flaeche.RowDefinitions.Add(new RowDefinition());
    flaeche.RowDefinitions.Add(new RowDefinition());
    foreach (var zeileNummer in (int[]) [0, 1])
    {
      var gitter = new Border { Height = 1, VerticalAlignment = VerticalAlignment.Top };
      gitter.SetResourceReference(Border.BackgroundProperty, "cardBorder");
      Grid.SetRow(gitter, zeileNummer);
      flaeche.Children.Add(gitter);
    }
    var grundlinie = new Border { Height = 1, VerticalAlignment = VerticalAlignment.Bottom };
    grundlinie.SetResourceReference(Border.BackgroundProperty, "hairline");
    Grid.SetRow(grundlinie, 1);
    flaeche.Children.Add(grundlinie);

    // Axis width 52 plus right margin 6 gives the 58 px left margin used by the date labels,
    // legend and unit line, which keeps them aligned with the plot area.
    var achse = new Grid { Height = DiagrammHoehe, Width = 52, Margin = new Thickness(0, 0, 6, 0) };
    achse.RowDefinitions.Add(new RowDefinition());
    achse.RowDefinitions.Add(new RowDefinition());
    var oben = Text(Achse(ansicht, maximum), 10, "faint");
    oben.HorizontalAlignment = HorizontalAlignment.Right;
    var unten = Text(Achse(ansicht, maximum / 2), 10, "faint");
    unten.HorizontalAlignment = HorizontalAlignment.Right;
    Grid.SetRow(unten, 1);
    achse.Children.Add(oben);
    achse.Children.Add(unten);

    var diagramm = new Grid();
    diagramm.Children.Add(flaeche);
    // The grid lines are added first, so they sit behind the columns in the same cell.
    diagramm.Children.Add(saeulen);

    var koerper = new DockPanel();
    DockPanel.SetDock(achse, Dock.Left);
    koerper.Children.Add(achse);
    koerper.Children.Add(diagramm);

    var beschriftung = new Grid { Margin = new Thickness(58, 2, 0, 0) };
    var links = Text(Beschriftung(0), 10, "faint");
    // Labels show the first, middle and last column; with 30 columns the middle label is column
    // 15.
    var mitte = Text(Beschriftung(anzahl / 2), 10, "faint");
    mitte.HorizontalAlignment = HorizontalAlignment.Center;
    var rechts = Text(Beschriftung(anzahl - 1), 10, "faint");
    rechts.HorizontalAlignment = HorizontalAlignment.Right;
    beschriftung.Children.Add(links);
    beschriftung.Children.Add(mitte);
    beschriftung.Children.Add(rechts);

    var deutung = new WrapPanel { Margin = new Thickness(58, 8, 0, 0) };
    for (var i = 0; i < reihen.Count; i++)
    {
      var punkt = new WpfRechteck { Width = 9, Height = 9, RadiusX = 2, RadiusY = 2,
          Margin = new Thickness(0, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center };
      punkt.SetResourceReference(WpfRechteck.FillProperty, Farben[Math.Min(i, Farben.Length - 1)]);
      var eintrag = new StackPanel { Orientation = Orientation.Horizontal,
          Margin = new Thickness(0, 0, 14, 2) };
      eintrag.Children.Add(punkt);
      eintrag.Children.Add(Text(VerbrauchsAnsicht.SerienName(reihen[i]), 11, "secondary"));
      deutung.Children.Add(eintrag);
    }

    var block = new StackPanel { Margin = new Thickness(0, 0, 0, 20) };
    block.Children.Add(Ueberschrift(heute ? Texte.VerbrauchHeuteJeStunde : Texte.VerbrauchJeTag));
    block.Children.Add(koerper);
    block.Children.Add(beschriftung);
    block.Children.Add(deutung);
    var einheit = Text(ansicht.NachGegenwert ? Texte.VerbrauchAchseUsd : Texte.VerbrauchRoheTokens,
        10, "faint");
    einheit.Margin = new Thickness(58, 4, 0, 0);
    block.Children.Add(einheit);
    return block;
  }

  private static string Achse(VerbrauchsAnsicht ansicht, double wert) =>
      ansicht.NachGegenwert ? Usd(wert) : Texte.Kompakt((long) Math.Round(wert));

  private static UIElement Heatmap(VerbrauchsAnsicht ansicht)
  {
    // felder is read as 7 rows of 24 hours, indexed weekday * 24 + hour.
    var felder = ansicht.Heatmap();
    var maximum = felder.Select(f => f.Wert).DefaultIfEmpty(0).Max();
    var tage = Texte.VerbrauchWochentage;
    var feld = new Grid();
    // Column 0, 34 px wide, holds the weekday names, followed by 24 hour columns. Of the eight
    // rows, row 0 carries the hour labels and rows 1 to 7 the days.
    feld.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });
    for (var s = 0; s < 24; s++)
      feld.ColumnDefinitions.Add(new ColumnDefinition());
    for (var z = 0; z < 8; z++)
      feld.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
    // Hour labels appear every third hour (0, 3, …, 21) and are shifted one column right past the
    // name column.
    for (var s = 0; s < 24; s += 3)
    {
      var stunde = Text(s.ToString(CultureInfo.InvariantCulture), 10, "faint");
      Grid.SetColumn(stunde, s + 1);
      feld.Children.Add(stunde);
    }
    for (var wochentag = 0; wochentag < 7; wochentag++)
    {
      // When fewer than seven weekday names are supplied, the missing ones appear as empty labels.
      var tag = Text(wochentag < tage.Count ? tage[wochentag] : "", 10, "secondary");
      Grid.SetRow(tag, wochentag + 1);
      feld.Children.Add(tag);
      for (var stunde = 0; stunde < 24; stunde++)
      {
        var wert = felder[wochentag * 24 + stunde].Wert;
        var zelle = new Border { Height = 14, Margin = new Thickness(1), CornerRadius = new CornerRadius(2),
            Opacity = maximum > 0 && wert > 0 ? 0.12 + 0.88 * wert / maximum : 0.05,
            ToolTip = (wochentag < tage.Count ? tage[wochentag] : "") + " " + stunde + ":00 · "
                + Achse(ansicht, wert) };
        zelle.SetResourceReference(Border.BackgroundProperty, "accent");
        Grid.SetRow(zelle, wochentag + 1);
        Grid.SetColumn(zelle, stunde + 1);
        feld.Children.Add(zelle);
      }
    }
    var block = new StackPanel { Margin = new Thickness(0, 0, 0, 20) };
    block.Children.Add(Ueberschrift(Texte.VerbrauchHeatmap));
    block.Children.Add(feld);
    return block;
  }

  private static UIElement Tabelle(VerbrauchsAnsicht ansicht)
  {
    var raster = new Grid();
    // The name column stretches with a 160 px minimum, four auto-width columns hold the numbers,
    // and the last column holds the model-mix strip.
    raster.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 160 });
    for (var s = 0; s < 4; s++)
      raster.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
    raster.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(DiagrammHoehe) });

    var zeile = 0;
    // The local helpers place elements in the current zeile. NeueZeile must add a row definition
    // before Zelle is called for that row.
    void Zelle(UIElement element, int spalte)
    {
      Grid.SetRow(element, zeile);
      Grid.SetColumn(element, spalte);
      raster.Children.Add(element);
    }
    void NeueZeile() => raster.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

    NeueZeile();
    string[] koepfe = [Texte.VerbrauchProjekt, Texte.VerbrauchRoheTokens, Texte.VerbrauchGegenwert,
        Texte.VerbrauchAnteil5h, Texte.VerbrauchAnteil7d, Texte.VerbrauchModellmix];
    for (var i = 0; i < koepfe.Length; i++)
    {
      var kopf = Text(koepfe[i], 11, "secondary");
      kopf.FontWeight = FontWeights.SemiBold;
      kopf.Margin = new Thickness(i == 0 ? 0 : 14, 0, 0, 4);
      // Only the four numeric headers are right-aligned, matching their values; name and mix
      // headers stay left.
      if (i > 0 && i < 5)
        kopf.HorizontalAlignment = HorizontalAlignment.Right;
      Zelle(kopf, i);
    }
    zeile++;

    NeueZeile();
    var trenner = new Border { Height = 1, Margin = new Thickness(0, 0, 0, 4) };
    trenner.SetResourceReference(Border.BackgroundProperty, "cardBorder");
    // The separator spans all six columns.
    Grid.SetColumnSpan(trenner, 6);
    Zelle(trenner, 0);
    zeile++;

    var istCodex = ansicht.Quelle == VerbrauchsAnsicht.Quellen.Codex;
    foreach (var eintrag in ansicht.Zeilen())
    {
      NeueZeile();
      var farbe = eintrag.Art == VerbrauchsAnsicht.Zeilenart.Projekt ? "primary" : "secondary";
      var name = Text(eintrag.Art switch
      {
        VerbrauchsAnsicht.Zeilenart.OhneMessung => Texte.VerbrauchOhneMessung,
        VerbrauchsAnsicht.Zeilenart.NichtZuordenbar => Texte.VerbrauchNichtZuordenbar,
        _ => eintrag.Name,
      }, 12, farbe);
      name.TextTrimming = TextTrimming.CharacterEllipsis;
      name.ToolTip = name.Text;
      if (eintrag.Art != VerbrauchsAnsicht.Zeilenart.Projekt)
        name.FontStyle = FontStyles.Italic;
      name.Margin = new Thickness(0, 2, 0, 2);
      Zelle(name, 0);

      // Unassignable rows show dashes for tokens and value. Codex rows show a dash for value,
      // while the shares are still printed.
      var unzugeordnet = eintrag.Art == VerbrauchsAnsicht.Zeilenart.NichtZuordenbar;
      string[] werte =
      [
        unzugeordnet ? "–" : Texte.Kompakt(eintrag.RohTokens),
        unzugeordnet || istCodex ? "–" : Usd(eintrag.Gegenwert),
        Punkte(eintrag.Anteil5h),
        Punkte(eintrag.Anteil7d),
      ];
      for (var s = 0; s < werte.Length; s++)
      {
        var zahl = Text(werte[s], 12, farbe);
        zahl.HorizontalAlignment = HorizontalAlignment.Right;
        zahl.Margin = new Thickness(14, 2, 0, 2);
        Typography.SetNumeralAlignment(zahl, FontNumeralAlignment.Tabular);
        Zelle(zahl, s + 1);
      }
      var mix = Mix(eintrag.Modellmix);
      // When a row has no model shares, its mix cell stays empty.
      if (mix != null)
        Zelle(mix, 5);
      zeile++;
    }

    var block = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
    block.Children.Add(Ueberschrift(Texte.VerbrauchProjekte));
    block.Children.Add(raster);
    var geschaetzt = Text(Texte.VerbrauchAnteileGeschaetzt, 10, "faint");
    geschaetzt.Margin = new Thickness(0, 6, 0, 0);
    block.Children.Add(geschaetzt);
    return block;
  }

  private static string Punkte(double? wert) =>
      wert is { } w && double.IsFinite(w) ? w.ToString("0.0", CultureInfo.InvariantCulture) : "–";

  private static UIElement? Mix(IReadOnlyList<VerbrauchsAnsicht.ModellAnteil> anteile)
  {
    if (anteile.Count == 0)
      return null;
    var streifen = new StackPanel { Orientation = Orientation.Horizontal, Width = 60, Height = 6,
        ClipToBounds = true, VerticalAlignment = VerticalAlignment.Center };
    // At most four shares are drawn, each 60 * Anteil px wide with a one-pixel minimum.
    // ClipToBounds cuts off anything that would overflow the 60 px strip.
    for (var i = 0; i < Math.Min(4, anteile.Count); i++)
    {
      var teil = new WpfRechteck { Width = Math.Max(1, 60 * anteile[i].Anteil), Height = 6 };
      teil.SetResourceReference(WpfRechteck.FillProperty, Farben[i]);
      streifen.Children.Add(teil);
    }
    var rahmen = new Border { Width = 60, Height = 6, CornerRadius = new CornerRadius(2), Child = streifen,
        VerticalAlignment = VerticalAlignment.Center };
    rahmen.SetResourceReference(Border.BackgroundProperty, "hairline");
    var erster = anteile[0];
    // The label names the first entry with its share rounded to whole percent, half away from
    // zero; 0.625 gives 63 %.
    var beschriftung = Text(VerbrauchsAnsicht.Kurz(erster.Modell) + " "
        + Math.Round(erster.Anteil * 100, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture)
        + " %", 11, "secondary");
    beschriftung.Margin = new Thickness(6, 0, 0, 0);
    beschriftung.TextTrimming = TextTrimming.CharacterEllipsis;
    var mix = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(14, 2, 0, 2) };
    mix.Children.Add(rahmen);
    mix.Children.Add(beschriftung);
    return mix;
  }

  private static UIElement Fussnote()
  {
    var block = new StackPanel { Margin = new Thickness(0, 0, 0, 20) };
    foreach (var satz in new[] { Texte.VerbrauchFussSchaetzung, Texte.VerbrauchFussGegenwert, Texte.VerbrauchFussBegriffe })
    {
      var zeile = Text(satz, 11, "faint");
      zeile.Margin = new Thickness(0, 0, 0, 3);
      block.Children.Add(zeile);
    }
    return block;
  }

  private UIElement Ablage()
  {
    var inhalt = new StackPanel();
    inhalt.Children.Add(Ueberschrift(Texte.VerbrauchAblage));

    // IsChecked is set before the handlers are attached, so building the checkbox does not call
    // SetzeSichern. In demo mode every storage control is disabled.
    var sichern = new CheckBox { Content = Texte.VerbrauchSichern, IsChecked = _sammler.Optionen.Sichern,
        IsEnabled = !_sammler.Demo };
    sichern.Checked += (_, _) => _sammler.SetzeSichern(true);
    sichern.Unchecked += (_, _) => _sammler.SetzeSichern(false);
    inhalt.Children.Add(sichern);
    var sichernHinweis = Text(Texte.VerbrauchSichernHinweis, 11, "faint");
    sichernHinweis.Margin = new Thickness(20, 2, 0, 10);
    inhalt.Children.Add(sichernHinweis);

    var fristen = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
    var aufbewahrung = Text(Texte.VerbrauchAufbewahrung, 12, "secondary");
    aufbewahrung.VerticalAlignment = VerticalAlignment.Center;
    aufbewahrung.Margin = new Thickness(0, 0, 10, 0);
    fristen.Children.Add(aufbewahrung);
    // One segment is created per retention step, with the collector's current FristTage
    // preselected.
    foreach (var tage in VerbrauchsArchiv.FristStufen)
    {
      var knopf = Segment("frist", Texte.VerbrauchFrist(tage), _sammler.Optionen.FristTage == tage,
          () => _sammler.SetzeFrist(tage));
      knopf.IsEnabled = !_sammler.Demo;
      fristen.Children.Add(knopf);
    }
    inhalt.Children.Add(fristen);

    if (_sammler.Info is { } info)
      inhalt.Children.Add(Text(Texte.VerbrauchGroesse(info.GroesseBytes), 11, "faint"));

    // A read-only, borderless TextBox rather than a TextBlock lets the folder path be selected and
    // copied.
    var ordner = new TextBox
    {
      Text = _sammler.Ordner, IsReadOnly = true, BorderThickness = new Thickness(0),
      Background = Brushes.Transparent, FontFamily = new FontFamily("Consolas"), FontSize = 11,
      Margin = new Thickness(0, 2, 0, 10),
    };
    ordner.SetResourceReference(Control.ForegroundProperty, "faint");
    inhalt.Children.Add(ordner);

    var loeschen = new Button { Content = Texte.VerbrauchLoeschen, HorizontalAlignment = HorizontalAlignment.Left,
        IsEnabled = !_sammler.Demo };
    loeschen.SetResourceReference(FrameworkElement.StyleProperty, "KleinerKnopf");
    loeschen.Click += (_, _) =>
    {
      // Nothing is deleted unless the confirmation dialog returns true; errors from the deletion
      // go to the error row.
      if (!Bestaetigung.Fragen(this, Texte.VerbrauchLoeschenFrage, Texte.VerbrauchLoeschenErklaerung,
          Texte.VerbrauchLoeschenKnopf))
        return;
      Sicher(_sammler.LoescheAllesAsync);
    };
    inhalt.Children.Add(loeschen);

    var ablage = new Border
    {
      CornerRadius = new CornerRadius(8), Padding = new Thickness(12),
      Margin = new Thickness(0, 0, 0, 8), Child = inhalt, BorderThickness = new Thickness(1),
    };
    ablage.SetResourceReference(Border.BackgroundProperty, "card");
    ablage.SetResourceReference(Border.BorderBrushProperty, "cardBorder");
    return ablage;
  }

  private async Task ErstelleAsync(bool html)
  {
    // This guard drops a second request while an export runs; the buttons are disabled through
    // ZustandZeigen as well.
    if (_erstelltGerade)
      return;
    _erstelltGerade = true;
    ZustandZeigen();
    try
    {
      var ergebnis = await _sammler.AnalyseAsync(_gewicht);
      // A null analysis ends the export without a file. The finally block still clears the busy
      // flag, but the reload at the end is skipped.
      if (ergebnis == null)
        return;
      var info = _sammler.Info;
      var eingabe = new VerbrauchsBericht.Eingabe(ergebnis, DateTimeOffset.Now, TimeZoneInfo.Local,
          Sprache.IstDeutsch ? BerichtSprache.De : BerichtSprache.En, _anonym,
          info?.RueckwirkendAb, info?.GesichertSeit);
      // The report is built on the thread pool, which keeps the window responsive during large
      // exports.
      var bericht = await Task.Run(() => html ? VerbrauchsBericht.Html(eingabe) : VerbrauchsBericht.Csv(eingabe));
      // If the window closed meanwhile, no save dialog opens; the finally block runs, and the
      // final reload is skipped as well.
      if (!_offen)
        return;
      _fensterFehler = null;
      var datum = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
      try
      {
        Berichtsexport.Sichern(bericht, Texte.VerbrauchDateiname(datum), html ? "html" : "csv",
            html ? Texte.VerbrauchFilterHtml : Texte.VerbrauchFilterCsv);
      }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
      {
        MessageBox.Show(this, ex.Message, Texte.VerbrauchExportFehler, MessageBoxButton.OK, MessageBoxImage.Error);
      }
    }
    finally
    {
      _erstelltGerade = false;
      if (_offen)
        ZustandZeigen();
    }
    // This is reached only after a report was built while the window stayed open; the data is then
    // loaded again with the current weight.
    if (_offen)
      await LadeAsync();
  }

  private RadioButton Segment(string gruppe, string text, bool gewaehlt, Action gewaehltAktion)
  {
    // The group name carries this window object's hash code, so segments of one group in this
    // window exclude each other. IsChecked is set before Checked is subscribed, so a preselected
    // button does not run its action at creation.
    var knopf = new RadioButton
    {
      Content = text,
      GroupName = gruppe + GetHashCode().ToString(CultureInfo.InvariantCulture),
      IsChecked = gewaehlt,
    };
    knopf.SetResourceReference(FrameworkElement.StyleProperty, "Segmentknopf");
    // Only Checked triggers the action, so deselecting a button does nothing by itself.
    knopf.Checked += (_, _) => gewaehltAktion();
    return knopf;
  }

  private static TextBlock Ueberschrift(string text)
  {
    var ueberschrift = new TextBlock { Text = text };
    ueberschrift.SetResourceReference(FrameworkElement.StyleProperty, "Abschnitt");
    return ueberschrift;
  }

  private static TextBlock Text(string text, double groesse, string farbe)
  {
    var block = new TextBlock { Text = text, FontSize = groesse, TextWrapping = TextWrapping.Wrap };
    // The colour is a resource reference to the given key, so text follows theme changes.
    block.SetResourceReference(TextBlock.ForegroundProperty, farbe);
    return block;
  }

  private static string Usd(double wert) =>
      double.IsFinite(wert) ? Texte.Geld((decimal) Math.Round(wert, 4), "USD") : "–";
}
