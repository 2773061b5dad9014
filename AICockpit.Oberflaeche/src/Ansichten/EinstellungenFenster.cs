// Das Einstellungsfenster: links die Seitenleiste, rechts die gewählte
// Seite, unten der Hinweis über die Sicherungskopie der Anmeldedaten. Die
// eigentliche Arbeit liegt in EinstellungenModell; dieses Fenster verdrahtet
// Seitenleiste, Suche und Schließen.
//
// Gebaut wird jede Seite beim ersten Anzeigen, aufgebaute Seiten bleiben
// bestehen.

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using AICockpit.Core.Abstractions;
using AICockpit.Oberflaeche.Ansichten.Einstellungsseiten;
using AICockpit.Oberflaeche.Modell;
using AICockpit.Platform;

namespace AICockpit.Oberflaeche.Ansichten;

public partial class EinstellungenFenster : Window
{
    /// <summary>
    /// Caches built pages by sidebar index, so each page is built at most once and keeps its state
    /// when the user switches away and back.
    /// </summary>
    private readonly Dictionary<int, FrameworkElement> _seiten = [];
    /// <summary>
    /// Holds one factory per sidebar entry, in the same order as the items in Seitenwahl, so the
    /// selected index also picks the factory.
    /// </summary>
    private readonly List<Func<FrameworkElement>> _erbauer;

    public EinstellungenFenster(
        Einstellungen? werte = null,
        EinstellungsSpeicher? speicher = null,
        ICredentialStore? zugangsdaten = null)
    {
        // Must run first, because the named controls used below are only created here.
        InitializeComponent();
        Modell = new EinstellungenModell(werte, speicher, zugangsdaten);
        // Each time the model raises this event, the warning is hidden if the backup succeeded and
        // shown otherwise.
        Modell.SicherungGeprueft += (_, _) =>
            Sicherungswarnung.Visibility = Modell.SicherungGeglueckt
                ? Visibility.Collapsed : Visibility.Visible;

        Title = Texte.EinstellungenTitel;
        Sicherungswarnung.Text = Texte.EinstellungenNichtGesichert;
        SchliessenKnopf.Content = Texte.EinstellungenSchliessen;
        SchliessenKnopf.Click += (_, _) => Close();

        // The order of these entries sets both the sidebar order and the index each page is looked
        // up by.
        var eintraege = new (Einstellungsseite Seite, string Name, Func<FrameworkElement> Bauen)[]
        {
            (Einstellungsseite.Konten, Texte.SeiteKonten,
                () => KontenSeite.Bauen(Modell)),
            (Einstellungsseite.Anzeige, Texte.SeiteAnzeige,
                () => AnzeigeSeite.Bauen(Modell)),
            (Einstellungsseite.Aktualisierung, Texte.SeiteAktualisierung,
                () => AktualisierungSeite.Bauen(Modell)),
            (Einstellungsseite.Hinweise, Texte.SeiteHinweise,
                () => HinweiseSeite.Bauen(Modell)),
            (Einstellungsseite.Sitzungen, Texte.SeiteSitzungen,
                () => SitzungenSeite.Bauen(Modell)),
            (Einstellungsseite.Codex, Texte.SeiteCodex,
                () => CodexSeite.Bauen(Modell)),
            (Einstellungsseite.Sonstiges, Texte.SeiteSonstiges,
                () => SonstigesSeite.Bauen(Modell)),
            (Einstellungsseite.Diagnose, Texte.SeiteDiagnose,
                () => DiagnoseSeite.Bauen(Modell)),
            (Einstellungsseite.Ueber, Texte.SeiteUeber,
                () => UeberSeite.Bauen(Modell)),
        };
        // Each entry's enum value must equal its position (Konten 0, Anzeige 1, and so on),
        // because KontenZeigen, the Enter handling and SeiteGewechselt all convert
        // Einstellungsseite to an index; a mismatch would show the wrong page.
        for (var nummer = 0; nummer < eintraege.Length; nummer++)
            if ((int)eintraege[nummer].Seite != nummer)
                throw new InvalidOperationException(
                    "Seitenleiste und Einstellungsseite laufen auseinander.");
        _erbauer = [.. eintraege.Select(eintrag => eintrag.Bauen)];

        // The enum value goes into Tag so the search filter can match the item against the hits.
        foreach (var (seite, name, _) in eintraege)
            Seitenwahl.Items.Add(new ListBoxItem { Content = name, Tag = seite });
        // Subscribed before SelectedIndex is set at the end, so that assignment builds and shows
        // the first page.
        Seitenwahl.SelectionChanged += SeiteGewechselt;

        // Platzhalter und Name des Suchfelds werden im Code gesetzt.
        SuchPlatzhalter.Text = Texte.EinstellungenSuchen;
        AutomationProperties.SetName(Suchfeld, Texte.EinstellungenSuchen);

        Suchfeld.TextChanged += (_, _) => SucheGeaendert();
        Suchfeld.PreviewKeyDown += SuchtasteGedrueckt;
        // Raises SeiteGewechselt, which builds and shows the accounts page, index 0.
        Seitenwahl.SelectedIndex = 0;
    }

    public EinstellungenModell Modell { get; }

    /// <summary>öffnet die Kontenstartseite und klappt auf Wunsch einen Dienst auf.</summary>
    public void KontenZeigen(string? kartenkennung = null)
    {
        // Changing the selection runs SeiteGewechselt, which builds the accounts page if needed,
        // so the cache lookup below can find it.
        Seitenwahl.SelectedIndex = (int)Einstellungsseite.Konten;
        if (_seiten.GetValueOrDefault((int)Einstellungsseite.Konten)
            is not Kontenansicht kontenseite)
            return;
        // The cast to a nullable type makes FirstOrDefault return null when no service matches,
        // rather than the enum's default value; in that case the overview is shown.
        var dienst = Kontenuebersicht.Alle
            .Where(d => string.Equals(Kontenuebersicht.Karte(d), kartenkennung, StringComparison.Ordinal))
            .Select(d => (KontoDienst?)d).FirstOrDefault();
        if (dienst is KontoDienst nennbarer)
            kontenseite.DienstZeigen(nennbarer);
        else
            kontenseite.UebersichtZeigen();
    }

    private void SucheGeaendert()
    {
        var frage = Suchfeld.Text;
        SuchPlatzhalter.Visibility = frage.Length == 0
            ? Visibility.Visible : Visibility.Collapsed;
        // Filtering uses the normalized query, so a query that normalizes to empty shows every
        // entry even when the raw text is not empty.
        var leer = Einstellungssuche.Normalisiert(frage).Length == 0;
        var treffer = Einstellungssuche.Seiten(frage);
        // Because && binds tighter than ||, an item is visible when the query is empty or when its
        // page is among the hits.
        foreach (ListBoxItem eintrag in Seitenwahl.Items)
            eintrag.Visibility = leer || eintrag.Tag is Einstellungsseite seite
                                 && treffer.Contains(seite)
                ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SuchtasteGedrueckt(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Escape)
        {
            // Clearing the field raises TextChanged, which restores the placeholder and shows all
            // entries again.
            Suchfeld.Clear();
            e.Handled = true;
        }
        else if (e.Key == System.Windows.Input.Key.Enter)
        {
            // Enter is marked handled even when the search finds no target.
            e.Handled = true;
            if (Einstellungssuche.Ziel(Suchfeld.Text) is Suchtreffer treffer)
            {
                Seitenwahl.SelectedIndex = (int)treffer.Seite;
                // This relies on the selection change above having already put the target page
                // into Inhaltsbereich.
                if (Inhaltsbereich.Content is Kontenansicht kontenseite)
                {
                    if (treffer.Dienst is KontoDienst dienst)
                        kontenseite.DienstZeigen(dienst);
                    else
                        kontenseite.UebersichtZeigen();
                }
            }
        }
    }

    private void SeiteGewechselt(object sender, SelectionChangedEventArgs e)
    {
        var nummer = Seitenwahl.SelectedIndex;
        // An index outside the range, such as -1 when nothing is selected, falls back to the first
        // page.
        if (nummer < 0 || nummer >= _erbauer.Count)
            nummer = 0;
        if (!_seiten.TryGetValue(nummer, out var oberflaeche))
        {
            // Seiten, die nie angezeigt werden, werden nie gebaut.
            oberflaeche = _erbauer[nummer]();
            _seiten[nummer] = oberflaeche;
        }
        Inhaltsbereich.Content = oberflaeche;
        // Cached pages keep their scroll position, so each switch starts at the top.
        Inhaltsbereich.ScrollToTop();
    }

    protected override void OnClosed(EventArgs e)
    {
        // The window created the model in its constructor, so it disposes it when it closes.
        Modell.Dispose();
        base.OnClosed(e);
    }
}
