/*
 * Holds the settings values, loaded from the settings store unless passed in, and saves them with
 * a delay: every Uebernehmen call restarts a 400 ms dispatcher timer whose tick writes through
 * SofortSichern, so a burst of changes ends in one write, and then raises the event for the
 * changed area. The credential methods turn the results of ICredentialStore's Inspect,
 * InspectTokens, Write and Delete calls into display texts, Ablagezustand values and KontoStatus
 * values. Status combines those results with the card for the service found in Karten. Karten is
 * empty until a caller sets it, so Status, Karte and Diagnosetext only reflect cards after that.
 * Dispose does a final write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using AICockpit.Core;
using AICockpit.Core.Abstractions;
using AICockpit.Platform;
using System.Windows.Threading;

namespace AICockpit.Oberflaeche.Modell;

/// <summary>
/// Alle Einstellungen mit ihrem Speicher, dazu das Schreiben, Prüfen und Löschen der
/// Zugangsdaten (<see cref="ICredentialStore"/>).
/// </summary>
public sealed class EinstellungenModell : IDisposable
{
    /// <summary>Unter diesem Abstand geht eine Änderung noch zusammen in eine Schreibung.</summary>
    private readonly DispatcherTimer _sicherungstakt;
    /// <summary>
    /// Read once in the constructor when no values are passed, written on every save, and the
    /// source of Einstellungspfad.
    /// </summary>
    private readonly EinstellungsSpeicher _speicher;
    private readonly ICredentialStore _zugangsdaten;
    /// <summary>
    /// Makes Dispose run its final write only once.
    /// </summary>
    private bool _entsorgt;

    /// <summary>
    /// Every dependency is optional: a null store gets a new EinstellungsSpeicher, a null
    /// credential store gets a WindowsCredentialStore, and passing werte skips loading from the
    /// store entirely.
    /// </summary>
    public EinstellungenModell(Einstellungen? werte = null, EinstellungsSpeicher? speicher = null, ICredentialStore? zugangsdaten = null)
    {
        _speicher = speicher ?? new EinstellungsSpeicher();
        _zugangsdaten = zugangsdaten ?? new WindowsCredentialStore();
        // Werte is get-only, so callers change this one instance in place, and AllesZuruecksetzen
        // resets it in place as well.
        Werte = werte ?? _speicher.Laden();

        // A DispatcherTimer runs its ticks on the dispatcher of the thread that creates it, so the
        // timed write happens there; construct the model on the UI thread.
        _sicherungstakt = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        // SofortSichern stops the timer, so each scheduled save fires once and does not repeat
        // every 400 ms.
        _sicherungstakt.Tick += (_, _) => SofortSichern();
    }

    /// <summary>Die Einstellungen selbst, veränderlich.</summary>
    public Einstellungen Werte { get; }

    /// <summary>Die Karten, aus denen Status und Diagnose lesen.</summary>
    public IReadOnlyList<Kartenmodell> Karten { get; set; } = [];

    /// <summary>Ob <see cref="SofortSichern"/> das letzte Mal durchkam. Per Anzeige nachzulesen.</summary>
    public bool SicherungGeglueckt { get; private set; } = true;

    /// <summary>
    /// There is one event per Einstellungsbereich case, and each Uebernehmen call raises at most
    /// one of them.
    /// </summary>
    public event EventHandler? TakteGeaendert;
    public event EventHandler? AnzeigeGeaendert;
    public event EventHandler? ErscheinungsbildGeaendert;
    public event EventHandler? HinweiseGeaendert;
    public event EventHandler? SitzungenGeaendert;
    public event EventHandler? CodexPfadGeaendert;
    public event EventHandler? TastenkuerzelGeaendert;
    public event EventHandler? VerlaufGeaendert;
    public event EventHandler? ZugangsdatenGeaendert;
    public event EventHandler? DemoGeaendert;
    public event EventHandler? Zurueckgesetzt;

    /// <summary>Gerufen nach jedem Schreiben — auch dem aus dem Takt.</summary>
    public event EventHandler? SicherungGeprueft;

    /// <summary>
    /// Übernimmt die Änderungen eines Bereichs in den laufenden Zustand.
    /// Der Bereich gibt an, wer zu informieren ist.
    /// </summary>
    public void Uebernehmen(Einstellungsbereich bereich)
    {
        // The save is scheduled before the switch, so every call leads to a write. An area value
        // the switch does not list still gets saved but raises no event, because there is no
        // default case.
        SicherungVormerken();
        switch (bereich)
        {
            case Einstellungsbereich.Takte:
                TakteGeaendert?.Invoke(this, EventArgs.Empty);
                break;
            case Einstellungsbereich.Anzeige:
                AnzeigeGeaendert?.Invoke(this, EventArgs.Empty);
                break;
            case Einstellungsbereich.Erscheinungsbild:
                ErscheinungsbildGeaendert?.Invoke(this, EventArgs.Empty);
                break;
            case Einstellungsbereich.Hinweise:
                HinweiseGeaendert?.Invoke(this, EventArgs.Empty);
                break;
            case Einstellungsbereich.Sitzungen:
                SitzungenGeaendert?.Invoke(this, EventArgs.Empty);
                break;
            case Einstellungsbereich.Codex:
                CodexPfadGeaendert?.Invoke(this, EventArgs.Empty);
                break;
            case Einstellungsbereich.Tastenkuerzel:
                TastenkuerzelGeaendert?.Invoke(this, EventArgs.Empty);
                break;
            case Einstellungsbereich.Verlauf:
                VerlaufGeaendert?.Invoke(this, EventArgs.Empty);
                break;
            case Einstellungsbereich.Demo:
                DemoGeaendert?.Invoke(this, EventArgs.Empty);
                break;
            // This only announces the reset; the values themselves are reset by
            // AllesZuruecksetzen.
            case Einstellungsbereich.Zuruecksetzen:
                Zurueckgesetzt?.Invoke(this, EventArgs.Empty);
                break;
        }
    }

    /// <summary>Faßt die Schreibungen binnen <c>400 ms</c> zu einer.</summary>
    private void SicherungVormerken()
    {
        // Stop followed by Start restarts the interval. Changes at 0, 300 and 600 ms give a single
        // write at about 1000 ms.
        _sicherungstakt.Stop();
        _sicherungstakt.Start();
    }

    /// <summary>
    /// Schreibt sofort — beim Schließen des Fensters, sonst verlöre sich der Rest.
    /// Gibt <see cref="SicherungGeprueft"/> aus, damit auch eine mißlungene Schreibung sichtbar wird.
    /// </summary>
    public void SofortSichern()
    {
        // Stopping first cancels a pending tick, so a direct write is not followed by a second,
        // timed one.
        _sicherungstakt.Stop();
        // A failed write does not throw here; its result is kept so the display can read
        // SicherungGeglueckt after SicherungGeprueft.
        SicherungGeglueckt = _speicher.Speichern(Werte);
        SicherungGeprueft?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Der Anzeigetext dafür, ob unter der Kennung ein Schlüssel hinterlegt ist.</summary>
    public string Schluesselzustand(string kennung) => _zugangsdaten.Inspect(kennung) switch
    {
        CredentialLookup.Found => Texte.SchluesselHinterlegt,
        CredentialLookup.Denied denied => Texte.Ablagegrund(denied.Reason),
        _ => Texte.SchluesselKeiner
    };

    /// <summary>Ob unter der Kennung etwas liegt — auch wenn der Zugriff verweigert wurde.</summary>
    public bool HatSchluessel(string kennung)
        => _zugangsdaten.Inspect(kennung) is not CredentialLookup.Missing;

    /// <summary>Legt einen Schlüssel ab; leere Eingaben und zu große Werte werden abgewiesen.</summary>
    public bool SchluesselSchreiben(string kennung, string wert)
    {
        // Trimming before the empty check rejects input made only of whitespace and stores the key
        // without surrounding whitespace, e.g. "  abc \n" is stored as "abc".
        var bereinigt = wert.Trim();
        if (bereinigt.Length == 0)
        {
            return false;
        }
        // Only ZugangsdatenZuGrossException becomes false; any other exception from Write reaches
        // the caller.
        try
        {
            // Write takes the value first and the identifier second.
            if (!_zugangsdaten.Write(bereinigt, kennung))
            {
                return false;
            }
        }
        catch (ZugangsdatenZuGrossException)
        {
            return false;
        }
        // Raised only after a successful write; rejected or failed writes leave listeners
        // untouched.
        ZugangsdatenGeaendert?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>Löscht den Schlüssel unter der Kennung.</summary>
    public bool SchluesselLoeschen(string kennung)
    {
        // Unlike writing, the event fires whether or not Delete removed anything; the return value
        // tells which.
        var geloescht = _zugangsdaten.Delete(kennung);
        ZugangsdatenGeaendert?.Invoke(this, EventArgs.Empty);
        return geloescht;
    }

    /// <summary>Der Anzeigetext zur Anmeldung eines Claude-Kontos.</summary>
    public string ClaudeZustand(KontoKennung konto = KontoKennung.Eins) => _zugangsdaten.InspectTokens(Konto.Zugang(konto)) switch
    {
        TokenLookup.Tokens => Texte.ClaudeAngemeldet,
        TokenLookup.Denied => Texte.ZugangsdatenVerweigert,
        TokenLookup.Unreadable => Texte.ZugangsdatenUnlesbar,
        _ => Texte.NichtAngemeldet
    };

    /// <summary>Ob für das Claude-Konto Anmeldedaten abgelegt sind.</summary>
    public bool ClaudeAngemeldet(KontoKennung konto = KontoKennung.Eins)
        => _zugangsdaten.InspectTokens(Konto.Zugang(konto)) is TokenLookup.Tokens;

    /// <summary>Zeigt das zweite Claude-Konto genau dann, wenn es angemeldet ist.</summary>
    public void Claude2SichtbarkeitNachziehen()
    {
        var angemeldet = ClaudeAngemeldet(KontoKennung.Zwei);
        // Returns early when the flag already matches, so no save is scheduled and no
        // AnzeigeGeaendert is raised.
        if (Werte.ShowClaude2 == angemeldet)
        {
            return;
        }
        Werte.ShowClaude2 = angemeldet;
        // Going through Uebernehmen both schedules the save and announces the display change.
        Uebernehmen(Einstellungsbereich.Anzeige);
    }

    /// <summary>
    /// Die Kennung, unter der der Schlüssel eines Dienstes abgelegt ist.
    /// </summary>
    public static string Schluesselkennung(KontoDienst dienst) => dienst switch
    {
        KontoDienst.OpenAi => "openai-admin-key",
        KontoDienst.Anthropic => "anthropic-admin-key",
        KontoDienst.OpenRouter => "openrouter-api-key",
        KontoDienst.Xai => "xai-management-key",
        KontoDienst.Copilot => "github-token",
        KontoDienst.DeepSeek => "deepseek-api-key",
        KontoDienst.Kimi => "kimi-api-key",
        _ => throw new ArgumentOutOfRangeException(nameof(dienst))
    };

    /// <summary>
    /// Der Anmeldezustand eines Kontos, wie ihn die Zeile zeigt: Ablage, Fehler und
    /// gegebenenfalls die Vorschau des Schlüssels.
    /// </summary>
    public KontoStatus Status(KontoDienst dienst)
    {
        // Karte returns null when no card in Karten has the matching Kennung; zeigt and fehler are
        // then false.
        var karte = Karte(dienst);
        var zeigt = karte?.ZeigtZugangshinweis ?? false;
        // True when the card shows its access hint or carries a non-empty Fehler. Only Kimi and
        // the key-based default branch use it; the Claude and ChatGPT branches compute their own
        // flag.
        var fehler = zeigt || !string.IsNullOrEmpty(karte?.Fehler);

        switch (dienst)
        {
            case KontoDienst.Claude:
            case KontoDienst.Claude2:
            {
                // Claude maps to account Eins and Claude2 to Zwei; both are checked through the
                // token lookup and have no key preview.
                var konto = dienst == KontoDienst.Claude ? KontoKennung.Eins : KontoKennung.Zwei;
                var abgelegt = _zugangsdaten.InspectTokens(Konto.Zugang(konto)) switch
                {
                    TokenLookup.Tokens => Ablagezustand.Vorhanden,
                    TokenLookup.Denied => Ablagezustand.Verweigert,
                    TokenLookup.Unreadable => Ablagezustand.Unlesbar,
                    _ => Ablagezustand.Fehlt
                };
                // For Claude only ZeigtZugangshinweis counts as an error; the card's Fehler text
                // is ignored.
                return KontoStatus.Aus(abgelegt, zeigt, null, true);
            }

            case KontoDienst.ChatGpt:
            {
                // The stored "codex-oauth" entry is checked first, and the sign-in check only runs
                // when that entry is missing. A Verweigert result therefore stays Verweigert even
                // if the account is signed in.
                var abgelegt = Ablage("codex-oauth");
                if (abgelegt == Ablagezustand.Fehlt && CodexAngemeldet())
                {
                    abgelegt = Ablagezustand.Vorhanden;
                }
                // The error flag is set when the hint is shown or the card is a CodexModell whose
                // ZugangKaputt is true.
                var fehlgelaufen = zeigt || karte is CodexModell { ZugangKaputt: true };
                return KontoStatus.Aus(abgelegt, fehlgelaufen, null, true);
            }

            case KontoDienst.Kimi:
            {
                var klassisch = Ablage("kimi-api-key");
                var codingplan = Ablage("kimi-coding-token");
                // Vorhanden in either entry wins; otherwise a denial in either gives Verweigert;
                // otherwise Fehlt. Example: API key Fehlt and coding token Verweigert gives
                // Verweigert.
                var abgelegt = (klassisch == Ablagezustand.Vorhanden || codingplan == Ablagezustand.Vorhanden)
                    ? Ablagezustand.Vorhanden
                    : (klassisch == Ablagezustand.Verweigert || codingplan == Ablagezustand.Verweigert)
                        ? Ablagezustand.Verweigert
                        : Ablagezustand.Fehlt;
                // The preview prefers the API key and falls back to the coding token only when the
                // first preview is null.
                var vorschau = Schluesselvorschau("kimi-api-key") ?? Schluesselvorschau("kimi-coding-token");
                return KontoStatus.Aus(abgelegt, fehler, vorschau, false);
            }

            default:
            {
                // Schluesselkennung throws ArgumentOutOfRangeException for services it does not
                // map, so any service reaching this branch needs a case there.
                var kennung = Schluesselkennung(dienst);
                return KontoStatus.Aus(Ablage(kennung), fehler, Schluesselvorschau(kennung), false);
            }
        }
    }

    /// <summary>
    /// Ob unter der Kennung etwas abgelegt ist und ob der Zugriff darauf gelang.
    /// </summary>
    public Ablagezustand Ablage(string kennung)
    {
        // Only Found and Denied are told apart; every other lookup result counts as Fehlt. Each
        // call inspects the store afresh, and nothing is cached.
        return _zugangsdaten.Inspect(kennung) switch
        {
            CredentialLookup.Found => Ablagezustand.Vorhanden,
            CredentialLookup.Denied => Ablagezustand.Verweigert,
            _ => Ablagezustand.Fehlt
        };
    }

    /// <summary>
    /// Die letzten Zeichen des abgelegten Schlüssels — damit man weiß, welcher gespeichert ist,
    /// ohne ihn lesen zu können.
    /// </summary>
    public string Schluesselvorschau(string kennung)
        => _zugangsdaten.Inspect(kennung) is CredentialLookup.Found found
            ? Kontenuebersicht.Vorschau(Encoding.UTF8.GetString(found.Data))
            : null;

    /// <summary>Die Karte, die zum Dienst gehört, falls es sie gibt.</summary>
    public Kartenmodell Karte(KontoDienst dienst)
    {
        // The service is first mapped to a card Kennung and then compared ordinally, so case
        // matters. With several matching cards, the first one in Karten is used.
        var kennung = Kontenuebersicht.Karte(dienst);
        return Karten.FirstOrDefault(k => string.Equals(k.Kennung, kennung, StringComparison.Ordinal));
    }

    /// <summary>
    /// IO and access errors count as not signed in; any other exception reaches the caller.
    /// </summary>
    private static bool CodexAngemeldet()
    {
        try
        {
            return CodexAccount.IsSignedIn();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public string Einstellungspfad => _speicher.Pfad;

    /// <summary>
    /// Ein Klartextblock für die Diagnose.
    /// </summary>
    public string Diagnosetext(DateTimeOffset jetzt)
    {
        // Builds a header block, a blank line, one block per card, another blank line, then one
        // line per credential account.
        var text = new StringBuilder();
        // The assembly version is shown with three components, or "?" when it has none.
        _ = text.Append(Texte.AppName).Append(' ')
            .Append(typeof(EinstellungenModell).Assembly.GetName().Version?.ToString(3) ?? "?")
            .AppendLine()
            .Append("Windows ").Append(Environment.OSVersion.Version).AppendLine()
            .Append(".NET ").Append(Environment.Version).AppendLine()
            .Append("Sprache: ").Append(Werte.AppLanguage).AppendLine()
            .Append("Demomodus: ").Append(Werte.DemoMode ? "an" : "aus").AppendLine()
            .AppendLine();

        foreach (var karte in Karten)
        {
            _ = text.Append(karte.Kennung).Append(" · ").Append(karte.Titel).AppendLine();
            _ = text.Append("   Zustand: ").Append(karte.Fehler is { Length: > 0 } f ? f : "in Ordnung").AppendLine();
            // A count is shown only from two consecutive failures up; a single failure already
            // shows in the Zustand line.
            if (karte.Zustand.Fehlversuche > 1)
            {
                // InvariantCulture keeps the digits independent of the user's culture.
                _ = text.Append("   Fehlversuche in Folge: ").Append(karte.Zustand.Fehlversuche.ToString(System.Globalization.CultureInfo.InvariantCulture)).AppendLine();
            }
            // Nothing is printed when Wartesekunden gives null. Values of 60 and more are shown
            // divided by 60 with the unit min, smaller ones in seconds.
            if (karte.Zustand.Wartesekunden(jetzt) is { } warten)
            {
                _ = text.Append("   nächster Versuch in ")
                    .Append(warten >= 60
                        ? (warten / 60).ToString(System.Globalization.CultureInfo.InvariantCulture) + " min"
                        : warten.ToString(System.Globalization.CultureInfo.InvariantCulture) + " s")
                    .AppendLine();
            }
            _ = text.Append("   Stand:   ").Append(karte.Standtext ?? "noch nie abgerufen").AppendLine();
            _ = text.Append("   Zeilen:  ").Append(karte.Zeilen.Count).Append(" · Werte: ").Append(karte.Werte.Count).AppendLine();
            if (karte.Etikett is { Length: > 0 } etikett)
            {
                _ = text.Append("   Etikett: ").Append(etikett).AppendLine();
            }
        }

        _ = text.AppendLine();
        // Shows only the lookup state and any denial reason for each account, never the stored
        // value.
        foreach (var kennung in CredentialAccount.Alle)
        {
            _ = text.Append(kennung).Append(": ").Append(
                _zugangsdaten.Inspect(kennung) switch
                {
                    CredentialLookup.Found => "hinterlegt",
                    CredentialLookup.Denied denied => "Zugriff verweigert (" + denied.Reason + ")",
                    _ => "keiner"
                })
                .AppendLine();
        }
        return text.ToString();
    }

    /// <summary>Setzt alle Einstellungen zurück und löscht alle hinterlegten Zugangsdaten.</summary>
    public void AllesZuruecksetzen()
    {
        // Delete results are discarded, and unlike SchluesselLoeschen no ZugangsdatenGeaendert
        // event is raised here.
        foreach (var konto in CredentialAccount.Alle)
        {
            _ = _zugangsdaten.Delete(konto);
        }
        // The reset values are written at once, bypassing the timer; no area event is raised here.
        Werte.AufVorgabenZuruecksetzen();
        SofortSichern();
    }

    public void Dispose()
    {
        // Any repeated Dispose call does nothing.
        if (_entsorgt)
        {
            return;
        }
        _entsorgt = true;
        // The final write flushes a change still waiting on the timer and also raises
        // SicherungGeprueft.
        SofortSichern();
        _sicherungstakt.Stop();
    }
}
