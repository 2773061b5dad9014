/*
 * Exception for the usage archive whose Fehlerart separates an update that is already running from
 * a file that could not be written.
 */
namespace AICockpit.Core.Verbrauch;

public sealed class VerbrauchsArchivFehler : Exception
{
    public enum Art { LaeuftSchon, Schreiben }

    public VerbrauchsArchivFehler() : this(Art.Schreiben, "", null) { }
    public string Datei { get; } = "";
    public VerbrauchsArchivFehler(string message) : base(message) { Fehlerart = Art.Schreiben; }
    public VerbrauchsArchivFehler(string message, Exception inner) : base(message, inner) { Fehlerart = Art.Schreiben; }

    /// <summary>
    /// LaeuftSchon leaves the file name out of the message but still stores it in Datei; the
    /// message-only constructors imply Schreiben with an empty Datei.
    /// </summary>
    public VerbrauchsArchivFehler(Art art, string datei = "", Exception? inner = null)
        : base(art == Art.LaeuftSchon
            ? "Verbrauchsarchiv: Aktualisierung läuft schon."
            : "Verbrauchsarchiv: " + datei + " nicht schreibbar.", inner)
    {
        Fehlerart = art;
        Datei = datei;
    }

    public Art Fehlerart { get; }
}
