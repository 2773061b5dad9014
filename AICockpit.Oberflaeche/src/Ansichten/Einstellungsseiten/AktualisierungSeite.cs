/*
 * Builds the settings page for polling intervals: a heading, one slider row per data source with
 * its own minimum, maximum and step, then three explanatory texts. Each slider writes its new
 * value into modell.Werte through a setter lambda and then calls Uebernehmen with the Takte area
 * on the model.
 */
using System;
using System.Windows;
using AICockpit.Oberflaeche.Modell;

namespace AICockpit.Oberflaeche.Ansichten.Einstellungsseiten;

/// <summary>Die Abrufzeiten der Datenquellen.</summary>
internal static class AktualisierungSeite
{
    internal static FrameworkElement Bauen(EinstellungenModell modell)
    {
        ArgumentNullException.ThrowIfNull(modell);
        var seite = Bausteine.Seite();
        // The setter lambdas capture w, so later slider moves write into this same Werte object.
        var w = modell.Werte;

        seite.Children.Add(Bausteine.Fliesstext(Texte.AktualisierungKopf));
        // Die Untergrenzen schützen die Anbieter vor Dauerfeuer.
        Taktzeile(seite, modell, Texte.TaktClaude, 15, 600, 15, w.ClaudeInterval, v => w.ClaudeInterval = v);
        Taktzeile(seite, modell, Texte.TaktCodex, 15, 600, 15, w.CodexInterval, v => w.CodexInterval = v);
        Taktzeile(seite, modell, Texte.TaktOpenAi, 60, 3600, 60, w.OpenAIInterval, v => w.OpenAIInterval = v);
        Taktzeile(seite, modell, Texte.TaktAnthropic, 300, 3600, 60, w.AnthropicInterval, v => w.AnthropicInterval = v);
        Taktzeile(seite, modell, Texte.TaktKimi, 30, 3600, 30, w.KimiInterval, v => w.KimiInterval = v);
        Taktzeile(seite, modell, Texte.TaktOpenRouter, 60, 3600, 60, w.OpenRouterInterval, v => w.OpenRouterInterval = v);
        Taktzeile(seite, modell, Texte.TaktXai, 300, 3600, 60, w.XaiInterval, v => w.XaiInterval = v);
        Taktzeile(seite, modell, Texte.TaktCopilot, 300, 3600, 60, w.CopilotInterval, v => w.CopilotInterval = v);
        Taktzeile(seite, modell, Texte.TaktDeepSeek, 60, 3600, 60, w.DeepSeekInterval, v => w.DeepSeekInterval = v);
        // Sessions use a much finer range than the providers: 1 to 60 in steps of 1.
        Taktzeile(seite, modell, Texte.TaktSitzungen, 1, 60, 1, w.SessionInterval, v => w.SessionInterval = v);

        seite.Children.Add(Bausteine.Erlaeuterung(Texte.TaktErlaeuterungSitzungen));
        seite.Children.Add(Bausteine.Erlaeuterung(Texte.TaktErlaeuterungFehler));
        seite.Children.Add(Bausteine.Erlaeuterung(Texte.TaktErlaeuterungDrosselung));
        return seite;
    }

    private static void Taktzeile(System.Windows.Controls.Panel seite, EinstellungenModell modell,
        string name, double von, double bis, double schritt, double wert, Action<double> setzen)
    {
        // The label is rebuilt from each slider value as the name, a dash and the TaktAnzeige
        // text.
        seite.Children.Add(Bausteine.Reglerzeile(
            wert => name + " — " + Texte.TaktAnzeige(wert),
            von, bis, schritt, wert, neu =>
            {
                // The value must be stored before Uebernehmen runs, or the model would apply the
                // old interval.
                setzen(neu);
                modell.Uebernehmen(Einstellungsbereich.Takte);
            }));
    }
}
