/*
 * Keeps the panel, the tray symbol, the hotkey and the cards in step with the settings and the
 * card models. Most methods here refresh one target: they read _einstellungen and the _karten list
 * and push the result into _panel or _symbol, returning early when that target does not exist yet.
 * When a change alters the stored settings, it is saved through _einstellungsspeicher and then the
 * views are rebuilt with KartenNeuAufbauen. Periodic work runs on the one-minute DispatcherTimer
 * and the outage loop. The outage loop's messages land on the cards, and the symbol's outage level
 * is read back from those cards. The settings window is held as a single instance whose model
 * events are wired to these refresh methods.
 */
using System.Windows;
using AICockpit.Core;
using AICockpit.Oberflaeche.Infobereich;
using AICockpit.Oberflaeche.Modell;
using AICockpit.Oberflaeche.Ansichten;
using AICockpit.Platform;

namespace AICockpit.Oberflaeche;

public partial class Programm
{
    /// <summary>
    /// Das globale Tastenkuerzel: abschaltbar, der Buchstabe kommt aus der
    /// Einstellung (ohne Eintrag A).
    /// </summary>
    private void TastenkuerzelNachziehen()
    {
        // The hotkey object is only created in OnStartup, so before that this call does nothing.
        var kuerzel = _tastenkuerzel;
        if (kuerzel is null)
        {
            return;
        }
        // With the option off, the key is unregistered instead of left bound, so switching it off
        // takes effect at once.
        if (!_einstellungen.HotkeyEnabled)
        {
            kuerzel.Abmelden();
            return;
        }
        var buchstabe = _einstellungen.HotkeyLetter;
        // Only the first character of the stored letter is used; null or empty falls back to 'A'.
        // For example, "Kx" registers 'K'.
        var zeichen = buchstabe is { Length: > 0 } ? buchstabe[0] : 'A';
        kuerzel.Registrieren(zeichen);
    }

    /// <summary>
    /// Rebuilds all three card hosts from scratch. Both columns follow the order
    /// Kartenanordnung.Spalte yields for the current settings, and the sessions card goes into the
    /// cross row. Every view is a fresh Anbieterkarte from AnsichtFuer, so collapse state is read
    /// again from the settings.
    /// </summary>
    private void KartenNeuAufbauen()
    {
        if (_panel is null)
        {
            return;
        }
        // Clearing first is what lets this run after every move, visibility change or reset
        // without duplicating views.
        _panel.LinkeKarten.Children.Clear();
        _panel.RechteKarten.Children.Clear();
        _panel.QuerKarten.Children.Clear();
        foreach (var kennung in Kartenanordnung.Spalte(links: true, _einstellungen))
        {
            // An id that matches no card model is skipped without error.
            if (KarteFuer(kennung) is { } karte)
            {
                _panel.LinkeKarten.Children.Add(AnsichtFuer(karte));
            }
        }
        foreach (var kennung in Kartenanordnung.Spalte(links: false, _einstellungen))
        {
            if (KarteFuer(kennung) is { } karte)
            {
                _panel.RechteKarten.Children.Add(AnsichtFuer(karte));
            }
        }
        // The sessions card sits in the full-width cross row rather than a column and is marked as
        // not movable.
        if (_einstellungen.ShowSessions && _sitzungen is { } sitzungen)
        {
            var ansicht = AnsichtFuer(sitzungen);
            ansicht.Verschiebbar = false;
            _panel.QuerKarten.Children.Add(ansicht);
        }
        // Key figures, the total cost line and the filter segment depend on which cards are shown,
        // so they are refreshed after the rebuild.
        KennzahlenNachziehen();
        GesamtkostenNachziehen();
        _panel.SegmentSetzen(_einstellungen.DashboardFilter);
    }

    /// <summary>
    /// Claude 2 ist genau dann eingeblendet, wenn das zweite Konto angemeldet
    /// ist. Wird neu aufgebaut, sobald der Zustand kippt.
    /// </summary>
    private void Claude2SichtbarkeitNachziehen()
    {
        // Returns when there is no second account model or when the setting already equals its
        // sign-in state. Because of this, the Geaendert handler only saves and rebuilds when the
        // state actually flips.
        if (_claude2 is not { } zweit || _einstellungen.ShowClaude2 == zweit.Angemeldet)
        {
            return;
        }
        // The setting is written back and saved, so the visibility still matches after a restart.
        _einstellungen.ShowClaude2 = zweit.Angemeldet;
        _einstellungsspeicher.Speichern(_einstellungen);
        KartenNeuAufbauen();
    }

    /// <summary>
    /// Demomodus an und aus: Im Demomodus zeigen die Karten eingebaute
    /// Zahlen, beim Verlassen holen sie frisch ab.
    /// </summary>
    private void DemomodusAnwenden()
    {
        bool ein = _einstellungen.DemoMode;
        Kartenmodell.DemomodusSetzen(ein);
        Verbrauchsanschluss.DemoGewechselt();
        _panel?.DemobandSetzen(ein);
        foreach (var karte in _karten)
        {
            if (ein)
            {
                karte.DemowerteZeigen();
            }
            else
            {
                // Leaving demo mode clears the built-in values and starts a fetch immediately, so
                // real numbers replace them without waiting for the card's own cycle.
                karte.DemowerteVerlassen();
                karte.JetztAbrufen();
            }
        }
        KennzahlenNachziehen();
        GesamtkostenNachziehen();
        SymbolNachziehen();
        // The outage check is started without awaiting it, using the outage token so it stops at
        // exit. Which sources are relevant depends on the demo state, so it is run again here.
        _ = StoerungenNachziehenAsync(_stoerungsabbruch.Token);
    }

    /// <summary>
    /// Nach dem Zurücksetzen: Alles steht wie frisch eingerichtet da,
    /// und das Fenster öffnet den Willkommensbildschirm noch einmal.
    /// </summary>
    private void NachDemZuruecksetzen()
    {
        // Every step re-reads _einstellungen, which already holds the reset values. The hotkey,
        // appearance, Claude names and card layout are therefore taken from the fresh settings.
        _verlauf?.AllesLoeschen();
        Verbrauchsanschluss.Zuruecksetzen();
        Autostart.Setzen(false);
        TastenkuerzelNachziehen();
        _hinweise?.Neuvermessen();
        Kartenmodell.DemomodusSetzen(false);
        _panel?.DemobandSetzen(false);
        // Each card leaves its demo values, re-reads its access state and fetches again, so
        // removed credentials show at once.
        foreach (var karte in _karten)
        {
            karte.DemowerteVerlassen();
            karte.ZugangszustandNeuLesen();
            karte.JetztAbrufen();
        }
        ClaudenamenNachziehen();
        _design?.Anwenden(_einstellungen.AppearanceMode);
        KartenNeuAufbauen();
        SymbolNachziehen();
        // The welcome window comes last; if one is already open, it is only brought forward.
        EinrichtungZeigen();
    }

    /// <summary>
    /// Der Willkommensbildschirm: Demo ausprobieren, Zugänge anlegen oder
    /// fertig melden. Erst das Fertigmelden speichert die Einstellungen und
    /// öffnet das Panel.
    /// </summary>
    private void EinrichtungZeigen()
    {
        // Only one setup window exists at a time; an open one is activated instead of creating a
        // second.
        if (_einrichtung is { } bisher)
        {
            bisher.Activate();
            return;
        }
        // Demo sets and saves DemoMode, applies it and opens the panel. Accounts opens the
        // settings window. Done clears the field, saves, rebuilds the cards and opens the panel.
        var fenster = new EinrichtungsFenster(_einstellungen,
            demoGewaehlt: () =>
            {
                _einstellungen.DemoMode = true;
                _einstellungsspeicher.Speichern(_einstellungen);
                DemomodusAnwenden();
                _panel?.Aufklappen();
            },
            zugaengeGewaehlt: () => EinstellungenZeigen(),
            fertig: () =>
            {
                _einrichtung = null;
                _einstellungsspeicher.Speichern(_einstellungen);
                KartenNeuAufbauen();
                _panel?.Aufklappen();
            });
        _einrichtung = fenster;
        // However the window is closed, the field is cleared, so the next call creates a new
        // window.
        fenster.Closed += (_, _) => _einrichtung = null;
        fenster.Show();
        fenster.Activate();
    }

    /// <summary>
    /// Die Titel der beiden Claude-Karten aus den gewählten Kontonamen.
    /// </summary>
    private void ClaudenamenNachziehen()
    {
        // Each title comes from Konto.Anzeigename with the account slot and the chosen name; a
        // missing model is simply skipped.
        if (_claude is { } erstes)
        {
            erstes.Titel = Konto.Anzeigename(KontoKennung.Eins, _einstellungen.ClaudeName);
        }
        if (_claude2 is { } zweites)
        {
            zweites.Titel = Konto.Anzeigename(KontoKennung.Zwei, _einstellungen.Claude2Name);
        }
    }

    /// <summary>
    /// Builds one contribution per card: its id, whether it is shown, its access state, and a copy
    /// of its figures, or null when it has no content. The shared Kennzahlengedaechtnis assembles
    /// them using the stored order and the hidden set.
    /// </summary>
    private void KennzahlenNachziehen()
    {
        if (_panel is null)
        {
            return;
        }
        var gedaechtnis = Kennzahlengedaechtnis.Gemeinsam;
        gedaechtnis.Demomodus(_einstellungen.DemoMode);
        if (!_einstellungen.ShowKeyFigures)
        {
            // The demo state is passed on even when the row is switched off; the empty list clears
            // the row.
            _panel.KennzahlenSetzen([]);
            return;
        }
        // The spread expression copies the figures into a new collection for each contribution.
        var beitraege = _karten
            .Select(karte => new Kennzahlenbeitrag(
                karte.Kennung,
                Kartenanordnung.IstEingeblendet(karte.Kennung, _einstellungen),
                karte.KennzahlZugang,
                karte.HatInhalt ? [.. karte.Kennzahlen] : null))
            .ToList();
        _panel.KennzahlenSetzen(gedaechtnis.Zusammenstellen(
            beitraege, _einstellungen.KeyFigureOrder, _einstellungen.KeyFigureHidden));
    }

    /// <summary>Die Gesamtkostenzeile im Panel.</summary>
    private void GesamtkostenNachziehen()
    {
        if (_panel is null)
        {
            return;
        }
        // The fixed subscription costs are passed in a fixed order: Claude one, Claude two,
        // ChatGPT.
        var abos = new[]
        {
            _einstellungen.FixkostenClaudeEinsWert,
            _einstellungen.FixkostenClaudeZweiWert,
            _einstellungen.FixkostenChatGPTWert,
        };
        // When Kostenbremse hides the row, the panel gets null for both the breakdown and the
        // budget display but still gets the currency.
        if (!Kostenbremse.ZeileSichtbar(_einstellungen.ZeigeGesamtkosten, abos, _einstellungen.GesamtBudget))
        {
            _panel.GesamtkostenSetzen(null, _einstellungen.KostenWaehrung, null);
            return;
        }
        // A monthly API value comes only from an API card whose Show setting is on and whose model
        // has the expected type. Every other case contributes null in its slot.
        var aufstellung = Gesamtkosten.Rechne(abos, [
            _einstellungen.ShowOpenAI && KarteFuer("openai") is OpenAiModell oaiM ? oaiM.ApiMonat : null,
            _einstellungen.ShowAnthropic && KarteFuer("anthropic") is AnthropicModell anthM ? anthM.ApiMonat : null,
            _einstellungen.ShowOpenRouter && KarteFuer("openrouter") is OpenRouterModell orM ? orM.ApiMonat : null,
            _einstellungen.ShowCopilot && KarteFuer("copilot") is CopilotModell cpM ? cpM.ApiMonat : null,
        ]);
        // The budget display uses the API part of this breakdown together with the same month
        // values that BudgetPruefen checks.
        _panel.GesamtkostenSetzen(
            aufstellung,
            _einstellungen.KostenWaehrung,
            Budgetbremse.Anzeige(_einstellungen, aufstellung.Api, Budgetmonatswerte(), DateTimeOffset.UtcNow));
    }

    /// <summary>
    /// Die sichtbaren API-Kostenkarten als Monatswerte für die Budgetbremse.
    /// Fehlt eine Karte oder ist sie nicht sichtbar, bleibt der Eintrag leer.
    /// </summary>
    private Kostenbremse.Monatswert?[] Budgetmonatswerte()
    {
        // The array always has four entries in the order OpenAI, Anthropic, OpenRouter, Copilot. A
        // hidden or missing card yields null in its position, not a shorter array.
        return
        [
            _einstellungen.ShowOpenAI && KarteFuer("openai") is OpenAiModell oai ? oai.Budgetwert : null,
            _einstellungen.ShowAnthropic && KarteFuer("anthropic") is AnthropicModell anth ? anth.Budgetwert : null,
            _einstellungen.ShowOpenRouter && KarteFuer("openrouter") is OpenRouterModell openRouter ? openRouter.Budgetwert : null,
            _einstellungen.ShowCopilot && KarteFuer("copilot") is CopilotModell cp ? cp.Budgetwert : null,
        ];
    }

    /// <summary>
    /// Die Budgetbremse prüfen; hat sie etwas gemeldet, werden die
    /// Einstellungen gespeichert.
    /// </summary>
    private void BudgetPruefen()
    {
        // Without the tray symbol there is no reporting target, so no check runs and the cost line
        // is not refreshed either.
        if (_symbol is not { } symbol)
        {
            return;
        }
        // symbol.Melden is passed as the reporting callback. A true result means the check changed
        // the settings, which are then saved.
        if (Budgetbremse.Pruefen(_einstellungen, Budgetmonatswerte(), DateTimeOffset.UtcNow, symbol.Melden))
        {
            _einstellungsspeicher.Speichern(_einstellungen);
        }
        // The cost line is refreshed after every check, whether or not anything was reported.
        GesamtkostenNachziehen();
    }

    /// <summary>
    /// Linear, case-sensitive search over the card list; it returns the first match or null.
    /// </summary>
    private Kartenmodell? KarteFuer(string kennung) =>
        _karten.FirstOrDefault(karte => string.Equals(karte.Kennung, kennung, StringComparison.Ordinal));

    private Anbieterkarte AnsichtFuer(Kartenmodell modell)
    {
        // A card starts collapsed only when AlwaysExpanded is off and its id is in the stored
        // collapsed list.
        modell.Eingeklappt = !_einstellungen.AlwaysExpanded
            && CardLayout.Parse(_einstellungen.CollapsedCards).Contains(modell.Kennung);
        var ansicht = new Anbieterkarte
        {
            DataContext = modell,
            Margin = new System.Windows.Thickness(0, 0, 0, 8),
        };
        // The handler reads the model from the sender's DataContext, flips that id in
        // CollapsedCards and saves at once.
        ansicht.Umgeklappt += (absender, _) =>
        {
            if (absender is Anbieterkarte geklappt
                && geklappt.DataContext is Kartenmodell ziel)
            {
                _einstellungen.CollapsedCards = CardLayout.Toggling(
                    ziel.Kennung, _einstellungen.CollapsedCards);
                _einstellungsspeicher.Speichern(_einstellungen);
            }
        };
        return ansicht;
    }

    /// <summary>Eine Karte verschieben, aus dem Panelwurf gemeldet.</summary>
    private void KarteVerschieben(KartenwurfEreignis wurf)
    {
        // A drop with a non-empty target moves the card relative to that card. Without a target,
        // the card goes to the end of the column chosen by NachLinks.
        var bewegt = wurf.Ziel is { Length: > 0 }
            ? Kartenanordnung.Verschiebe(wurf.Gezogen, wurf.Ziel, _einstellungen)
            : Kartenanordnung.VerschiebeAnsEnde(wurf.Gezogen, wurf.NachLinks, _einstellungen);
        // If the layout did not change, nothing is saved or rebuilt.
        if (!bewegt)
        {
            return;
        }
        _einstellungsspeicher.Speichern(_einstellungen);
        KartenNeuAufbauen();
    }

    /// <summary>
    /// Starts a fetch on every model in the list, the sessions model included.
    /// </summary>
    private void AlleAbrufen()
    {
        foreach (var karte in _karten)
        {
            karte.JetztAbrufen();
        }
    }

    private void StandNachziehen()
    {
        foreach (var karte in _karten)
        {
            karte.StandNachziehen();
        }
    }

    /// <summary>
    /// Each call adds another Tick handler, so this is meant to run once; OnStartup calls it once.
    /// </summary>
    private void MinutentaktStarten()
    {
        _minutentakt.Tick += (_, _) =>
        {
            // Rows and timestamps are rebuilt only while the panel is visible. The symbol and the
            // budget check run every minute regardless.
            if (_panel is { IsVisible: true })
            {
                // Nur im aufgeklappten Panel.
                foreach (var karte in _karten)
                {
                    karte.ZeilenNeuBauen();
                }
                StandNachziehen();
            }
            SymbolNachziehen();
            BudgetPruefen();
        };
        _minutentakt.Start();
    }

    // ----- Störungsanzeige -----

    /// <summary>
    /// Die Störungsseiten: einmal sofort nach dem Start, danach im Takt von
    /// <see cref="ProviderStatus.Takt"/> bis zum Abbruch.
    /// </summary>
    private async Task StoerungsschleifeAsync(CancellationToken abbruch)
    {
        try
        {
            // The first check runs immediately, then one per ProviderStatus.Takt. Cancellation
            // from either await ends the loop quietly.
            await StoerungenNachziehenAsync(abbruch);
            using var zeitgeber = new PeriodicTimer(ProviderStatus.Takt);
            while (await zeitgeber.WaitForNextTickAsync(abbruch))
            {
                await StoerungenNachziehenAsync(abbruch);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>Die relevanten Anbieter prüfen und die Meldungen verteilen.</summary>
    private async Task StoerungenNachziehenAsync(CancellationToken abbruch)
    {
        var quellen = ProviderStatus.Quellen;
        var demo = Kartenmodell.DemoLaeuft;
        // Sources that are not relevant get an already completed null task. This keeps the task
        // array aligned with the sources index for index, and all real fetches run in parallel.
        var aufgaben = new Task<ProviderStatus.Meldung?>[quellen.Count];
        for (var i = 0; i < quellen.Count; i++)
        {
            aufgaben[i] = Stoerungsanzeige.IstRelevant(quellen[i], demo, KarteZaehlt)
                ? ProviderStatus.FetchAsync(quellen[i].Abfrage, ct: abbruch)
                : Task.FromResult<ProviderStatus.Meldung?>(null);
        }
        // A null result reaches Verteilen as well, and there it clears the outage text on that
        // source's cards.
        var meldungen = await Task.WhenAll(aufgaben);
        for (var i = 0; i < quellen.Count; i++)
        {
            Verteilen(quellen[i], meldungen[i]);
        }
        // The symbol is refreshed once, after all sources have been distributed.
        SymbolNachziehen();
    }

    /// <summary>
    /// Eine Meldung landet auf allen Karten, die die Quelle deckt, aber nur
    /// dort, wo die Karte zählt; sonst wird die Störung gelöscht.
    /// </summary>
    private void Verteilen(ProviderStatus.Quelle quelle, ProviderStatus.Meldung? meldung)
    {
        // One source can cover several cards; ids without a model are skipped.
        foreach (var kennung in quelle.Karten)
        {
            if (KarteFuer(kennung) is { } karte)
            {
                // Example: a message exists but the card does not count. Then zaehlt is false, the
                // text becomes null and the card is not critical, so it shows no outage.
                var zaehlt = meldung is not null && KarteZaehlt(kennung);
                karte.Stoerungstext = zaehlt
                    ? Texte.StoerungText(quelle.Anbieter, meldung!.Beschreibung)
                    : null;
                // Short-circuit && means IstKritisch runs only when zaehlt is true, and zaehlt is
                // true only with a non-null message.
                karte.StoerungKritisch = zaehlt && Stoerungsanzeige.IstKritisch(meldung!);
            }
        }
    }

    /// <summary>
    /// Zählt die Karte: Sie ist sichtbar und hat einen Zugang (Anmeldung
    /// oder hinterlegter Schlüssel).
    /// </summary>
    private bool KarteZaehlt(string kennung)
    {
        // A hidden card never counts, whatever access it has.
        if (!Kartenanordnung.IstSichtbar(kennung, _einstellungen))
        {
            return false;
        }
        // The Claude cards count when signed in. The others count when a credential is stored
        // under the given name, and ChatGPT also counts when the Codex account is signed in. Any
        // other id, such as "xai" or "deepseek", never counts.
        return kennung switch
        {
            "claude" => _claude?.Angemeldet ?? false,
            "claude2" => _claude2?.Angemeldet ?? false,
            "chatgpt" => Hinterlegt("codex-oauth") || CodexAccount.IsSignedIn(),
            "openai" => Hinterlegt("openai-admin-key"),
            "anthropic" => Hinterlegt("anthropic-admin-key"),
            "kimi" => Hinterlegt("kimi-api-key") || Hinterlegt("kimi-coding-token"),
            "copilot" => Hinterlegt("github-token"),
            _ => false,
        };
    }

    /// <summary>
    /// A stored value counts only if it is non-empty and not just whitespace; without a credential
    /// store nothing counts.
    /// </summary>
    private bool Hinterlegt(string konto) =>
        _ablage?.ReadString(konto) is { Length: > 0 } wert && !string.IsNullOrWhiteSpace(wert);

    // ----- Infobereichssymbol -----

    private void SymbolNachziehen()
    {
        if (_symbol is not { } symbol)
        {
            return;
        }
        // The ring gets its value, the warn and critical thresholds, the outage level and the
        // percentage display rule parsed from the raw setting.
        symbol.RingSetzen(
            Ringstand(),
            _einstellungen.WarnThreshold,
            _einstellungen.CriticalThreshold,
            Stoerungslage(),
            ProzentAnzeigeRegel.AusRohwert(_einstellungen.ProzentAnzeige));
        // Die Kurzinfo wird auf 127 Zeichen begrenzt.
        symbol.KurzinfoSetzen(Texte.KurzinfoAnhaengen(
            _claude?.Kurzinfo ?? Texte.AppName,
            GuthabenzeileChatGpt(),
            127));
    }

    /// <summary>
    /// Die Guthabenzeile für die Kurzinfo: ChatGPT, nur wenn die Karte
    /// sichtbar ist und ein Guthaben kennt.
    /// </summary>
    private string? GuthabenzeileChatGpt()
    {
        // All three conditions must hold; otherwise null is returned and nothing is appended to
        // the tooltip.
        if (Kartenanordnung.IstSichtbar("chatgpt", _einstellungen)
            && KarteFuer("chatgpt") is CodexModell codex
            && codex.Guthaben is { } guthaben)
        {
            return Texte.KurzinfoGuthabenChatGpt(guthaben);
        }
        return null;
    }

    /// <summary>
    /// Die Störungsstufe des Symbols: kritisch vor Störung vor keiner.
    /// </summary>
    private Stoerungsstufe Stoerungslage()
    {
        // Critical wins over a plain outage. A card with non-empty text but no critical flag
        // yields Stoerung, and anything else yields Keine.
        if (_karten.Any(karte => karte.StoerungKritisch))
        {
            return Stoerungsstufe.Kritisch;
        }
        if (_karten.Any(karte => karte.Stoerungstext is { Length: > 0 }))
        {
            return Stoerungsstufe.Stoerung;
        }
        return Stoerungsstufe.Keine;
    }

    /// <summary>
    /// Der Ringstand am Symbol: der als Hauptkonto gewählte Ring, sonst der
    /// erste sichtbare, sonst Claude 1.
    /// </summary>
    private double? Ringstand()
    {
        // Ring values are taken only from visible cards, in card list order.
        var ringwerte = _karten
            .Where(karte => Kartenanordnung.IstSichtbar(karte.Kennung, _einstellungen))
            .SelectMany(karte => karte.Ringwerte)
            .ToList();
        // The chosen main ring is matched by an ordinal comparison of its id against
        // MenuBarPrimary.
        var wahl = ringwerte.FirstOrDefault(
            ringwert => string.Equals(ringwert.Kennung, _einstellungen.MenuBarPrimary, StringComparison.Ordinal));
        if (wahl is null)
        {
            // Fallback chain: first the first visible ring, then the first Claude card's ring
            // percentage, then null. For example, if MenuBarPrimary names a ring of a hidden card,
            // the first visible ring is shown.
            return ringwerte.FirstOrDefault()?.Prozent ?? _claude?.RingProzent;
        }
        return wahl.Prozent;
    }

    /// <summary>Die Auswahlliste für Hauptkonto: die Ringe aller sichtbaren Karten.</summary>
    internal IReadOnlyList<Ringwert> Ringauswahl() =>
        _karten
            .Where(karte => Kartenanordnung.IstSichtbar(karte.Kennung, _einstellungen))
            .SelectMany(karte => karte.Ringwerte)
            .ToList();

    // ----- Fenster -----

    /// <summary>
    /// Die Codex-Anmeldung als Dialog; nach erfolgreicher Anmeldung zieht
    /// die Karte nach.
    /// </summary>
    private void CodexAnmeldungZeigen(CodexModell karte)
    {
        // The panel is collapsed even when there is no credential store and no dialog opens.
        _panel?.Zuklappen();
        if (_ablage is not { } ablage)
        {
            return;
        }
        var fenster = new CodexAnmeldungsFenster(ablage);
        // ShowDialog blocks until the window closes; only then is Angemeldet read, and the card
        // refreshes only after a sign-in.
        fenster.ShowDialog();
        if (fenster.Angemeldet)
        {
            karte.NachAnmeldung();
        }
    }
    /// <summary>
    /// Die Einstellungen: ein einziges Fenster, auf Wunsch auf dem Konto
    /// einer Karte geöffnet; ein bereits offenes Fenster wird nach vorn
    /// geholt.
    /// </summary>
    private void EinstellungenZeigen(string? kennung = null)
    {
        _panel?.Zuklappen();
        // A new window is created only while the field is null, and the Closed handler resets it.
        if (_einstellungenfenster is not { } fenster)
        {
            fenster = new EinstellungenFenster(_einstellungen, _einstellungsspeicher, _ablage);
            _einstellungenfenster = fenster;
            // The settings model gets the live card list, not a copy.
            fenster.Modell.Karten = _karten;
            fenster.Modell.ErscheinungsbildGeaendert += (_, _) =>
                _design?.Anwenden(_einstellungen.AppearanceMode);
            fenster.Modell.DemoGeaendert += (_, _) => DemomodusAnwenden();
            fenster.Modell.Zurueckgesetzt += (_, _) => NachDemZuruecksetzen();
            // A display change refreshes names, rows, layout, figures, the symbol, costs and the
            // version notice. It also starts an immediate version check without awaiting it.
            fenster.Modell.AnzeigeGeaendert += (_, _) =>
            {
                ClaudenamenNachziehen();
                foreach (var karte in _karten)
                {
                    karte.ZeilenNeuBauen();
                }
                KartenNeuAufbauen();
                KennzahlenNachziehen();
                SymbolNachziehen();
                GesamtkostenNachziehen();
                FassungshinweisNachziehen();
                _ = FassungJetztPruefenAsync(_fassungsabbruch.Token);
            };
            // Notice changes rebuild the card rows and the symbol, then make the notice service
            // re-measure.
            fenster.Modell.HinweiseGeaendert += (_, _) =>
            {
                foreach (var karte in _karten)
                {
                    karte.ZeilenNeuBauen();
                }
                SymbolNachziehen();
                _hinweise?.Neuvermessen();
            };
            fenster.Modell.SitzungenGeaendert += (_, _) => _sitzungen?.JetztAbrufen();
            fenster.Modell.CodexPfadGeaendert += (_, _) => KarteFuer("chatgpt")?.JetztAbrufen();
            fenster.Modell.ZugangsdatenGeaendert += (_, _) => AlleAbrufen();
            fenster.Modell.TakteGeaendert += (_, _) => AlleAbrufen();
            fenster.Modell.TastenkuerzelGeaendert += (_, _) => TastenkuerzelNachziehen();
            fenster.Modell.VerlaufGeaendert += (_, _) =>
            {
                foreach (var karte in _karten)
                {
                    karte.ZeilenNeuBauen();
                }
            };
            // Closing clears the field and rebuilds rows, cards and the symbol once more.
            fenster.Closed += (_, _) =>
            {
                _einstellungenfenster = null;
                foreach (var karte in _karten)
                {
                    karte.ZeilenNeuBauen();
                }
                KartenNeuAufbauen();
                SymbolNachziehen();
            };
            // With an id, the window opens on that card's account before it is shown.
            if (kennung is not null)
            {
                fenster.KontenZeigen(kennung);
            }
            fenster.Show();
            return;
        }
        // An open window is restored from minimized, optionally switched to the account, and then
        // activated.
        if (fenster.WindowState == WindowState.Minimized)
        {
            fenster.WindowState = WindowState.Normal;
        }
        if (kennung is not null)
        {
            fenster.KontenZeigen(kennung);
        }
        fenster.Activate();
    }
}
