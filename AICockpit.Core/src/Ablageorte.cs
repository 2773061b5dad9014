using System;
using System.IO;
using System.Linq;

namespace AICockpit.Core;

/// <summary>
/// Wo die Anwendung ihre Ablagen hat, und die Mitnahme der Ablagen aus dem Ordner des
/// alten Anwendungsnamens.
/// </summary>
public static class Ablageorte
{
    /// <summary>Der Ordner unter dem alten Namen der Anwendung.</summary>
    public const string AltOrdner = "AI Dock";

    /// <summary>Der Verlauf in der alten Heimat.</summary>
    internal const string AltVerlauf = "Verlauf";

    /// <summary>Der Verbrauch in der alten Heimat.</summary>
    internal const string AltVerbrauch = "Verbrauch";

    /// <summary>Der Wurzelordner der <c>SpecialFolder.ApplicationData</c> dieses Profils.</summary>
    public static string AppDataWurzel =>
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

    /// <summary>Der Ordnername der neuen Heimat.</summary>
    public const string AnwendungsOrdner = "AI-Cockpit";

    /// <summary>
    /// Der Ordnername unter <see cref="AnwendungsOrdner"/> für den Verlauf.
    /// </summary>
    public const string VerlaufUnterordner = "history";

    /// <summary>
    /// Der Ordnername unter <see cref="AnwendungsOrdner"/> für den Verbrauch.
    /// </summary>
    public const string VerbrauchUnterordner = "verbrauch";

    /// <summary>
    /// Der Pfad der neuen Heimat.
    /// </summary>
    public static string AnwendungsPfad(string? appDataWurzel = null)
        => Path.Combine(appDataWurzel ?? AppDataWurzel, AnwendungsOrdner);

    /// <summary>Der Verlauf in der neuen Heimat.</summary>
    public static string Verlauf(string? appDataWurzel = null)
        => Path.Combine(AnwendungsPfad(appDataWurzel), VerlaufUnterordner);

    /// <summary>Der Verbrauch in der neuen Heimat.</summary>
    public static string Verbrauch(string? appDataWurzel = null)
        => Path.Combine(AnwendungsPfad(appDataWurzel), VerbrauchUnterordner);

    /// <summary>Der Ausgang einer Mitnahme in die neue Heimat, je Ablage.</summary>
    public enum Umzug
    {
        /// <summary>In der alten Heimat ist nichts zu nehmen.</summary>
        NichtsDa,
        /// <summary>Die Ablage ist mitgenommen.</summary>
        Umgezogen,
        /// <summary>Die neue Heimat hat schon eine Ablage mit Inhalt; sie bleibt, die
        /// alte bleibt an ihrer Stelle.</summary>
        ZielBelegt,
        /// <summary>Vorhanden, aber nicht zu nehmen (gesperrt, keine Rechte): bleibt an
        /// der alten Stelle.</summary>
        Gescheitert,
    }

    /// <summary>
    /// Legt Verlauf und Verbrauch aus der alten Heimat in die neue. Vorhandene Zieldaten
    /// gewinnen, die Quelle bleibt dann stehen. Ein danach leerer alter Ordner wird
    /// entfernt.
    /// </summary>
    public static (Umzug Verlauf, Umzug Verbrauch) AltablageUmziehen(string? appDataWurzel = null)
    {
        // The same root is used for the source and the target, so both resolve under one profile
        // folder.
        string wurzel = appDataWurzel ?? AppDataWurzel;
        string alt = Path.Combine(wurzel, AltOrdner);

        // Both stores are handled on their own, so a failure or an occupied target for one does
        // not stop the other.
        Umzug verlauf = OrdnerUmziehen(Path.Combine(alt, AltVerlauf), Verlauf(wurzel));
        Umzug verbrauch = OrdnerUmziehen(Path.Combine(alt, AltVerbrauch), Verbrauch(wurzel));

        // Ein nach der Mitnahme leerer alter Ordner fällt still weg. Ein Ordner mit
        // übrigen Einträgen bleibt stehen.
        try
        {
            // Any leftover entry, including a store that could not be moved, keeps the old folder.
            // A lock or missing rights here is ignored and does not change the result.
            if (Directory.Exists(alt) && !Directory.EnumerateFileSystemEntries(alt).Any())
            {
                Directory.Delete(alt);
            }
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException)
        {
        }

        return (verlauf, verbrauch);
    }

    /// <summary>Ein Ordner als Ganzes: verschoben, wenn der Zielort frei ist; ein leerer
    /// Zielordner wird vorher entfernt. Niemals überschrieben.</summary>
    internal static Umzug OrdnerUmziehen(string quelle, string ziel)
    {
        try
        {
            if (!Directory.Exists(quelle))
            {
                return Umzug.NichtsDa;
            }

            if (Directory.Exists(ziel))
            {
                // A target with any entry wins. The source is left untouched and nothing is
                // merged.
                if (Directory.EnumerateFileSystemEntries(ziel).Any())
                {
                    return Umzug.ZielBelegt;
                }

                // Directory.Move fails when the destination exists, so the empty target has to go
                // first. If the move then fails, this folder stays deleted.
                Directory.Delete(ziel);
            }

            string? elternordner = Path.GetDirectoryName(ziel);
            if (elternordner is { Length: > 0 })
            {
                // Directory.Move needs the destination's parent to exist. On a fresh install the
                // new application folder may not exist yet.
                Directory.CreateDirectory(elternordner);
            }

            Directory.Move(quelle, ziel);
            return Umzug.Umgezogen;
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException)
        {
            return Umzug.Gescheitert;
        }
    }
}
