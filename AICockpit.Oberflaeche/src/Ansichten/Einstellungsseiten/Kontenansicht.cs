/*
 * Builds the account settings page as a ContentControl that swaps its Content between an overview
 * and a detail sheet for one service. The overview lists the services in two groups with status
 * pills, and clicking a row calls DienstZeigen; the sheet's back button calls UebersichtZeigen.
 * Three fields carry state between calls: _offen names the open sheet, _kopfNachziehen refreshes
 * that sheet's header, and _aufraeumen detaches the ChatGPT card handler. Both page switches and
 * Unloaded run Aufraeumen before anything else, so a handler from a discarded sheet is removed
 * before a new one is built.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using AICockpit.Core;
using AICockpit.Oberflaeche.Modell;
using AICockpit.Platform;

namespace AICockpit.Oberflaeche.Ansichten.Einstellungsseiten;

/// <summary>
/// Das Fach der Zugänge. Erst die Liste aller Dienste in zwei Gruppen, auf
/// einem Blick der Stand; dann, auf Antippen, das Blatt eines Dienstes mit
/// Zustand, Anmelden oder Schlüsselfeld und Zugang.
/// </summary>
internal sealed class Kontenansicht : ContentControl
{
	/// <summary>
	/// Supplies the settings values, each service's status and the service cards, and saves changes
	/// through Uebernehmen.
	/// </summary>
	private readonly EinstellungenModell _modell;
	/// <summary>
	/// Names the service whose sheet is shown and is null on the overview; closures built for a
	/// sheet compare against it so that late events from another sheet do nothing.
	/// </summary>
	private KontoDienst? _offen;
	/// <summary>
	/// Set by Detail to refresh the open sheet's pill and name. Set to null on the overview, so
	/// ZugangsdatenGeaendert then has nothing to refresh.
	/// </summary>
	private Action? _kopfNachziehen;
	/// <summary>
	/// Only ChatGptTeil sets this, to remove its PropertyChanged handler again; null means there is
	/// nothing to detach.
	/// </summary>
	private Action? _aufraeumen;

	internal Kontenansicht(EinstellungenModell modell)
	{
		// Throws before any event is subscribed, so a null model leaves no half-wired view behind.
		ArgumentNullException.ThrowIfNull(modell);
		_modell = modell;
		// Ein Anmelden oder Abmelden am geöffneten Blatt zieht dessen Kopf und Zeile nach.
		_modell.ZugangsdatenGeaendert += (_, _) => _kopfNachziehen?.Invoke();
		// Wechselt die Ansicht, wird der Blick auf die Karte losgelöst.
		Unloaded += (_, _) => Aufraeumen();
		// Kehrt das ChatGPT-Blatt zurück, ohne dass der Blick auf die Karte noch
		// steht, wird es neu aufgebaut.
		Loaded += (_, _) =>
		{
			// Only the ChatGPT sheet holds a subscription, so only that sheet needs rebuilding. On
			// the first Loaded, _offen is still null and nothing is rebuilt.
			if (_aufraeumen is null && _offen == KontoDienst.ChatGpt)
				DienstZeigen(KontoDienst.ChatGpt);
		};
		// Builds the overview in the constructor, so Content exists before the view is first
		// shown.
		UebersichtZeigen();
	}

	private void Aufraeumen()
	{
		// Calling the action and then setting it to null makes a second Aufraeumen, for example
		// Unloaded after a page switch, do nothing.
		_aufraeumen?.Invoke();
		_aufraeumen = null;
	}

	internal void UebersichtZeigen()
	{
		// Detaching runs before Content is replaced, so the old sheet's card handler cannot fire
		// into controls that are no longer shown.
		Aufraeumen();
		_offen = null;
		_kopfNachziehen = null;
		Content = Uebersicht();
		NachOben();
	}

	internal void DienstZeigen(KontoDienst dienst)
	{
		Aufraeumen();
		// _offen is set before Detail runs because Detail's closures, and the first Nachziehen
		// call in ChatGptTeil, check it at once.
		_offen = dienst;
		Content = Detail(dienst);
		NachOben();
	}

	// Ein Seitenwechsel blättert ganz nach oben, sofern die Ansicht in einem
	// ScrollViewer steht.
	private void NachOben() => (Parent as ScrollViewer)?.ScrollToTop();

	private StackPanel Uebersicht()
	{
		StackPanel seite = Bausteine.Seite();
		seite.Children.Add(Bausteine.Fliesstext(Texte.KontenKopf));

		// Die Vorführzahlen stehen hier, nicht im Fach aller Parameter: Sie ersetzen
		// die Abfragen, also gehören sie zu den Zugängen.
		seite.Children.Add(Bausteine.Abschnitt(Texte.AbschnittDemo));
		// Each flip writes DemoMode and commits the Demo area straight away; the page has no
		// separate save step.
		seite.Children.Add(Bausteine.Schalter(Texte.DemoSchalter, _modell.Werte.DemoMode,
			wert => { _modell.Werte.DemoMode = wert; _modell.Uebernehmen(Einstellungsbereich.Demo); }));
		seite.Children.Add(Bausteine.Erlaeuterung(Texte.DemoErlaeuterung));

		// Subscription services come first and key services second, each under its own heading and
		// frame.
		Gruppe(seite, Texte.KontenGruppeAbo, KontoGruppe.Abo);
		Gruppe(seite, Texte.KontenGruppeSchluessel, KontoGruppe.Schluessel);
		return seite;
	}

	private void Gruppe(Panel seite, string titel, KontoGruppe gruppe)
	{
		seite.Children.Add(Bausteine.Abschnitt(titel));
		// Reads each service's status once into a dictionary. That value then serves both as the
		// sort key and for the row's pill.
		Dictionary<KontoDienst, KontoStatus> status = Kontenuebersicht.Dienste(gruppe)
			.ToDictionary(d => d, _modell.Status);
		StackPanel liste = new();
		// Kontenuebersicht.Sortiert orders the group by each service's Eingerichtet flag.
		foreach (KontoDienst dienst in Kontenuebersicht.Sortiert(
			Kontenuebersicht.Dienste(gruppe), d => status[d].Eingerichtet))
			liste.Children.Add(Zeile(dienst, status[dienst]));
		// SetResourceReference ties the fill and border to resource keys rather than fixed
		// brushes, so a theme change also reaches frames that already exist.
		Border rahmen = new()
		{
			CornerRadius = new System.Windows.CornerRadius(8), BorderThickness = new System.Windows.Thickness(1),
			Padding = new System.Windows.Thickness(4),
			Child = liste
		};
		rahmen.SetResourceReference(Border.BackgroundProperty, "card");
		rahmen.SetResourceReference(Border.BorderBrushProperty, "cardBorder");
		seite.Children.Add(rahmen);
	}

	private Button Zeile(KontoDienst dienst, KontoStatus status)
	{
		// Columns: icon, name block, pill and arrow. Only the star column stretches, so a long
		// name or subline is cut with an ellipsis and the pill and arrow stay in place.
		Grid inhalt = new();
		inhalt.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		inhalt.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		inhalt.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		inhalt.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		Border zeichen = Zeichen(dienst, 28);
		zeichen.Margin = new Thickness(0, 0, 10, 0);
		TextBlock name = new()
		{
			Text = Dienstname(dienst), FontSize = 15, FontWeight = System.Windows.FontWeights.SemiBold,
			TextTrimming = TextTrimming.CharacterEllipsis
		};
		name.SetResourceReference(TextBlock.ForegroundProperty, "primary");
		TextBlock unterzeile = new()
		{
			Text = Texte.KontoUnterzeile(dienst), FontSize = 11.5,
			TextTrimming = TextTrimming.CharacterEllipsis
		};
		unterzeile.SetResourceReference(TextBlock.ForegroundProperty, "secondary");
		StackPanel mitte = new() { VerticalAlignment = VerticalAlignment.Center };
		mitte.Children.Add(name);
		mitte.Children.Add(unterzeile);
		Grid pille = Pille(status);
		pille.Margin = new Thickness(8, 0, 8, 0);
		TextBlock pfeil = new()
		{
			Text = "›", FontSize = 18, VerticalAlignment = VerticalAlignment.Center
		};
		pfeil.SetResourceReference(TextBlock.ForegroundProperty, "faint");
		Grid.SetColumn(zeichen, 0); Grid.SetColumn(mitte, 1); Grid.SetColumn(pille, 2); Grid.SetColumn(pfeil, 3);
		inhalt.Children.Add(zeichen);
		inhalt.Children.Add(mitte);
		inhalt.Children.Add(pille);
		inhalt.Children.Add(pfeil);
		Button knopf = new() { Content = inhalt, HorizontalContentAlignment = HorizontalAlignment.Stretch };
		knopf.SetResourceReference(FrameworkElement.StyleProperty, "Kontozeile");
		// The automation name joins the service name and the status text, so a screen reader
		// announces the state along with the row.
		AutomationProperties.SetName(knopf, Dienstname(dienst) + ", " + Texte.KontoStatusText(status));
		knopf.Click += (_, _) => DienstZeigen(dienst);
		return knopf;
	}

	private StackPanel Detail(KontoDienst dienst)
	{
		StackPanel seite = Bausteine.Seite();
		Button zurueck = Bausteine.Knopf(Texte.KontenZurueck, UebersichtZeigen);
		zurueck.Margin = new Thickness(0, 0, 0, 12);
		seite.Children.Add(zurueck);

		Grid kopf = new();
		kopf.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		kopf.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		Border zeichen = Zeichen(dienst, 44);
		zeichen.Margin = new Thickness(0, 0, 12, 0);
		TextBlock name = new()
		{
			Text = Dienstname(dienst), FontSize = 22, FontWeight = System.Windows.FontWeights.Bold,
			TextTrimming = TextTrimming.CharacterEllipsis
		};
		name.SetResourceReference(TextBlock.ForegroundProperty, "primary");
		// Der Platz hält die Pille, die mit jeder Schlüsseländerung nachzieht.
		ContentControl pillenplatz = new() { Content = Pille(_modell.Status(dienst)), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 0) };
		StackPanel textspalte = new() { VerticalAlignment = VerticalAlignment.Center };
		textspalte.Children.Add(name);
		textspalte.Children.Add(pillenplatz);
		Grid.SetColumn(zeichen, 0); Grid.SetColumn(textspalte, 1);
		kopf.Children.Add(zeichen);
		kopf.Children.Add(textspalte);
		seite.Children.Add(kopf);
		// Captures this sheet's pill slot and name block. The pill is rebuilt from a fresh status,
		// and the name is read again because a Claude name can change while the sheet is open.
		_kopfNachziehen = () =>
		{
			if (_offen != dienst) return;
			pillenplatz.Content = Pille(_modell.Status(dienst));
			name.Text = Dienstname(dienst);
		};

		// The warning box appears only for services where KontoFalle returns text.
		string? falle = Texte.KontoFalle(dienst);
		if (falle is not null)
			seite.Children.Add(Falle(falle));

		// Beim Abo erklärt der letzte Abschnitt das Anmelden, beim Schlüssel
		// den Ort, an dem es ihn gibt.
		bool istAbo = Kontenuebersicht.Gruppe(dienst) == KontoGruppe.Abo;
		seite.Children.Add(Bausteine.Abschnitt(Texte.KontenWasEsBringt));
		seite.Children.Add(Bausteine.Fliesstext(Texte.KontoNutzen(dienst)));
		seite.Children.Add(Bausteine.Abschnitt(Dienstname(dienst)));
		// Claude, Claude 2, ChatGPT and Kimi get their own controls. Every other service gets one
		// key field, named by Schluesselkennung and titled by Feldtitel.
		switch (dienst)
		{
			case KontoDienst.Claude:
				ClaudeTeil(seite, KontoKennung.Eins);
				break;
			case KontoDienst.Claude2:
				ClaudeTeil(seite, KontoKennung.Zwei);
				break;
			case KontoDienst.ChatGpt:
				ChatGptTeil(seite);
				break;
			case KontoDienst.Kimi:
				KimiTeil(seite);
				break;
			default:
				seite.Children.Add(new Schluesselzeile(_modell,
					EinstellungenModell.Schluesselkennung(dienst), Feldtitel(dienst)));
				break;
		}
		seite.Children.Add(Bausteine.Abschnitt(istAbo ? Texte.KontenWieAnmelden : Texte.KontenWoEsIhnGibt));
		seite.Children.Add(Bausteine.Erlaeuterung(Fundort(dienst)));
		// The Kimi region value is passed in, so Kontenuebersicht.Anbieterseite can choose the
		// provider page by region.
		seite.Children.Add(Verweis(Kontenuebersicht.Anbieterseite(dienst, _modell.Werte.KimiRegion)));
		return seite;
	}

	// Claude und Claude 2 teilen das Blatt, die Unterscheidung hängt am Konto.
	private void ClaudeTeil(Panel seite, KontoKennung konto)
	{
		TextBlock zustand = Bausteine.Zustandstext(_modell.ClaudeZustand(konto),
			_modell.ClaudeAngemeldet(konto) ? "accent" : "secondary");
		zustand.FontSize = 12;
		zustand.Margin = new Thickness(4, 0, 0, 0);
		// Maps the account back to its service to fetch the card. If the card is not a
		// ClaudeModell, there is no sign-in button, only the check button.
		ClaudeModell? karte = _modell.Karte(konto == KontoKennung.Eins ? KontoDienst.Claude : KontoDienst.Claude2) as ClaudeModell;
		StackPanel anmelden = new() { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
		Button? knopf = null;
		if (karte is not null)
		{
			// knopf! inside the lambda is safe because the lambda runs only on a click, after
			// knopf has been assigned.
			knopf = Bausteine.Knopf(_modell.ClaudeAngemeldet(konto) ? Texte.Abmelden : Texte.Anmelden,
				() => _ = AnUndAbmeldenAsync(karte, konto, knopf!, NachziehenClaude));
			anmelden.Children.Add(knopf);
		}
		// Checking the state only runs NachziehenClaude again; it starts no sign-in.
		anmelden.Children.Add(Bausteine.Knopf(Texte.KnopfZustandPruefen, NachziehenClaude));
		anmelden.Children.Add(zustand);
		seite.Children.Add(anmelden);
		seite.Children.Add(Namenszeile(konto));
		if (konto == KontoKennung.Zwei)
			seite.Children.Add(Bausteine.Erlaeuterung(Texte.Claude2Erlaeuterung));
		seite.Children.Add(Bausteine.Erlaeuterung(Texte.KontonamenErlaeuterung));

		// Reads state, colour and button label again from the model. For the second account it
		// also updates Claude 2 visibility, then refreshes the sheet header.
		void NachziehenClaude()
		{
			zustand.Text = _modell.ClaudeZustand(konto);
			zustand.SetResourceReference(TextBlock.ForegroundProperty, _modell.ClaudeAngemeldet(konto) ? "accent" : "secondary");
			if (konto == KontoKennung.Zwei)
				_modell.Claude2SichtbarkeitNachziehen();
			if (knopf is not null)
				knopf.Content = _modell.ClaudeAngemeldet(konto) ? Texte.Abmelden : Texte.Anmelden;
			_kopfNachziehen?.Invoke();
		}
	}

	private async Task AnUndAbmeldenAsync(ClaudeModell karte, KontoKennung konto, Button knopf, Action nachziehen)
	{
		// Signing out is synchronous and is followed directly by a refresh.
		if (_modell.ClaudeAngemeldet(konto))
		{
			karte.Abmelden();
			nachziehen();
			return;
		}
		// The button stays disabled while AnmeldenAsync runs, so a second click cannot start a
		// parallel sign-in. finally re-enables it and refreshes even if the sign-in throws.
		knopf.IsEnabled = false;
		try { await karte.AnmeldenAsync(); }
		finally { knopf.IsEnabled = true; nachziehen(); }
	}

	private void ChatGptTeil(Panel seite)
	{
		// Without a CodexModell card only an explanation is shown, and _aufraeumen stays null.
		if (_modell.Karte(KontoDienst.ChatGpt) is not CodexModell karte)
		{
			seite.Children.Add(Bausteine.Erlaeuterung(Texte.KontenOhneKarte));
			return;
		}
		StackPanel anmelden = new() { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
		// The sign-in button only asks the card to sign in; its outcome comes back through
		// PropertyChanged.
		Button knopf = Bausteine.Knopf(Texte.ChatGptAnmelden, karte.AnmeldungAnfordern);
		// abmelden is declared first so that the local Nachziehen can use it; both buttons exist
		// before Nachziehen first runs.
		Button abmelden = null!;
		abmelden = Bausteine.Knopf(Texte.Abmelden, () => { karte.Abmelden(); Nachziehen(); });
		void Nachziehen()
		{
			// Sign-out shows only when signed in. Sign-in hides only when signed in with working
			// access: Angemeldet true with ZugangKaputt true shows both buttons, so the user can
			// sign in again.
			abmelden.Visibility = karte.Angemeldet ? Visibility.Visible : Visibility.Collapsed;
			knopf.Visibility = karte.Angemeldet && !karte.ZugangKaputt ? Visibility.Collapsed : Visibility.Visible;
			_kopfNachziehen?.Invoke();
		}
		// BeginInvoke queues Nachziehen on this view's dispatcher, so the buttons change on the UI
		// thread whichever thread raised the event.
		System.ComponentModel.PropertyChangedEventHandler beiAenderung = (_, _) =>
		{
			if (_offen == KontoDienst.ChatGpt)
				Dispatcher.BeginInvoke(new Action(Nachziehen));
		};
		karte.PropertyChanged += beiAenderung;
		// The next page switch or Unloaded runs this and removes the handler from the card.
		_aufraeumen = () => karte.PropertyChanged -= beiAenderung;
		anmelden.Children.Add(knopf);
		anmelden.Children.Add(abmelden);
		seite.Children.Add(anmelden);
		// Sets the starting visibility before any card event arrives.
		Nachziehen();
	}

	private void KimiTeil(Panel seite)
	{
		// Offers two stored values, "international" and "china". A choice writes KimiRegion and
		// commits the Anzeige area.
		ComboBox region = Bausteine.Auswahl([("international", Texte.KimiRegionInternational), ("china", Texte.KimiRegionChina)],
			_modell.Werte.KimiRegion, wert => { _modell.Werte.KimiRegion = wert; _modell.Uebernehmen(Einstellungsbereich.Anzeige); });
		seite.Children.Add(Bausteine.Nebeneinander(Texte.KimiRegionTitel, region));
		seite.Children.Add(new Schluesselzeile(_modell, "kimi-api-key", Texte.FeldKimiApi));
		seite.Children.Add(new Schluesselzeile(_modell, "kimi-coding-token", Texte.FeldKimiCoding));
		seite.Children.Add(Bausteine.Erlaeuterung(Texte.KimiCodingErlaeuterung));
	}

	// Das Namensfeld eines Abos, damit Haupt- und Zweitabo auseinanderzuhalten sind.
	private FrameworkElement Namenszeile(KontoKennung konto)
	{
		Einstellungen werte = _modell.Werte;
		// Shows the stored name of whichever account this row edits. MaxLength limits typing to 24
		// characters.
		TextBox feld = Bausteine.Eingabefeld(konto == KontoKennung.Eins ? werte.ClaudeName : werte.Claude2Name, 200);
		feld.MaxLength = 24;
		// Every keystroke stores the name, commits it and refreshes the header, so the heading
		// follows the typing. When the field is emptied, Dienstname falls back to the default
		// name.
		feld.TextChanged += (_, _) =>
		{
			if (konto == KontoKennung.Eins) werte.ClaudeName = feld.Text;
			else werte.Claude2Name = feld.Text;
			_modell.Uebernehmen(Einstellungsbereich.Anzeige);
			_kopfNachziehen?.Invoke();
		};
		TextBlock hinweis = Bausteine.Zustandstext(Texte.KontoNameLeer, "faint");
		hinweis.Margin = new Thickness(8, 0, 0, 0);
		hinweis.VerticalAlignment = VerticalAlignment.Center;
		hinweis.FontSize = 12;
		StackPanel reihe = new() { Orientation = System.Windows.Controls.Orientation.Horizontal };
		reihe.Children.Add(feld);
		reihe.Children.Add(hinweis);
		return Bausteine.Nebeneinander(Texte.KontoName, reihe);
	}

	/// <summary>
	/// Claude names come from the settings when not empty: ClaudeName "" gives
	/// Konto.Vorgabename(KontoKennung.Eins). The last arm catches every service not listed, which
	/// yields the DeepSeek heading.
	/// </summary>
	private string Dienstname(KontoDienst dienst) => dienst switch
	{
		// Ohne eigenen Namen gilt die Vorgabe, damit die Seite nicht leer dasteht.
		KontoDienst.Claude => _modell.Werte.ClaudeName is { Length: > 0 } name ? name : AICockpit.Core.Konto.Vorgabename(KontoKennung.Eins),
		KontoDienst.Claude2 => _modell.Werte.Claude2Name is { Length: > 0 } name ? name : AICockpit.Core.Konto.Vorgabename(KontoKennung.Zwei),
		KontoDienst.ChatGpt => Texte.KontenChatGpt,
		KontoDienst.OpenAi => Texte.AbschnittOpenAi,
		KontoDienst.Anthropic => Texte.AbschnittAnthropic,
		KontoDienst.Kimi => Texte.AbschnittKimi,
		KontoDienst.OpenRouter => Texte.AbschnittOpenRouter,
		KontoDienst.Xai => Texte.AbschnittXai,
		KontoDienst.Copilot => Texte.AbschnittCopilot,
		_ => Texte.AbschnittDeepSeek,
	};

	/// <summary>
	/// Used only by Detail's default branch. Services without their own arm get the DeepSeek field
	/// title.
	/// </summary>
	private static string Feldtitel(KontoDienst dienst) => dienst switch
	{
		KontoDienst.OpenAi => Texte.FeldOpenAiAdmin,
		KontoDienst.Anthropic => Texte.FeldAnthropicAdmin,
		KontoDienst.OpenRouter => Texte.FeldOpenRouter,
		KontoDienst.Xai => Texte.FeldXai,
		KontoDienst.Copilot => Texte.FeldGithubToken,
		_ => Texte.FeldDeepSeek,
	};

	// Der Fundort beim Blick aufs ganze Blatt, der letzte Schritt des Wegs.
	private static string Fundort(KontoDienst dienst) => dienst switch
	{
		KontoDienst.Claude or KontoDienst.Claude2 => Texte.ClaudeErlaeuterung,
		KontoDienst.ChatGpt => Texte.KontenChatGptAnmeldung,
		KontoDienst.OpenAi => Texte.OpenAiErlaeuterung,
		KontoDienst.Anthropic => Texte.AnthropicErlaeuterung,
		KontoDienst.Kimi => Texte.KimiApiErlaeuterung,
		KontoDienst.OpenRouter => Texte.OpenRouterErlaeuterung,
		KontoDienst.Xai => Texte.XaiErlaeuterung,
		KontoDienst.Copilot => Texte.CopilotErlaeuterung,
		_ => Texte.DeepSeekErlaeuterung,
	};

	// Das farbige, runde Zeichen eines Dienstes in dessen Farbe, das Glyph steht darauf.
	private static Border Zeichen(KontoDienst dienst, double groesse)
	{
		// The glyph and the corner scale with the size: 28 gives font 12 (11.76 rounded) and
		// radius 7.84; 44 gives font 18 (18.48 rounded) and radius 12.32.
		TextBlock glyph = new()
		{
			Text = Kontenuebersicht.Zeichen(dienst),
			FontSize = Math.Round(groesse * 0.42),
			FontWeight = System.Windows.FontWeights.SemiBold,
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
		};
		glyph.SetResourceReference(TextBlock.ForegroundProperty, "aufAnbieter");
		Border rund = new()
		{
			Width = groesse, Height = groesse,
			CornerRadius = new System.Windows.CornerRadius(groesse * 0.28),
			Child = glyph, VerticalAlignment = VerticalAlignment.Center
		};
		// The background comes from a resource key for each service, given by
		// Kontenuebersicht.Farbschluessel.
		rund.SetResourceReference(Border.BackgroundProperty, Kontenuebersicht.Farbschluessel(dienst));
		return rund;
	}

	// Die kleine Stand-Pille, von der Farbe des Standes gehalten.
	private static Grid Pille(KontoStatus status)
	{
		// Good maps to green, Achtung to orange, and every other tone to faint.
		string tonfarbe = status.Ton switch
		{
			KontoTon.Gut => "green",
			KontoTon.Achtung => "orange",
			_ => "faint",
		};
		// The circle is a see-through tint under the text in the same Grid cell: 0.12 opacity for
		// Leer and 0.18 otherwise. The text itself uses the full colour.
		Border kreis = new() { CornerRadius = new System.Windows.CornerRadius(9), Opacity = status.Ton == KontoTon.Leer ? 0.12 : 0.18 };
		kreis.SetResourceReference(Border.BackgroundProperty, tonfarbe);
		TextBlock text = new()
		{
			Text = Texte.KontoStatusText(status), FontSize = 11,
			FontWeight = System.Windows.FontWeights.SemiBold, Margin = new Thickness(8, 2, 8, 2),
			VerticalAlignment = VerticalAlignment.Center
		};
		// Preview statuses are set in Consolas, a monospaced font.
		if (status.Art == KontoStatusArt.Vorschau)
			text.FontFamily = new System.Windows.Media.FontFamily("Consolas");
		text.SetResourceReference(TextBlock.ForegroundProperty, tonfarbe);
		Grid pille = new() { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left };
		pille.Children.Add(kreis);
		pille.Children.Add(text);
		return pille;
	}

	// Der gelbe Warnkasten eines Dienstes.
	private static Grid Falle(string inhalt)
	{
		// The fill at 0.14 opacity, the border at 0.5 and the content stack in one Grid cell, so
		// the tint shows through without fading the text.
		Border farbe = new() { CornerRadius = new System.Windows.CornerRadius(8), Opacity = 0.14 };
		farbe.SetResourceReference(Border.BackgroundProperty, "orange");
		Border kante = new() { CornerRadius = new System.Windows.CornerRadius(8), BorderThickness = new System.Windows.Thickness(1), Opacity = 0.5 };
		kante.SetResourceReference(Border.BorderBrushProperty, "orange");
		TextBlock glyph = new() { Text = "⚠", Margin = new Thickness(0, 0, 8, 0), FontSize = 14 };
		glyph.SetResourceReference(TextBlock.ForegroundProperty, "orange");
		TextBlock text = new() { Text = inhalt, TextWrapping = TextWrapping.Wrap, FontWeight = System.Windows.FontWeights.Medium };
		text.SetResourceReference(TextBlock.ForegroundProperty, "primary");
		DockPanel zeile = new() { Margin = new Thickness(10, 8, 10, 8) };
		// The glyph docks left. Since a DockPanel fills with its last child by default, the text
		// takes the remaining width and wraps.
		DockPanel.SetDock(glyph, Dock.Left);
		zeile.Children.Add(glyph);
		zeile.Children.Add(text);
		Grid falle = new() { Margin = new Thickness(0, 14, 0, 0) };
		falle.Children.Add(farbe);
		falle.Children.Add(kante);
		falle.Children.Add(zeile);
		return falle;
	}

	// Eine anklickbare Anbieterseite; ein Klick öffnet sie im Browser.
	private static TextBlock Verweis(string adresse)
	{
		// new Uri throws UriFormatException if the address is not an absolute URI.
		Hyperlink link = new(new Run(adresse)) { NavigateUri = new Uri(adresse) };
		link.SetResourceReference(System.Windows.Documents.TextElement.ForegroundProperty, "accent");
		// UrlOeffner opens the address. Handled = true ends the routed event here so it goes no
		// further.
		link.RequestNavigate += (_, e) =>
		{
			UrlOeffner.Oeffnen(e.Uri);
			e.Handled = true;
		};
		TextBlock block = new() { Margin = new Thickness(0, 0, 0, 10) };
		block.Inlines.Add(link);
		return block;
	}
}
