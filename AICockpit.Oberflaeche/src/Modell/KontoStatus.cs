/*
 * Turns an account's storage state and problem flag into a status kind with an optional key
 * preview. From that kind it derives whether the account counts as configured and which tone to
 * show it in.
 */
using AICockpit.Core;

namespace AICockpit.Oberflaeche.Modell;

public sealed record KontoStatus(KontoStatusArt Art, string? Vorschau = null)
{
    public bool Eingerichtet => Art is not KontoStatusArt.Fehlt;

    public KontoTon Ton => Art switch
    {
        KontoStatusArt.Aktiv or KontoStatusArt.Vorschau => KontoTon.Gut,
        KontoStatusArt.Fehlt => KontoTon.Leer,
        _ => KontoTon.Achtung,
    };

    /// <summary>
    /// A problem or unreadable store yields Abgelaufen for login-based accounts and Fehler
    /// otherwise. Without a problem, a non-empty preview wins over plain Aktiv.
    /// </summary>
    public static KontoStatus Aus(Ablagezustand ablage, bool problem, string? vorschau = null, bool istAnmeldung = false) => ablage switch
    {
        Ablagezustand.Fehlt => new KontoStatus(KontoStatusArt.Fehlt),

        Ablagezustand.Verweigert => new KontoStatus(KontoStatusArt.Verweigert),

        Ablagezustand.Unlesbar => new KontoStatus(istAnmeldung ? KontoStatusArt.Abgelaufen : KontoStatusArt.Fehler),

        _ => problem ? new KontoStatus(istAnmeldung ? KontoStatusArt.Abgelaufen : KontoStatusArt.Fehler)
            : !string.IsNullOrEmpty(vorschau) ? new KontoStatus(KontoStatusArt.Vorschau, vorschau)
            : new KontoStatus(KontoStatusArt.Aktiv),
    };
}
