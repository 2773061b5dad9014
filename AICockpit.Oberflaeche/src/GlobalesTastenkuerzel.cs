using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace AICockpit.Oberflaeche;

/// <summary>
/// Das systemweite Tastenkürzel Strg+Alt+Umschalt+Buchstabe: angemeldet mit <c>RegisterHotKey</c>
/// an einem reinen Nachrichtenfenster, das die Meldung <c>WM_HOTKEY</c> empfängt.
/// </summary>
internal sealed class GlobalesTastenkuerzel : IDisposable
{
    private const int WM_HOTKEY = 0x0312;
    private const uint MOD_ALT = 0x0001;
    private const uint MOD_CONTROL = 0x0002;
    private const uint MOD_SHIFT = 0x0004;
    private const uint MOD_NOREPEAT = 0x4000;

    /// <summary>Die Kennung des Kürzels in diesem Programm (0 bis 0xBFFF).</summary>
    private const int Kennung = 1;

    /// <summary>Der Elternteil, der ein Fenster zum reinen Nachrichtenfenster macht.</summary>
    private static readonly IntPtr HWND_MESSAGE = new(-3);

    private readonly HwndSource _fenster;
    private bool _angemeldet;

    public GlobalesTastenkuerzel()
    {
        // A message-only window is never shown and receives no broadcasts, only WM_HOTKEY here.
        _fenster = new HwndSource(new HwndSourceParameters("AI-Cockpit Tastenkuerzel")
        {
            ParentWindow = HWND_MESSAGE,
            WindowStyle = 0,
        });
        _fenster.AddHook(Nachricht);
    }

    /// <summary>Das Kürzel wurde gedrückt.</summary>
    public event EventHandler? Ausgeloest;

    /// <summary>
    /// Meldet Strg+Alt+Umschalt+<paramref name="buchstabe"/> an; ein zuvor angemeldetes Kürzel wird
    /// ersetzt. Belegt ein anderes Programm die Kombination schon, bleibt es ohne Kürzel.
    /// </summary>
    public void Registrieren(char buchstabe)
    {
        Abmelden();
        // For A–Z and 0–9 the virtual key code is the upper-case character itself.
        var taste = (uint)char.ToUpperInvariant(buchstabe);
        _angemeldet = RegisterHotKey(_fenster.Handle, Kennung, MOD_CONTROL | MOD_ALT | MOD_SHIFT | MOD_NOREPEAT, taste);
    }

    /// <summary>Gibt das Kürzel frei.</summary>
    public void Abmelden()
    {
        if (_angemeldet)
        {
            UnregisterHotKey(_fenster.Handle, Kennung);
            _angemeldet = false;
        }
    }

    public void Dispose()
    {
        Abmelden();
        _fenster.RemoveHook(Nachricht);
        _fenster.Dispose();
    }

    private IntPtr Nachricht(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WM_HOTKEY && wParam.ToInt32() == Kennung)
        {
            handled = true;
            Ausgeloest?.Invoke(this, EventArgs.Empty);
        }
        return IntPtr.Zero;
    }

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
}
