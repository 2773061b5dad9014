using System.Text;

namespace AICockpit.Core.Verbrauch;

/// <summary>
/// Stabiler 64-Bit-FNV-1a-Hash. Er muss auf allen Betriebssystemen und
/// .NET-Versionen gleich bleiben; deshalb nicht der Laufzeit-Hash von string.
/// </summary>
internal static class Fnv64
{
    public static ulong Hash(string text) => Hash(Encoding.UTF8.GetBytes(text));

    public static ulong Hash(ReadOnlySpan<byte> bytes)
    {
        // The FNV-1a 64-bit offset basis. Changing it changes every stored hash.
        ulong hash = 14_695_981_039_346_656_037UL;
        foreach (byte b in bytes)
        {
            // XOR comes before the multiply, as FNV-1a requires. The multiply by the FNV prime is
            // expected to wrap modulo 2^64.
            hash = (hash ^ b) * 1_099_511_628_211UL;
        }

        return hash;
    }

    /// <summary>
    /// Lowercase hex without zero padding, so 255 becomes "ff". The string length varies with the
    /// value.
    /// </summary>
    public static string Hex(ulong wert) => wert.ToString("x", System.Globalization.CultureInfo.InvariantCulture);
}
