using Microsoft.Win32;

namespace AICockpit.Platform;

/// <summary>
/// Startet mit Windows über den Benutzer-Zweig (Run) der Registrierdatenbank.
/// Beachtet die von Windows geführte Freigabe des Autostarts.
/// </summary>
public static class Autostart
{
    public const string Wertname = "AI-Cockpit";

    private const string RunPfad =
        @"Software\Microsoft\Windows\CurrentVersion\Run";

    private const string FreigabePfad =
        @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";

    /// <summary>Die eingetragene Befehlszeile oder <c>null</c> bei fehlendem Eintrag.</summary>
    public static string? EingetrageneBefehlszeile()
    {
        using var schluessel = Registry.CurrentUser.OpenSubKey(RunPfad, writable: false);
        return schluessel?.GetValue(Wertname) as string;
    }

    /// <summary>Gilt als gesetzt, wenn ein Eintrag vorhanden ist und der Nutzer
    /// den Start in den Windows-Einstellungen nicht unterbunden hat.</summary>
    public static bool IstAktiv()
    {
        // An empty value counts as no entry, so a blank command line never reports the autostart
        // as on.
        if (string.IsNullOrEmpty(EingetrageneBefehlszeile())) return false;
        return VomNutzerFreigegeben();
    }

    /// <summary>Schaltet den Autostart; liefert den tatsächlichen Zustand.</summary>
    public static bool Setzen(bool einschalten)
    {
        try
        {
            using var schluessel = Registry.CurrentUser.CreateSubKey(RunPfad, writable: true);
            // Without a key nothing was written; the current registry state is reported instead of
            // the requested one.
            if (schluessel is null) return IstAktiv();

            if (einschalten)
            {
                var pfad = ProgrammPfad();
                // No known process path means no usable command line, so nothing is written and
                // false is returned.
                if (pfad is null) return false;
                // The path is quoted so a path with spaces is read by Windows as one program, not
                // as program plus arguments.
                schluessel.SetValue(Wertname, $"\"{pfad}\"",
                    RegistryValueKind.String);
                // Writing Run alone is not enough if the user once disabled the entry; the
                // approval value would still block it.
                FreigabeZuruecksetzen();
            }
            else
            {
                schluessel.DeleteValue(Wertname, throwOnMissingValue: false);
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException
            or System.Security.SecurityException or IOException) { }
        // The return value is read back from the registry, so a swallowed access error yields the
        // real state, not the wish.
        return IstAktiv();
    }

    public static string? ProgrammPfad() => Environment.ProcessPath;

    /// <summary>Liest die von Windows geführte Freigabe. Unbekannt gilt als freigegeben.</summary>
    private static bool VomNutzerFreigegeben()
    {
        try
        {
            using var schluessel = Registry.CurrentUser.OpenSubKey(FreigabePfad, writable: false);
            // A missing, unreadable or empty approval value counts as approved, matching Windows
            // starting entries without one.
            if (schluessel?.GetValue(Wertname) is not byte[] bytes || bytes.Length == 0) return true;
            // Only the lowest bit of the first byte is tested; when set, the entry counts as
            // disabled by the user.
            return (bytes[0] & 0x01) == 0;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException
            or System.Security.SecurityException or IOException)
        {
            return true;
        }
    }

    /// <summary>Macht die Abweisung durch den Nutzer rückgängig, damit der Eintrag zieht.</summary>
    private static void FreigabeZuruecksetzen()
    {
        try
        {
            using var schluessel = Registry.CurrentUser.OpenSubKey(FreigabePfad, writable: true);
            // Deleting the value rather than writing a new one leaves Windows to treat the entry
            // as approved again.
            schluessel?.DeleteValue(Wertname, throwOnMissingValue: false);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException
            or System.Security.SecurityException or IOException) { }
    }
}
