using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace AICockpit.Core.Abstractions;

/// <summary>
/// Ergebnis eines Versuchs, einen Zugang auszulesen. Eine abgelehnte Abfrage muss sich von
/// „es gibt keinen Zugang" unterscheiden, sonst bleibt unklar, ob die Anmeldung fehlt oder die
/// Berechtigung dazu.
/// </summary>
public abstract record CredentialLookup
{
    /// <summary>
    /// The private constructor means only the three nested records can derive, so a match over
    /// Found, Missing and Denied covers every case.
    /// </summary>
    private CredentialLookup() { }

    public sealed record Found(byte[] Data) : CredentialLookup;

    public sealed record Missing : CredentialLookup;

    /// <summary>
    /// Die Abfrage war erreichbar, die Berechtigung dazu nicht vorhanden.
    /// </summary>
    public sealed record Denied(string Reason) : CredentialLookup;
}

/// <summary>Ablage, aus der Zugänge gelesen, geschrieben und gelöscht werden.</summary>
public interface ICredentialStore
{
    CredentialLookup Inspect(string account);

    bool Write(byte[] data, string account);

    bool Delete(string account);
}

public static class Ablagegruende
{
    public const string ZugriffVerweigert = "access-denied";
    public const string KeineAnmeldesitzung = "no-logon-session";

    public const string Win32Vorsilbe = "win32-";

    /// <summary>
    /// Invariant culture keeps the code free of locale separators, so 5 always becomes "win32-5".
    /// </summary>
    public static string Win32(int fehlercode)
        => Win32Vorsilbe + fehlercode.ToString(CultureInfo.InvariantCulture);
}
