using System.Diagnostics;

namespace AICockpit.Oberflaeche;

/// <summary>Öffnet eine Adresse im Standardbrowser.</summary>
public static class UrlOeffner
{
    /// <summary>Übergibt die Adresse der Shell, die sie dem Standardbrowser reicht.</summary>
    public static void Oeffnen(Uri adresse)
    {
        ArgumentNullException.ThrowIfNull(adresse);
        // Without UseShellExecute the address would be taken as a program name and fail to start.
        using var _ = Process.Start(new ProcessStartInfo(adresse.AbsoluteUri) { UseShellExecute = true });
    }
}
