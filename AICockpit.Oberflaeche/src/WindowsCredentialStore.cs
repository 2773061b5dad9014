using System.Runtime.InteropServices;
using AICockpit.Core.Abstractions;
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;

namespace AICockpit.Oberflaeche;

/// <summary>
/// Die Zugangsablage in der Windows-Anmeldeinformationsverwaltung: je Konto ein generischer
/// Eintrag „AI-Cockpit/Konto“, auf diesem Rechner für diese Benutzerkennung gehalten.
/// </summary>
public sealed class WindowsCredentialStore : ICredentialStore
{
    /// <summary>Der Dienstname vor jedem Konto im Zielnamen des Eintrags.</summary>
    private const string Dienst = "AI-Cockpit";

    /// <summary>Die größte Datenmenge, die ein generischer Eintrag hält (5 × 512 Bytes).</summary>
    internal const int Hoechstgroesse = 2560;

    private const uint CRED_TYPE_GENERIC = 1;
    private const uint CRED_PERSIST_LOCAL_MACHINE = 2;

    private const int ERROR_ACCESS_DENIED = 5;
    private const int ERROR_NOT_FOUND = 1168;
    private const int ERROR_NO_SUCH_LOGON_SESSION = 1312;

    public CredentialLookup Inspect(string account)
    {
        if (!CredRead(Ziel(account), CRED_TYPE_GENERIC, 0, out var zeiger))
        {
            return Marshal.GetLastPInvokeError() switch
            {
                ERROR_NOT_FOUND => new CredentialLookup.Missing(),
                ERROR_ACCESS_DENIED => new CredentialLookup.Denied(Ablagegruende.ZugriffVerweigert),
                ERROR_NO_SUCH_LOGON_SESSION => new CredentialLookup.Denied(Ablagegruende.KeineAnmeldesitzung),
                var code => new CredentialLookup.Denied(Ablagegruende.Win32(code)),
            };
        }
        try
        {
            var eintrag = Marshal.PtrToStructure<CREDENTIAL>(zeiger);
            var daten = new byte[eintrag.CredentialBlobSize];
            // An entry without data has a null blob pointer, so nothing is copied for it.
            if (daten.Length > 0)
            {
                Marshal.Copy(eintrag.CredentialBlob, daten, 0, daten.Length);
            }
            return new CredentialLookup.Found(daten);
        }
        finally
        {
            // The system allocated the entry; it must be released through CredFree.
            CredFree(zeiger);
        }
    }

    /// <summary>
    /// Schreibt die Daten unter dem Konto; ein vorhandener Eintrag wird ersetzt.
    /// </summary>
    /// <exception cref="ZugangsdatenZuGrossException">Die Daten sind größer als ein Eintrag fasst.</exception>
    public bool Write(byte[] data, string account)
    {
        ArgumentNullException.ThrowIfNull(data);
        if (data.Length > Hoechstgroesse)
        {
            throw new ZugangsdatenZuGrossException(data.Length);
        }
        var blob = Marshal.AllocHGlobal(Math.Max(data.Length, 1));
        try
        {
            Marshal.Copy(data, 0, blob, data.Length);
            var eintrag = new CREDENTIAL
            {
                Type = CRED_TYPE_GENERIC,
                TargetName = Ziel(account),
                CredentialBlobSize = (uint)data.Length,
                CredentialBlob = blob,
                Persist = CRED_PERSIST_LOCAL_MACHINE,
                UserName = account,
            };
            return CredWrite(ref eintrag, 0);
        }
        finally
        {
            Marshal.FreeHGlobal(blob);
        }
    }

    /// <summary>Löscht den Eintrag des Kontos; <see langword="false"/>, wenn keiner gelöscht wurde.</summary>
    public bool Delete(string account)
        => CredDelete(Ziel(account), CRED_TYPE_GENERIC, 0);

    private static string Ziel(string account) => Dienst + "/" + account;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CREDENTIAL
    {
        public uint Flags;
        public uint Type;
        public string? TargetName;
        public string? Comment;
        public FILETIME LastWritten;
        public uint CredentialBlobSize;
        public IntPtr CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public IntPtr Attributes;
        public string? TargetAlias;
        public string? UserName;
    }

    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, uint type, uint flags, out IntPtr credential);

    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref CREDENTIAL credential, uint flags);

    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string target, uint type, uint flags);

    [DllImport("advapi32.dll", SetLastError = false)]
    private static extern void CredFree(IntPtr buffer);
}

/// <summary>
/// Die Zugangsdaten sind größer, als ein Eintrag der Anmeldeinformationsverwaltung fasst.
/// </summary>
public sealed class ZugangsdatenZuGrossException : Exception
{
    public ZugangsdatenZuGrossException(int groesse)
        : base("Zugangsdaten: " + groesse + " Bytes, ein Eintrag fasst höchstens "
            + WindowsCredentialStore.Hoechstgroesse + " Bytes.")
    {
    }
}
