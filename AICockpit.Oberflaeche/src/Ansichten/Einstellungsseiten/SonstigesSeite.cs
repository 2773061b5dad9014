/*
 * Builds the Miscellaneous page as five sections in a fixed order: hotkey, history, reset, OpenAI
 * budget and credit, and start with Windows. Most controls write straight into modell.Werte and
 * apply the matching Einstellungsbereich. The amount fields work differently: they apply only when
 * the field loses focus or a button is pressed, and input that cannot be read shows a warning and
 * leaves Werte untouched. Autostart is not kept in Werte; it goes through the Autostart class, and
 * the switch shows the state that class reports back.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using AICockpit.Oberflaeche.Modell;
using AICockpit.Platform;

namespace AICockpit.Oberflaeche.Ansichten.Einstellungsseiten;

/// Die Seite „Sonstiges“: das Tastenkürzel dieses Fensters, der Verlauf der
/// Nutzung, das Zurücksetzen auf die Werkseinstellung, Budget und Guthaben
/// für OpenAI und der Start mit Windows.
internal static class SonstigesSeite
{
    internal static FrameworkElement Bauen(EinstellungenModell modell)
    {
        ArgumentNullException.ThrowIfNull(modell);
        var seite = Bausteine.Seite();

        Tastenkuerzel(seite, modell);
        Verlauf(seite, modell);
        Zuruecksetzen(seite, modell);
        OpenAiGeld(seite, modell);
        Start(seite);
        return seite;
    }

    // Das Tastenkürzel: ein Schalter und der Buchstabe der Kombination.
    private static void Tastenkuerzel(Panel seite, EinstellungenModell modell)
    {
        var werte = modell.Werte;
        seite.Children.Add(Bausteine.Abschnitt(Texte.AbschnittTastenkuerzel));
        // Created before the selector so the selector's callback can rewrite its text when the
        // letter changes.
        var kombination = Bausteine.Erlaeuterung(Texte.TastenkuerzelKombination(werte.HotkeyLetter));

        // Holds the 26 letters A to Z, each pair carrying the same letter twice.
        var buchstaben = new List<(string, string)>(26);
        for (var zeichen = 'A'; zeichen <= 'Z'; zeichen++)
        {
            var buchstabe = zeichen.ToString();
            buchstaben.Add((buchstabe, buchstabe));
        }

        var auswahl = Bausteine.Auswahl(buchstaben, werte.HotkeyLetter, wert =>
        {
            werte.HotkeyLetter = wert;
            kombination.Text = Texte.TastenkuerzelKombination(wert);
            modell.Uebernehmen(Einstellungsbereich.Tastenkuerzel);
        });
        auswahl.MinWidth = 80;

        var zeile = Bausteine.Nebeneinander(Texte.TastenkuerzelBuchstabe, auswahl);
        // The letter row is usable only while the hotkey is on; the switch below toggles it, and
        // the chosen letter is kept while it is off.
        zeile.IsEnabled = werte.HotkeyEnabled;
        seite.Children.Add(Bausteine.Schalter(Texte.TastenkuerzelEin, werte.HotkeyEnabled, wert =>
        {
            werte.HotkeyEnabled = wert;
            zeile.IsEnabled = wert;
            modell.Uebernehmen(Einstellungsbereich.Tastenkuerzel);
        }));
        seite.Children.Add(zeile);
        seite.Children.Add(kombination);
        seite.Children.Add(Bausteine.Erlaeuterung(Texte.TastenkuerzelErlaeuterung));
    }

    // Der Verlauf: aufzeichnen oder nicht, und wie viele Tage er aufbewahrt wird.
    private static void Verlauf(Panel seite, EinstellungenModell modell)
    {
        var werte = modell.Werte;
        seite.Children.Add(Bausteine.Abschnitt(Texte.AbschnittVerlauf));

        var aufbewahrung = Bausteine.Reglerzeile(
            Texte.VerlaufAufbewahrung, 7, 90, 1, werte.HistoryRetention,
            wert =>
            {
                werte.HistoryRetention = wert;
                modell.Uebernehmen(Einstellungsbereich.Verlauf);
            });
        // Retention can be changed only while recording is on; the switch toggles this, as with
        // the hotkey row.
        aufbewahrung.IsEnabled = werte.HistoryEnabled;

        seite.Children.Add(Bausteine.Schalter(Texte.VerlaufAufzeichnen, werte.HistoryEnabled, wert =>
        {
            werte.HistoryEnabled = wert;
            aufbewahrung.IsEnabled = wert;
            modell.Uebernehmen(Einstellungsbereich.Verlauf);
        }));
        seite.Children.Add(aufbewahrung);
        seite.Children.Add(Bausteine.Erlaeuterung(Texte.VerlaufErlaeuterung));
    }

    // Budget und Guthaben für OpenAI: das Guthaben und der Tag, seit dem es gilt.
    private static void OpenAiGeld(Panel seite, EinstellungenModell modell)
    {
        var werte = modell.Werte;
        seite.Children.Add(Bausteine.Abschnitt(Texte.AbschnittOpenAiGeld));

        var budgetfeld = Bausteine.Eingabefeld(Texte.Betragsfeld(werte.OpenAIBudget), 90);
        var budgetfehler = Bausteine.Warnung(Texte.ZahlUnleserlich);
        budgetfehler.Visibility = Visibility.Collapsed;
        budgetfeld.LostFocus += (_, _) =>
        {
            // On unreadable input the warning appears and the field keeps what was typed, so the
            // user can correct it.
            if (!Betrag(budgetfeld.Text, out var wert)) { budgetfehler.Visibility = Visibility.Visible; return; }
            budgetfehler.Visibility = Visibility.Collapsed;
            // Rewrites the field in the form Texte.Betragsfeld gives, so a value that parsed shows
            // in one consistent form.
            budgetfeld.Text = Texte.Betragsfeld(wert);
            // Applying is skipped when the value has not really changed: retyping 10 while the
            // budget is already 10 leaves the model untouched.
            if (Math.Abs(wert - werte.OpenAIBudget) < 1e-4) { return; }
            werte.OpenAIBudget = wert;
            modell.Uebernehmen(Einstellungsbereich.Sonstiges);
        };
        seite.Children.Add(Bausteine.Nebeneinander(Texte.OpenAiBudgetTitel, MitWaehrung(budgetfeld)));
        seite.Children.Add(budgetfehler);
        seite.Children.Add(Bausteine.Erlaeuterung(Texte.OpenAiBudgetErlaeuterung));

        var betragsfeld = Bausteine.Eingabefeld(Texte.Betragsfeld(werte.OpenAICreditTopUp), 90);
        var betragsfehler = Bausteine.Warnung(Texte.ZahlUnleserlich);
        betragsfehler.Visibility = Visibility.Collapsed;
        var datumsfeld = new DatePicker
        {
            SelectedDate = werte.OpenAICreditSinceZeitpunkt?.LocalDateTime.Date ?? DateTime.Today,
            DisplayDateEnd = DateTime.Today,
            MinWidth = 140,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        seite.Children.Add(Bausteine.Nebeneinander(Texte.OpenAiGuthabenTitel, MitWaehrung(betragsfeld)));
        seite.Children.Add(betragsfehler);
        seite.Children.Add(Bausteine.Nebeneinander(Texte.OpenAiGuthabenDatum, datumsfeld));

        var knoepfe = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        knoepfe.Children.Add(Bausteine.Knopf(Texte.OpenAiGuthabenUebernehmen, () =>
        {
            // The credit is applied only by this button, never on focus loss; a parse failure
            // stops here without changing Werte.
            if (!Betrag(betragsfeld.Text, out var wert)) { betragsfehler.Visibility = Visibility.Visible; return; }
            betragsfehler.Visibility = Visibility.Collapsed;
            betragsfeld.Text = Texte.Betragsfeld(wert);
            GuthabenSichern(modell, wert, datumsfeld.SelectedDate);
        }));
        knoepfe.Children.Add(Bausteine.Knopf(Texte.OpenAiGuthabenZuruecksetzen, () =>
        {
            // The field shows 0 and the date goes to today, while null is what gets stored as the
            // start date.
            betragsfeld.Text = Texte.Betragsfeld(0);
            betragsfehler.Visibility = Visibility.Collapsed;
            datumsfeld.SelectedDate = DateTime.Today;
            GuthabenSichern(modell, 0, null);
        }));
        seite.Children.Add(knoepfe);
        seite.Children.Add(Bausteine.Erlaeuterung(Texte.OpenAiGuthabenErlaeuterung));
    }

    private static void GuthabenSichern(EinstellungenModell modell, double betrag, DateTime? datum)
    {
        var werte = modell.Werte;
        // NaN and infinities become 0, and negatives are clamped: −5 is stored as 0.
        var endlich = double.IsFinite(betrag) ? Math.Max(betrag, 0) : 0;
        werte.OpenAICreditTopUp = endlich;
        // A credit of 0 or no picked day stores no start date at all.
        if (endlich <= 0 || datum is not { } tag)
        {
            werte.OpenAICreditSinceZeitpunkt = null;
        }
        else
        {
            var tagBeginnt = tag.Date;
            // Local midnight of the picked day, using the UTC offset valid on that day, so a
            // summer day gets the summer offset.
            var zeitpunkt = new DateTimeOffset(tagBeginnt, TimeZoneInfo.Local.GetUtcOffset(tagBeginnt));
            var jetzt = DateTimeOffset.Now;
            // A start later than now is clamped to now, so the credit never begins in the future.
            werte.OpenAICreditSinceZeitpunkt = zeitpunkt > jetzt ? jetzt : zeitpunkt;
        }

        modell.Uebernehmen(Einstellungsbereich.Sonstiges);
    }

    // Stellt dem Betragsfeld die Währung in kleinerer Schrift nach.
    private static FrameworkElement MitWaehrung(FrameworkElement feld)
    {
        var zeile = new StackPanel { Orientation = Orientation.Horizontal };
        zeile.Children.Add(feld);
        // The currency word appears after the field and is never parsed together with the amount.
        var wort = Bausteine.Zustandstext(Texte.WaehrungDollar, "secondary");
        wort.FontSize = 12;
        wort.Margin = new Thickness(6, 0, 0, 0);
        zeile.Children.Add(wort);
        return zeile;
    }

    /// Der Betrag aus der Eingabe: leer ist 0, alles andere eine endliche Zahl
    /// mit Punkt, sonst nichts.
    private static bool Betrag(string eingabe, out double wert)
    {
        // Empty input counts as 0. Parsing uses the invariant culture: "12.50" gives 12.5, "12,50"
        // fails, and "1e3" gives 1000.
        var text = eingabe.Trim();
        if (text.Length == 0) { wert = 0; return true; }
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out wert) && double.IsFinite(wert);
    }

    // Der Autostart geht erst durch, wenn der Betriebssystem den Eintrag nachweist;
    // sonst steht hier, dass das Setzen nicht geklappt hat.
    private static void Start(Panel seite)
    {
        seite.Children.Add(Bausteine.Abschnitt(Texte.AbschnittStart));
        var warnung = Bausteine.Warnung(Texte.StartNichtGesetzt);
        warnung.Visibility = Visibility.Collapsed;
        // Guards against re-entry. Setting IsChecked back below may run this callback again, and
        // the flag then makes that call return without calling Autostart.Setzen a second time.
        var laeuftGerade = false;
        // Declared before the assignment so the callback can refer to the switch it belongs to.
        CheckBox? schalter = null;
        schalter = Bausteine.Schalter(
            Texte.StartBeimAnmelden,
            Autostart.IstAktiv(),
            wert =>
            {
                if (laeuftGerade) { return; }
                // Setzen returns the state that now actually holds, which may differ from the one
                // asked for.
                var steht = Autostart.Setzen(wert);
                // When they differ, the warning shows and the switch is set back to the real
                // state, so it never shows a setting that did not take.
                warnung.Visibility = steht == wert ? Visibility.Collapsed : Visibility.Visible;
                if (steht != wert)
                {
                    laeuftGerade = true;
                    if (schalter is not null) { schalter.IsChecked = steht; }
                    laeuftGerade = false;
                }
            });
        seite.Children.Add(schalter);
        seite.Children.Add(warnung);
        seite.Children.Add(Bausteine.Erlaeuterung(Texte.StartErlaeuterung));
    }

    // Das Zurücksetzen fragt erst nach.
    private static void Zuruecksetzen(Panel seite, EinstellungenModell modell)
    {
        seite.Children.Add(Bausteine.Abschnitt(Texte.AbschnittZuruecksetzen));
        var knopf = Bausteine.Knopf(Texte.KnopfAllesZuruecksetzen, () =>
        {
            // If the user declines, nothing is reset and nothing is applied.
            if (!Bestaetigung.Fragen(Window.GetWindow(seite), Texte.ZuruecksetzenTitel, Texte.ZuruecksetzenFrage, Texte.ZuruecksetzenBestaetigen))
            {
                return;
            }
            // All values are reset first, and the reset is applied as its own area afterwards.
            modell.AllesZuruecksetzen();
            modell.Uebernehmen(Einstellungsbereich.Zuruecksetzen);
        });
        var zeile = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
        zeile.Children.Add(knopf);
        seite.Children.Add(zeile);
        seite.Children.Add(Bausteine.Erlaeuterung(Texte.ZuruecksetzenErlaeuterung));
    }
}
