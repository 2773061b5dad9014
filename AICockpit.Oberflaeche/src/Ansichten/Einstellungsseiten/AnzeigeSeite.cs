/*
 * Builds the display page of the settings window as one vertical panel of sections, using
 * Bausteine helpers and bound to the shared values object modell.Werte. Each control's handler
 * writes its new value into that object and then calls modell.Uebernehmen with a settings area, so
 * saving and refreshing go through the model and not through this class. The key-figure list, the
 * cost rows and the budget row come from helper methods that keep their own local state and
 * re-enable or rebuild parts of the page after each edit. Cost and budget edits also call back
 * into a local function of Bauen that decides whether the total-cost switch is usable. Choosing a
 * language enables a restart button that starts the executable anew and shuts the running
 * application down.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using AICockpit.Core;
using AICockpit.Platform;
using AICockpit.Oberflaeche.Modell;

namespace AICockpit.Oberflaeche.Ansichten.Einstellungsseiten;

/// <summary>
/// Die Anzeige-Seite der Einstellungen. Die Abschnitte in dieser Reihenfolge:
/// Erscheinungsbild, Prozentwerte (+Zeitmarke), Karten, Aufbau
/// (+Kennzahlenliste), Abokosten inkl. Währung, Budget, Sprache mit
/// Neustart-Knopf, Ring und Kartenanordnung. Jedes Steuerelement sichert über
/// das Modell und stellt die Menüleistenanzeige nach; die Ausklapp-Option
/// überstimmt beim Bau des Panels die eingeklappten Karten (CollapsedCards).
/// </summary>
internal static class AnzeigeSeite
{
    /// <summary>
    /// Arrow glyphs shown on the move-up and move-down buttons; screen readers get a spoken meaning
    /// through Pfeilknopf instead of these characters.
    /// </summary>
    private const string PfeilHoch = "▲";
    private const string PfeilRunter = "▼";

    /// <summary>
    /// Builds the page once from the current values. Controls take their initial state from w at
    /// build time and are not refreshed if the values change elsewhere while the page is open.
    /// </summary>
    internal static FrameworkElement Bauen(EinstellungenModell modell)
    {
        // The model is required because every handler below writes through modell.Werte and saves
        // through modell.Uebernehmen.
        ArgumentNullException.ThrowIfNull(modell);
        var seite = Bausteine.Seite();
        // All handlers capture this same values object, so an edit in one section is visible at
        // once to handlers in the other sections.
        var w = modell.Werte;

        // Erscheinungsbild.
        seite.Children.Add(Bausteine.Abschnitt(Texte.AbschnittErscheinungsbild));
        // Each option pairs a stored key with its display text; the key is what lands in
        // AppearanceMode.
        var erscheinung = Bausteine.Auswahl(
            [
                ("dark", Texte.ErscheinungDunkel),
                ("light", Texte.ErscheinungHell),
                ("system", Texte.ErscheinungSystem),
            ],
            w.AppearanceMode,
            wert =>
            {
                // The value is written before Uebernehmen runs, so the model sees the new setting
                // when it saves.
                w.AppearanceMode = wert;
                // Appearance changes are reported under their own area, unlike most other switches
                // on this page, which use Einstellungsbereich.Anzeige.
                modell.Uebernehmen(Einstellungsbereich.Erscheinungsbild);
            });
        seite.Children.Add(erscheinung);
        seite.Children.Add(Bausteine.Erlaeuterung(Texte.ErscheinungErlaeuterung));

        // Prozentwerte (+ Zeitmarkenschalter).
        seite.Children.Add(Bausteine.Abschnitt(Texte.AbschnittProzentwerte));
        var prozent = Bausteine.Auswahl(
            [
                ("verbraucht", Texte.ProzentAnzeigeVerbraucht),
                ("verbleibend", Texte.ProzentAnzeigeVerbleibend),
            ],
            ProzentAnzeigeRegel.Rohwert(ProzentAnzeigeRegel.AusRohwert(w.ProzentAnzeige)),
            wert =>
            {
                w.ProzentAnzeige = wert;
                modell.Uebernehmen(Einstellungsbereich.Anzeige);
            });
        seite.Children.Add(prozent);
        seite.Children.Add(Bausteine.Erlaeuterung(Texte.ProzentAnzeigeErlaeuterung));
        seite.Children.Add(Bausteine.Schalter(Texte.ZeitmarkeSchalter, w.ZeigeZeitmarke, wert =>
        {
            w.ZeigeZeitmarke = wert;
            modell.Uebernehmen(Einstellungsbereich.Anzeige);
        }));
        seite.Children.Add(Bausteine.Erlaeuterung(Texte.ZeitmarkeErlaeuterung));

        // Karten.
        seite.Children.Add(Bausteine.Abschnitt(Texte.AbschnittKarten));
        // One switch per card, all following the same pattern: write the Show flag, then save
        // under Einstellungsbereich.Anzeige.
        seite.Children.Add(Bausteine.Schalter(Texte.KarteCodex, w.ShowCodex, wert =>
        {
            w.ShowCodex = wert;
            modell.Uebernehmen(Einstellungsbereich.Anzeige);
        }));
        seite.Children.Add(Bausteine.Schalter(Texte.KarteOpenAi, w.ShowOpenAI, wert =>
        {
            w.ShowOpenAI = wert;
            modell.Uebernehmen(Einstellungsbereich.Anzeige);
        }));
        seite.Children.Add(Bausteine.Schalter(Texte.KarteAnthropic, w.ShowAnthropic, wert =>
        {
            w.ShowAnthropic = wert;
            modell.Uebernehmen(Einstellungsbereich.Anzeige);
        }));
        seite.Children.Add(Bausteine.Schalter(Texte.KarteKimi, w.ShowKimi, wert =>
        {
            w.ShowKimi = wert;
            modell.Uebernehmen(Einstellungsbereich.Anzeige);
        }));
        seite.Children.Add(Bausteine.Schalter(Texte.KarteOpenRouter, w.ShowOpenRouter, wert =>
        {
            w.ShowOpenRouter = wert;
            modell.Uebernehmen(Einstellungsbereich.Anzeige);
        }));
        seite.Children.Add(Bausteine.Schalter(Texte.KarteXai, w.ShowXAI, wert =>
        {
            w.ShowXAI = wert;
            modell.Uebernehmen(Einstellungsbereich.Anzeige);
        }));
        seite.Children.Add(Bausteine.Schalter(Texte.KarteCopilot, w.ShowCopilot, wert =>
        {
            w.ShowCopilot = wert;
            modell.Uebernehmen(Einstellungsbereich.Anzeige);
        }));
        seite.Children.Add(Bausteine.Schalter(Texte.KarteDeepSeek, w.ShowDeepSeek, wert =>
        {
            w.ShowDeepSeek = wert;
            modell.Uebernehmen(Einstellungsbereich.Anzeige);
        }));
        seite.Children.Add(Bausteine.Schalter(Texte.KarteSitzungen, w.ShowSessions, wert =>
        {
            w.ShowSessions = wert;
            modell.Uebernehmen(Einstellungsbereich.Anzeige);
        }));
        seite.Children.Add(Bausteine.Erlaeuterung(Texte.KartenErlaeuterung));

        // Aufbau.
        seite.Children.Add(Bausteine.Abschnitt(Texte.AbschnittAufbau));
        seite.Children.Add(Bausteine.Schalter(Texte.AufbauSparklines, w.ShowSparklines, wert =>
        {
            w.ShowSparklines = wert;
            modell.Uebernehmen(Einstellungsbereich.Anzeige);
        }));
        seite.Children.Add(Bausteine.Erlaeuterung(Texte.AufbauSparklinesOhneVerlauf));
        seite.Children.Add(Bausteine.Schalter(Texte.AufbauKennzahlen, w.ShowKeyFigures, wert =>
        {
            w.ShowKeyFigures = wert;
            modell.Uebernehmen(Einstellungsbereich.Anzeige);
        }));
        // When on, this option overrides the collapsed cards when the panel is built.
        seite.Children.Add(Bausteine.Schalter(Texte.AufbauImmerAusgeklappt, w.AlwaysExpanded, wert =>
        {
            w.AlwaysExpanded = wert;
            modell.Uebernehmen(Einstellungsbereich.Anzeige);
        }));
        seite.Children.Add(Bausteine.Erlaeuterung(Texte.AufbauErlaeuterung));

        // Kennzahlen.
        seite.Children.Add(Bausteine.Abschnitt(Texte.AbschnittKennzahlen));
        // The key-figure list keeps its own rebuild logic and reset button; see
        // Kennzahlenauswahlbereich.
        seite.Children.Add(Kennzahlenauswahlbereich(modell));

        // Abokosten inkl. Währung.
        seite.Children.Add(Bausteine.Abschnitt(Texte.AbschnittAbokosten));
        // The switch is created here but added to the page only after the cost rows and currency
        // field, so Gesamtaktiv can be defined and passed to those rows first.
        var kostenschalter = Bausteine.Schalter(Texte.AbokostenSchalter, w.ZeigeGesamtkosten, wert =>
        {
            w.ZeigeGesamtkosten = wert;
            modell.Uebernehmen(Einstellungsbereich.Anzeige);
        });
        // Re-evaluated after every cost field edit and every budget edit. The total-cost switch
        // can only be used when Gesamtkosten.HatFixkosten allows it for the three cost values.
        void Gesamtaktiv() => kostenschalter.IsEnabled = Gesamtkosten.HatFixkosten([w.FixkostenClaudeEinsWert, w.FixkostenClaudeZweiWert, w.FixkostenChatGPTWert]);
        // Sets the switch's initial enabled state from the stored cost values before any edit
        // happens.
        Gesamtaktiv();
        // The two Claude rows use Konto.Anzeigename with the account's custom name, so the label
        // follows any user-assigned account name.
        seite.Children.Add(Betragszeile(
            Konto.Anzeigename(KontoKennung.Eins, w.ClaudeName), w.FixkostenClaudeEins,
            wert => w.FixkostenClaudeEins = wert, modell, Gesamtaktiv));
        seite.Children.Add(Betragszeile(
            Konto.Anzeigename(KontoKennung.Zwei, w.Claude2Name), w.FixkostenClaudeZwei,
            wert => w.FixkostenClaudeZwei = wert, modell, Gesamtaktiv));
        seite.Children.Add(Betragszeile(Texte.AbokostenChatGpt, w.FixkostenChatGPT,
            wert => w.FixkostenChatGPT = wert, modell, Gesamtaktiv));
        // Währung ist menschenlesbarer Freitext, kein Zahlenfeld.
        var waehrungsfeld = Bausteine.Eingabefeld(w.KostenWaehrung, 90);
        // The currency is saved on focus loss, not per keystroke. Surrounding whitespace is
        // trimmed and the trimmed text is written back into the field.
        waehrungsfeld.LostFocus += (_, _) =>
        {
            var wert = waehrungsfeld.Text.Trim();
            waehrungsfeld.Text = wert;
            // Ordinal comparison skips saving when the trimmed text equals the stored currency,
            // e.g. leaving the field unchanged or adding only spaces. An empty string is accepted
            // and stored.
            if (string.Equals(wert, w.KostenWaehrung, StringComparison.Ordinal)) return;
            w.KostenWaehrung = wert;
            modell.Uebernehmen(Einstellungsbereich.Anzeige);
        };
        seite.Children.Add(Bausteine.Nebeneinander(Texte.AbokostenWaehrung, waehrungsfeld));
        seite.Children.Add(Bausteine.Erlaeuterung(Texte.GesamtkostenGemischt));
        seite.Children.Add(kostenschalter);
        seite.Children.Add(Bausteine.Erlaeuterung(Texte.AbokostenErlaeuterung));

        // Budget.
        seite.Children.Add(Bausteine.Abschnitt(Texte.AbschnittBudget));
        seite.Children.Add(Budgetzeile(modell, Gesamtaktiv));
        seite.Children.Add(Bausteine.Erlaeuterung(Texte.BudgetErlaeuterung));

        // Sprache, mit Neustart-Knopf statt nachgestelltem Hinweis.
        seite.Children.Add(Bausteine.Abschnitt(Texte.AbschnittSprache));
        // The restart button starts disabled and is enabled only after a language change during
        // this build of the page.
        var neustart = Bausteine.Knopf(Texte.SpracheNeustart, Neustarten);
        neustart.IsEnabled = false;
        var sprache = Bausteine.Auswahl(
            [("en", Texte.SpracheEnglisch), ("de", Texte.SpracheDeutsch)],
            w.AppLanguage,
            wert =>
            {
                w.AppLanguage = wert;
                modell.Uebernehmen(Einstellungsbereich.Sonstiges);
                // Enabled after saving, so the restart picks up the newly stored language.
                neustart.IsEnabled = true;
            });
        seite.Children.Add(Bausteine.Nebeneinander(Texte.AbschnittSprache, sprache));
        // Wrapping the button in a horizontal panel keeps it at its natural width instead of
        // stretching across the page.
        var neustartZeile = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 4, 0, 0),
        };
        neustartZeile.Children.Add(neustart);
        seite.Children.Add(neustartZeile);
        seite.Children.Add(Bausteine.Erlaeuterung(Texte.SpracheErlaeuterung));

        // Ring — baueRingAuswahl.
        seite.Children.Add(Bausteine.Abschnitt(Texte.AbschnittRing));
        // Option keys are stored verbatim in MenuBarPrimary; the labels combine provider and time
        // window through Texte.KennzahlFenster.
        var ring = Bausteine.Auswahl(
            [
                ("claude-5h", Texte.KennzahlFenster(Texte.AnbieterClaude, Texte.KurzFuenfStunden)),
                ("claude-7d", Texte.KennzahlFenster(Texte.AnbieterClaude, Texte.KurzSiebenTage)),
                ("chatgpt-5h", Texte.KennzahlFenster(Texte.AnbieterChatGpt, Texte.KurzFuenfStunden)),
                ("chatgpt-7d", Texte.KennzahlFenster(Texte.AnbieterChatGpt, Texte.KurzSiebenTage)),
                ("kimi-coding", Texte.AnbieterKimi),
                ("openrouter-limit", Texte.AnbieterOpenRouter),
                ("xai-deckel", Texte.AnbieterXai),
            ],
            w.MenuBarPrimary,
            wert =>
            {
                w.MenuBarPrimary = wert;
                // The ring source is saved under Einstellungsbereich.Hinweise, not Anzeige.
                modell.Uebernehmen(Einstellungsbereich.Hinweise);
            });
        seite.Children.Add(Bausteine.Nebeneinander(Texte.RingQuelle, ring));
        seite.Children.Add(Bausteine.Erlaeuterung(Texte.RingErlaeuterung));

        // Kartenanordnung — baueAnordnungsAuswahl.
        var zuruecksetzen = Bausteine.Knopf(Texte.KnopfZuruecksetzen, () =>
        {
            // Empty strings mean no saved card order for either side.
            w.CardOrderLeft = string.Empty;
            w.CardOrderRight = string.Empty;
            modell.Uebernehmen(Einstellungsbereich.Anzeige);
        });
        // Reset is usable only when at least one side has a saved order.
        zuruecksetzen.IsEnabled = w.CardOrderLeft.Length > 0 || w.CardOrderRight.Length > 0;
        // This extra Click handler disables the button after a reset, because both orders are
        // empty from then on.
        zuruecksetzen.Click += (_, _) => zuruecksetzen.IsEnabled = false;
        var zeile = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        zeile.Children.Add(zuruecksetzen);
        seite.Children.Add(Bausteine.Nebeneinander(Texte.KartenanordnungTitel, zeile));
        seite.Children.Add(Bausteine.Erlaeuterung(Texte.KartenanordnungErlaeuterung));

        return seite;
    }

    /// <summary>Die Kennzahlenauswahl: je Kachel Schalter, Name im
    /// Anzeige-Wording, Pfeilknöpfe und der Zurücksetzen-Knopf.</summary>
    private static FrameworkElement Kennzahlenauswahlbereich(EinstellungenModell modell)
    {
        // Reading through this shared values object means the helper sees edits made by the rest
        // of the page.
        var werte = modell.Werte;
        var gesamt = new StackPanel { Orientation = Orientation.Vertical };
        var liste = new StackPanel { Orientation = Orientation.Vertical };
        // The variable is declared before assignment so the reset action's local functions can
        // refer to the button they belong to.
        Button? zuruecksetzen = null;
        zuruecksetzen = Bausteine.Knopf(Texte.KnopfZuruecksetzen, () =>
        {
            werte.KeyFigureOrder = string.Empty;
            werte.KeyFigureHidden = string.Empty;
            modell.Uebernehmen(Einstellungsbereich.Anzeige);
            // Reset clears both strings, then disables its own button and rebuilds the list in
            // default order with every tile visible.
            KnopfAnpassen();
            Aufbauen();
        });

        void KnopfAnpassen()
        {
            // Guards against the button not yet being assigned while its creation is still in
            // progress.
            if (zuruecksetzen is null) return;
            // Nur benutzbar, wenn Reihenfolge oder Ausblendungen gesichert sind.
            zuruecksetzen.IsEnabled = werte.KeyFigureOrder.Length > 0 || werte.KeyFigureHidden.Length > 0;
        }

        void Verschieben(string kachel, int um)
        {
            // Kennzahlenauswahl.Verschieben returns a new order string with the tile moved by um
            // places (-1 up, +1 down), which replaces the stored one.
            werte.KeyFigureOrder = Kennzahlenauswahl.Verschieben(kachel, um, werte.KeyFigureOrder);
            modell.Uebernehmen(Einstellungsbereich.Anzeige);
            KnopfAnpassen();
            // A full rebuild is needed because the position of each tile decides which arrow
            // buttons are enabled.
            Aufbauen();
        }

        // Rebuild wie Mac baueKennzahlenAuswahl.
        void Aufbauen()
        {
            // Rebuilds every row from scratch from the stored order and hidden set.
            liste.Children.Clear();
            var sortiert = Kennzahlenauswahl.Reihenfolge(werte.KeyFigureOrder);
            var ausgeblendet = Kennzahlenauswahl.Versteckt(werte.KeyFigureHidden);
            // platz is the row's position in the sorted order and drives the arrow states below.
            for (var platz = 0; platz < sortiert.Count; platz++)
            {
                var kachel = sortiert[platz];
                var name = Texte.Kennzahlkachel(kachel);
                // The switch shows the tile as on when it is not in the hidden set.
                var schalter = Bausteine.Schalter(name, !ausgeblendet.Contains(kachel), wert =>
                {
                    // Toggling only updates the hidden string and the reset button; the order is
                    // unchanged, so no rebuild is needed.
                    werte.KeyFigureHidden = Kennzahlenauswahl.Umschalten(kachel, wert, werte.KeyFigureHidden);
                    modell.Uebernehmen(Einstellungsbereich.Anzeige);
                    KnopfAnpassen();
                });
                schalter.VerticalAlignment = VerticalAlignment.Center;

                // Schalter links (*), Pfeilknöpfe rechts je fest breit: Grid statt
                // geteiltem Stapel, damit die Knöpfe nie über den Schalter rutschen
                // und die Spaltenbreiten über die Zeilen stimmen.
                var zeile = new Grid { Margin = new Thickness(0, 2, 0, 2) };
                zeile.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                zeile.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                zeile.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                Grid.SetColumn(schalter, 0);
                zeile.Children.Add(schalter);

                // Up is enabled only when the tile is not first and down only when it is not last.
                // With three tiles, row 0 has up disabled, row 2 has down disabled, and row 1 has
                // both enabled.
                var hoch = Pfeilknopf(PfeilHoch, Texte.KennzahlNachOben(name), platz > 0, () => Verschieben(kachel, -1));
                Grid.SetColumn(hoch, 1);
                zeile.Children.Add(hoch);
                var runter = Pfeilknopf(PfeilRunter, Texte.KennzahlNachUnten(name),
                    platz < sortiert.Count - 1, () => Verschieben(kachel, 1));
                Grid.SetColumn(runter, 2);
                zeile.Children.Add(runter);
                liste.Children.Add(zeile);
            }
        }

        // Builds the initial rows, then sets the reset button's enabled state from the stored
        // strings.
        Aufbauen();
        KnopfAnpassen();
        gesamt.Children.Add(liste);
        // The horizontal panel keeps the reset button at its natural width next to its label.
        var zeile = new StackPanel { Orientation = Orientation.Horizontal };
        zeile.Children.Add(zuruecksetzen);
        gesamt.Children.Add(Bausteine.Nebeneinander(Texte.KennzahlZusammenstellung, zeile));
        gesamt.Children.Add(Bausteine.Erlaeuterung(Texte.KennzahlErlaeuterung));
        return gesamt;
    }

    /// <summary>Ein Pfeilknopf — benutzbar oder deaktiviert.
    /// Name und Werkzeugtipp tragen die Bedeutung (ARIA-Label).</summary>
    private static Button Pfeilknopf(string zeichen, string bedeutung, bool nutzbar, Action gedrueckt)
    {
        // The arrow character is only the visible caption; the meaning goes to the tooltip and the
        // automation name.
        var knopf = Bausteine.Knopf(zeichen, gedrueckt);
        knopf.IsEnabled = nutzbar;
        knopf.Margin = new Thickness(4, 0, 0, 0);
        knopf.MinWidth = 30;
        knopf.ToolTip = bedeutung;
        // Gives screen readers the descriptive text instead of the bare arrow glyph.
        AutomationProperties.SetName(knopf, bedeutung);
        return knopf;
    }

    /// <summary>Die Budgetzeile: Feld (90 Punkte) plus grauer
    /// Währungstext, mit Warnung bei unleserlicher Eingabe.</summary>
    private static FrameworkElement Budgetzeile(EinstellungenModell modell, Action nachziehen)
    {
        var werte = modell.Werte;
        // The stored budget is formatted through Texte.Betragsfeld for display in a 90-wide field.
        var feld = Bausteine.Eingabefeld(Texte.Betragsfeld(werte.GesamtBudget), 90);
        var fehler = Bausteine.Warnung(Texte.ZahlUnleserlich);
        fehler.Visibility = Visibility.Collapsed;
        // Parses on focus loss. Empty input means 0, a readable amount is clamped to at least 0,
        // and unreadable input shows the warning and returns without saving or rewriting the
        // field.
        feld.LostFocus += (_, _) =>
        {
            var roh = feld.Text.Trim();
            double wert;
            // For example, "-5" parses and becomes 0 through Math.Max, while an empty field also
            // becomes 0 without parsing.
            if (roh.Length == 0) wert = 0;
            else if (Einstellungen.Betragswert(roh) is { } zahl) wert = Math.Max(0, (double)zahl);
            else { fehler.Visibility = Visibility.Visible; return; }
            fehler.Visibility = Visibility.Collapsed;
            // The field is rewritten in the canonical format, so "20" and "20.00" both show the
            // same formatted text.
            feld.Text = Texte.Betragsfeld(wert);
            // Differences below 0.0001 count as unchanged and are not saved, so reformatting an
            // equal amount does not trigger Uebernehmen.
            if (Math.Abs(wert - werte.GesamtBudget) < 0.0001) return;
            werte.GesamtBudget = wert;
            // Re-evaluates the total-cost switch before saving.
            nachziehen();
            modell.Uebernehmen(Einstellungsbereich.Anzeige);
        };
        var reihe = new StackPanel { Orientation = Orientation.Horizontal };
        reihe.Children.Add(feld);
        // The currency label is a fixed dollar text in the secondary style, independent of the
        // free-text currency setting.
        var waehrung = Bausteine.Zustandstext(Texte.WaehrungDollar, "secondary");
        waehrung.FontSize = 12;
        waehrung.Margin = new Thickness(6, 0, 0, 0);
        reihe.Children.Add(waehrung);
        var gesamt = new StackPanel { Orientation = Orientation.Vertical };
        gesamt.Children.Add(Bausteine.Nebeneinander(Texte.BudgetTitel, reihe));
        gesamt.Children.Add(fehler);
        return gesamt;
    }

    /// <summary>Eine Zeile mit Betragsfeld: übernimmt den getrimmten Text,
    /// zieht den Gesamtkostenschalter nach und warnt bei unleserlicher Eingabe.</summary>
    private static FrameworkElement Betragszeile(string beschriftung, string anfang,
        Action<string> gesetzt, EinstellungenModell modell, Action nachziehen)
    {
        // Fixed-cost rows keep the text as typed, unlike the budget row, which stores a parsed
        // number.
        var feld = Bausteine.Eingabefeld(anfang, 90);
        var fehler = Bausteine.Warnung(Texte.ZahlUnleserlich);
        fehler.Visibility = Visibility.Collapsed;
        feld.LostFocus += (_, _) =>
        {
            var wert = feld.Text.Trim();
            feld.Text = wert; // leserlich zurückgesetzt
            // The warning shows only for non-empty text that Einstellungen.Betragswert cannot
            // read; empty input is allowed and clears the warning.
            fehler.Visibility = wert.Length > 0 && Einstellungen.Betragswert(wert) is null
                ? Visibility.Visible : Visibility.Collapsed;
            // The trimmed text is stored even when unreadable; the warning only informs the user.
            gesetzt(wert);
            // Re-evaluates the total-cost switch from the updated values before saving.
            nachziehen();
            modell.Uebernehmen(Einstellungsbereich.Anzeige);
        };
        var gesamt = new StackPanel { Orientation = Orientation.Vertical };
        gesamt.Children.Add(Bausteine.Nebeneinander(beschriftung, feld));
        gesamt.Children.Add(fehler);
        return gesamt;
    }

    // MARK: - Neustart — Macs Relaunch (AppModul)

    /// <summary>Führt die App frisch aus (Mac-AppModul.relaunch). Ohne
    /// ermittelbaren Pfad endet nur diese Laufzeit.</summary>
    private static void Neustarten()
    {
        // Path of the running executable; it can be null, in which case no new process is started.
        var pfad = Environment.ProcessPath;
        if (!string.IsNullOrEmpty(pfad))
        {
            // Shell execution starts the executable as a separate process, independent of this
            // one.
            Process.Start(new ProcessStartInfo(pfad) { UseShellExecute = true });
        }
        // Shuts down the current application whether or not a new process was started; the null
        // check covers running without a WPF Application.
        Application.Current?.Shutdown();
    }
}
