using System.Windows;
using AICockpit.Core;
using AICockpit.Core.Abstractions;

namespace AICockpit.Oberflaeche.Ansichten;

/// <summary>
/// Die Anmeldung an ChatGPT als Dialog. Zuerst über den Rücksprung an einen der lokalen Ports
/// von <see cref="CodexAuth"/>; lässt sich keiner öffnen, über den Gerätecode, den das Fenster
/// samt Freigabeseite zeigt. Das erhaltene Token landet über <see cref="CodexAblage"/> in der Ablage.
/// </summary>
public partial class CodexAnmeldungsFenster : Window
{
    private readonly ICredentialStore _ablage;
    private readonly CodexAuth _anmeldung = new();
    private CancellationTokenSource? _abbruch;
    private Uri? _seite;
    private bool _geschlossen;

    public CodexAnmeldungsFenster(ICredentialStore ablage)
    {
        ArgumentNullException.ThrowIfNull(ablage);
        _ablage = ablage;
        InitializeComponent();
        Title = Texte.ChatGptAnmelden;
        Ueberschrift.Text = Texte.ChatGptAnmelden;
        Erlaeuterung.Text = Texte.KontenChatGptAnmeldung;
        NochmalKnopf.Content = Texte.ErneutVersuchen;
        SchliessenKnopf.Content = Texte.EinstellungenSchliessen;
        Loaded += (_, _) => _ = AnmeldenAsync();
    }

    /// <summary>Ob die Anmeldung geglückt und das Token gesichert ist.</summary>
    public bool Angemeldet { get; private set; }

    protected override void OnClosed(EventArgs e)
    {
        // Closing stops the waiting browser return or the polling.
        _geschlossen = true;
        _abbruch?.Cancel();
        base.OnClosed(e);
    }

    private async Task AnmeldenAsync()
    {
        _abbruch?.Cancel();
        // The whole sign-in, polling included, ends after the longest wait CodexAuth allows.
        var abbruch = new CancellationTokenSource(CodexAuth.MaximaleWartezeit);
        _abbruch = abbruch;
        NochmalKnopf.Visibility = Visibility.Collapsed;
        Codebereich.Visibility = Visibility.Collapsed;
        ZustandSetzen(Texte.AnmeldungLaeuft, "secondary");
        try
        {
            var token = await TokenHolenAsync(abbruch.Token);
            if (!_ablage.WriteCodexToken(token))
            {
                Fehlschlag(Texte.AnmeldungFehlgeschlagen(Texte.SchluesselNichtGesichert));
                return;
            }
            Angemeldet = true;
            Close();
        }
        catch (Exception fehler) when (Quellenzustand.IstAbbruch(fehler))
        {
            // Closed by the user: nothing more to show. Run out of time: offer a new attempt.
            if (!_geschlossen && ReferenceEquals(_abbruch, abbruch))
            {
                Codebereich.Visibility = Visibility.Collapsed;
                ZustandSetzen(string.Empty, "secondary");
                NochmalKnopf.Visibility = Visibility.Visible;
            }
        }
        catch (ProviderError fehler)
        {
            Fehlschlag(Texte.AnmeldungFehlgeschlagen(Texte.Fehlertext(fehler)));
        }
        catch (Exception fehler)
        {
            Fehlschlag(Texte.AnmeldungFehlgeschlagen(fehler.Message));
        }
        finally
        {
            // Cleared before disposing, so closing the window later cancels nothing disposed.
            if (ReferenceEquals(_abbruch, abbruch))
            {
                _abbruch = null;
            }
            abbruch.Dispose();
        }
    }

    /// <summary>
    /// Holt das Token: über den Rücksprung, wenn ein Port frei ist, sonst über den Gerätecode.
    /// </summary>
    private async Task<CodexToken> TokenHolenAsync(CancellationToken abbruch)
    {
        if (CodexAuth.OeffneRueckkanal() is { } rueckkanal)
        {
            using (rueckkanal)
            {
                var ruecksprung = CodexAuth.BeginneRuecksprung(rueckkanal.Port);
                UrlOeffner.Oeffnen(ruecksprung.Adresse);
                var antwort = await rueckkanal.WaitForCallbackAsync(abbruch, CodexAuth.MaximaleWartezeit);
                return await _anmeldung.TauscheAsync(antwort.Code, antwort.State, ruecksprung, abbruch);
            }
        }

        // Both ports taken: the code is shown here and entered on the provider's page.
        var code = await _anmeldung.FordereCodeAsync(abbruch);
        Codefeld.Text = code.Benutzercode;
        _seite = code.Adresse;
        Seitentext.Text = code.Adresse.AbsoluteUri;
        Codebereich.Visibility = Visibility.Visible;
        UrlOeffner.Oeffnen(code.Adresse);
        while (true)
        {
            await Task.Delay(code.Takt, abbruch);
            if (await _anmeldung.FrageNachAsync(code, abbruch) is CodexAuth.Nachfrage.Freigegeben freigegeben)
            {
                return await _anmeldung.TauscheAsync(freigegeben.Wert, abbruch);
            }
        }
    }

    private void Fehlschlag(string text)
    {
        if (_geschlossen)
        {
            return;
        }
        ZustandSetzen(text, "red");
        NochmalKnopf.Visibility = Visibility.Visible;
    }

    private void ZustandSetzen(string text, string farbschluessel)
    {
        Zustand.Text = text;
        Zustand.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        Zustand.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, farbschluessel);
    }

    private void NochmalGeklickt(object sender, RoutedEventArgs e) => _ = AnmeldenAsync();

    private void SeiteGeklickt(object sender, RoutedEventArgs e)
    {
        if (_seite is { } seite)
        {
            UrlOeffner.Oeffnen(seite);
        }
    }
}
