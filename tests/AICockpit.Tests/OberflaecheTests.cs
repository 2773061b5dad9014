using AICockpit.Core;
using AICockpit.Oberflaeche;
using AICockpit.Oberflaeche.Modell;
using AICockpit.Platform;

namespace AICockpit.Tests;

// Die Sprache ist ein gemeinsamer Zustand: Tests, die sie umstellen, laufen nicht nebeneinander.
[Collection("Sprache")]
public sealed class OberflaecheTests
{
    [Fact]
    public void Sprache_stellt_Texte_und_Saetze_des_Kerns_um()
    {
        var fehler = ProviderError.Unavailable(CoreTexte.CodexProgrammNichtGefundenSatz("/opt/codex"));
        try
        {
            Sprache.Setzen("de");
            Assert.Equal("Abmelden", Texte.Abmelden);
            // Deutsch ist der Satz des Kerns selbst.
            Assert.Equal(fehler.Satz!.Text, Texte.Fehlertext(fehler));

            Sprache.Setzen("en");
            Assert.Equal("Sign out", Texte.Abmelden);
            var englisch = Texte.Fehlertext(fehler);
            Assert.NotEqual(fehler.Satz!.Text, englisch);
            Assert.Contains("/opt/codex", englisch);
        }
        finally
        {
            Sprache.Setzen("en");
        }
    }

    [Theory]
    [InlineData("verbraucht", 63.4)]
    // Der verbleibende Anteil wird aus der gerundeten Quote gebildet: 100 − 63 = 37.
    [InlineData("verbleibend", 37)]
    public void Limitzeilen_folgen_der_Prozentanzeige(string anzeige, double prozent)
    {
        var einstellungen = new Einstellungen { ProzentAnzeige = anzeige, ZeigeZeitmarke = true };
        using var karte = new ClaudeModell(new InMemoryCredentialStore(), einstellungen);
        karte.DemowerteZeigen();

        var fuenf = karte.Zeilen[0];
        Assert.Equal(prozent, fuenf.Prozent, 3);
        // Die Farbe richtet sich nach dem Verbrauch, nicht nach der Anzeige: 63,4 % liegen unter der Warnschwelle.
        Assert.Equal("accent", fuenf.Farbschluessel);
        // 63,4 % nach 169 von 300 Minuten: im Tempo voll, bevor das Fenster zurückgesetzt wird.
        Assert.NotNull(fuenf.Tempo?.VollUm);
        Assert.True(fuenf.HochrechnungWarnt);
        Assert.NotNull(fuenf.Hochrechnung);
    }
}
