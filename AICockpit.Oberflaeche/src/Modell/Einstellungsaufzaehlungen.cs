using AICockpit.Platform;

namespace AICockpit.Oberflaeche.Modell;

/// Welche Seite im Arbeitsbereich des Fensters steht.
public enum Einstellungsseite
{
    Konten,
    Anzeige,
    Aktualisierung,
    Hinweise,
    Sitzungen,
    Codex,
    Sonstiges,
    Diagnose,
    Ueber,
}

/// Welcher Teil der Einstellungen übernommen wird.
public enum Einstellungsbereich
{
    Takte,
    Anzeige,
    Erscheinungsbild,
    Hinweise,
    Sitzungen,
    Codex,
    Tastenkuerzel,
    Verlauf,
    Demo,
    Zuruecksetzen,
    Sonstiges,
}

/// Ein Dienst in der Kontenliste des Fensters.
public enum KontoDienst
{
    /// <summary>
    /// Claude and Claude2 are separate entries in the account list.
    /// </summary>
    Claude,
    Claude2,
    ChatGpt,
    OpenAi,
    Anthropic,
    Kimi,
    OpenRouter,
    Xai,
    Copilot,
    DeepSeek,
}

/// Was das Kontenfenster zu einem Dienst sagt: Abo-Takt oder Zugangsschlüssel.
public enum KontoGruppe
{
    /// <summary>
    /// Subscription services show a plan cycle, while the others show an access key.
    /// </summary>
    Abo,
    Schluessel,
}

/// Der Zustand eines Taktes im Kontenfenster.
public enum KontoStatusArt
{
    Aktiv,
    Vorschau,
    Abgelaufen,
    Fehler,
    Verweigert,
    Fehlt,
}

/// Der Farbton eines Kontoaufdrucks; das Fenster bildet ihn auf seine Farben ab.
public enum KontoTon
{
    Gut,
    Achtung,
    Leer,
}

/// Ein Zustand einer Ablage.
public enum Ablagezustand
{
    /// Es gibt nichts zu holen.
    Fehlt,

    /// Es ist da und lässt sich holen.
    Vorhanden,

    /// Der Zugriff ist verweigert.
    Verweigert,

    /// Es ist da, lässt sich aber nicht lesen.
    Unlesbar,
}
