/*
 * Checks the settings search and the account overview. The search maps a typed section or provider
 * name to a page, or to the sheet of one service on the accounts page, in German and in English.
 * The account checks cover how a stored, missing or refused entry becomes a status with a preview,
 * a tone and an "set up" flag, and how set-up services are listed before missing ones.
 */
using AICockpit.Oberflaeche;
using AICockpit.Oberflaeche.Modell;

namespace AICockpit.Tests;

// Die Sprache ist ein gemeinsamer Zustand: Tests, die sie umstellen, laufen nicht nebeneinander.
[Collection("Sprache")]
public sealed class EinstellungenTests
{
    [Theory]
    [InlineData("de")]
    [InlineData("en")]
    public void Suche_findet_Seite_zum_Abschnitt_und_Dienst_zum_Anbieter(string sprache)
    {
        // Section and provider names come from Texte, so the same search is checked in both
        // languages.
        Sprache.Setzen(sprache);
        try
        {
            // Ein Abschnitt führt auf die Seite, die ihn baut; Groß- und Kleinschreibung zählt nicht.
            Assert.Equal(new Suchtreffer(Einstellungsseite.Hinweise),
                Einstellungssuche.Ziel(Texte.AbschnittKontextfenster.ToUpperInvariant()));
            Assert.Equal([Einstellungsseite.Sonstiges], Einstellungssuche.Seiten(Texte.AbschnittTastenkuerzel));
            // Ein Anbieter öffnet sein Blatt auf der Kontenseite.
            Assert.Equal(new Suchtreffer(Einstellungsseite.Konten, KontoDienst.OpenRouter),
                Einstellungssuche.Ziel(Texte.AnbieterOpenRouter));
            Assert.Contains(Einstellungsseite.Konten, Einstellungssuche.Seiten(Texte.AnbieterDeepSeek));
        }
        finally
        {
            // Resets to English, which the other tests expect, even if an assertion fails.
            Sprache.Setzen("en");
        }
    }

    [Fact]
    public void Leere_Suche_zeigt_alle_Seiten_und_springt_nicht()
    {
        // Input of only spaces and a dash counts as empty and lists every page in enum order.
        Assert.Equal(Enum.GetValues<Einstellungsseite>(), Einstellungssuche.Seiten(" - "));
        Assert.Null(Einstellungssuche.Ziel(""));
        // Text that matches nothing gives no pages instead of all of them.
        Assert.Empty(Einstellungssuche.Seiten("qqqxz"));
    }

    [Fact]
    public void Kontenuebersicht_meldet_hinterlegt_fehlend_und_verweigert()
    {
        // The key preview drops the surrounding spaces and keeps only the last four characters
        // behind an ellipsis.
        var hinterlegt = KontoStatus.Aus(Ablagezustand.Vorhanden, false, Kontenuebersicht.Vorschau(" sk-or-abcdef1234 "));
        var fehlt = KontoStatus.Aus(Ablagezustand.Fehlt, true);
        var verweigert = KontoStatus.Aus(Ablagezustand.Verweigert, false, "…1234");

        Assert.Equal(new KontoStatus(KontoStatusArt.Vorschau, "…1234"), hinterlegt);
        Assert.Equal((KontoStatusArt.Fehlt, KontoTon.Leer, false), (fehlt.Art, fehlt.Ton, fehlt.Eingerichtet));
        // A refused entry still counts as set up, with a warning tone.
        Assert.Equal((KontoStatusArt.Verweigert, KontoTon.Achtung, true), (verweigert.Art, verweigert.Ton, verweigert.Eingerichtet));

        // Die Übersicht stellt eingerichtete Dienste (auch verweigerte) vor die fehlenden.
        var stand = new Dictionary<KontoDienst, KontoStatus>
        {
            [KontoDienst.OpenAi] = fehlt, [KontoDienst.Anthropic] = verweigert, [KontoDienst.Kimi] = hinterlegt,
        };
        // Anthropic and Kimi are set up and come first; OpenAi is missing and comes last.
        Assert.Equal([KontoDienst.Anthropic, KontoDienst.Kimi, KontoDienst.OpenAi],
            Kontenuebersicht.Sortiert(stand.Keys, d => stand[d].Eingerichtet));
    }
}
