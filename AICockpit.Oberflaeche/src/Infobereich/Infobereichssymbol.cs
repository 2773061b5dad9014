using System.Runtime.InteropServices;
using AICockpit.Core;
using AICockpit.Oberflaeche.Modell;
using Forms = System.Windows.Forms;
using Zeichnung = System.Drawing;

namespace AICockpit.Oberflaeche.Infobereich;

/// <summary>
/// Das Symbol im Infobereich: ein zur Laufzeit gezeichneter Ring mit dem gewählten Limit,
/// Marken für Störung und neue Fassung, die Kurzinfo, das Kontextmenü und die Sprechblasen
/// der Hinweise. Ein Linksklick öffnet das Panel.
/// </summary>
internal sealed class Infobereichssymbol : IMelder, IDisposable
{
    private readonly Forms.NotifyIcon _symbol;
    private readonly Forms.ContextMenuStrip _menue;
    private readonly Forms.ToolStripMenuItem _fassungspunkt;

    private IntPtr _griff;
    private double? _prozent;
    private double _warn;
    private double _kritisch;
    private Stoerungsstufe _stufe;
    private ProzentAnzeige _anzeige;
    private Fassung? _fassung;

    public Infobereichssymbol()
    {
        _fassungspunkt = Punkt(Texte.MenueNeueFassung, () => FassungGewuenscht);
        // The version entry stays hidden until a new version is offered.
        _fassungspunkt.Visible = false;
        _menue = new Forms.ContextMenuStrip();
        _menue.Items.AddRange(
        [
            Punkt(Texte.MenuePanel, () => PanelGewuenscht),
            Punkt(Texte.MenueAktualisieren, () => AktualisierenGewuenscht),
            Punkt(Texte.MenueVerbrauch, () => VerbrauchGewuenscht),
            Punkt(Texte.MenueEinstellungen, () => EinstellungenGewuenscht),
            _fassungspunkt,
            new Forms.ToolStripSeparator(),
            Punkt(Texte.MenueBeenden, () => BeendenGewuenscht),
        ]);
        _symbol = new Forms.NotifyIcon
        {
            ContextMenuStrip = _menue,
            Text = Texte.AppName,
        };
        _symbol.MouseClick += (_, e) =>
        {
            // The right button opens the context menu by itself.
            if (e.Button == Forms.MouseButtons.Left)
            {
                PanelGewuenscht?.Invoke(this, EventArgs.Empty);
            }
        };
        Zeichnen();
    }

    public event EventHandler? PanelGewuenscht;

    public event EventHandler? AktualisierenGewuenscht;

    public event EventHandler? EinstellungenGewuenscht;

    public event EventHandler? BeendenGewuenscht;

    public event EventHandler? FassungGewuenscht;

    public event EventHandler? VerbrauchGewuenscht;

    /// <summary>Zeigt das Symbol im Infobereich.</summary>
    public void Anmelden() => _symbol.Visible = true;

    /// <summary>
    /// Setzt den Ring: <paramref name="prozent"/> ist die verbrauchte Quote (null: ohne Wert),
    /// gefärbt nach den Schwellen, gefüllt nach der gewählten Anzeige.
    /// </summary>
    public void RingSetzen(double? prozent, double warn, double kritisch, Stoerungsstufe stufe, ProzentAnzeige anzeige)
    {
        _prozent = prozent;
        _warn = warn;
        _kritisch = kritisch;
        _stufe = stufe;
        _anzeige = anzeige;
        Zeichnen();
    }

    /// <summary>Setzt die Kurzinfo über dem Symbol (höchstens 127 Zeichen).</summary>
    public void KurzinfoSetzen(string text)
    {
        // NotifyIcon throws above 127 characters.
        _symbol.Text = text.Length > 127 ? text[..127] : text;
    }

    /// <summary>Zeigt oder löscht die angebotene neue Fassung an Symbol und Menü.</summary>
    public void NeueFassungSetzen(Fassung? fassung)
    {
        _fassung = fassung;
        _fassungspunkt.Visible = fassung is not null;
        Zeichnen();
    }

    /// <summary>Zeigt einen Hinweis als Sprechblase am Symbol.</summary>
    public void Melden(string titel, string text, bool dringend) =>
        _symbol.ShowBalloonTip(10000, titel, text, dringend ? Forms.ToolTipIcon.Warning : Forms.ToolTipIcon.Info);

    public void Dispose()
    {
        _symbol.Visible = false;
        _symbol.Icon?.Dispose();
        _symbol.Dispose();
        _menue.Dispose();
        if (_griff != IntPtr.Zero)
        {
            DestroyIcon(_griff);
            _griff = IntPtr.Zero;
        }
    }

    private Forms.ToolStripMenuItem Punkt(string text, Func<EventHandler?> ereignis) =>
        new(text, null, (_, _) => ereignis()?.Invoke(this, EventArgs.Empty));

    /// <summary>
    /// Zeichnet das Symbol neu: die Spur, den Bogen der Anzeige und die Marken, und ersetzt das
    /// bisherige Symbol samt seinem Griff.
    /// </summary>
    private void Zeichnen()
    {
        // The small icon size already carries the display scaling of this DPI-aware process.
        var kante = Math.Max(16, Forms.SystemInformation.SmallIconSize.Width);
        var staerke = kante / 6f;
        var rand = staerke / 2 + 0.5f;
        var kreis = new Zeichnung.RectangleF(rand, rand, kante - 2 * rand, kante - 2 * rand);
        using var bild = new Zeichnung.Bitmap(kante, kante, Zeichnung.Imaging.PixelFormat.Format32bppArgb);
        using (var flaeche = Zeichnung.Graphics.FromImage(bild))
        {
            flaeche.SmoothingMode = Zeichnung.Drawing2D.SmoothingMode.AntiAlias;
            flaeche.Clear(Zeichnung.Color.Transparent);
            using (var spur = new Zeichnung.Pen(Farbe("faint"), staerke))
            {
                flaeche.DrawEllipse(spur, kreis);
            }
            if (_prozent is { } prozent)
            {
                var fuellung = _anzeige.Fuellung(prozent);
                if (fuellung > 0)
                {
                    // The colour follows the used share even when the ring shows what is left.
                    var schluessel = prozent >= _kritisch ? "red" : prozent >= _warn ? "orange" : "accent";
                    using var bogen = new Zeichnung.Pen(Farbe(schluessel), staerke);
                    // The arc starts at the top and runs clockwise.
                    flaeche.DrawArc(bogen, kreis, -90f, (float)(360 * fuellung));
                }
            }
            var marke = kante * 0.4f;
            if (_stufe != Stoerungsstufe.Keine)
            {
                // The outage mark sits bottom right: orange for an outage, red when critical.
                Marke(flaeche, kante - marke, kante - marke, marke, _stufe == Stoerungsstufe.Kritisch ? "red" : "orange");
            }
            if (_fassung is not null)
            {
                Marke(flaeche, kante - marke, 0, marke, "green");
            }
        }
        var griff = bild.GetHicon();
        var altesSymbol = _symbol.Icon;
        var alterGriff = _griff;
        _symbol.Icon = Zeichnung.Icon.FromHandle(griff);
        _griff = griff;
        // Icon.FromHandle does not own the handle, so the old one is freed here after the swap.
        altesSymbol?.Dispose();
        if (alterGriff != IntPtr.Zero)
        {
            DestroyIcon(alterGriff);
        }
    }

    private static void Marke(Zeichnung.Graphics flaeche, float x, float y, float groesse, string schluessel)
    {
        using var pinsel = new Zeichnung.SolidBrush(Farbe(schluessel));
        flaeche.FillEllipse(pinsel, x, y, groesse, groesse);
    }

    /// <summary>Die Farbe aus der aktuellen Farbtafel des Programms, damit der Ring dem Erscheinungsbild folgt.</summary>
    private static Zeichnung.Color Farbe(string schluessel)
    {
        if (System.Windows.Application.Current?.TryFindResource(schluessel) is System.Windows.Media.SolidColorBrush pinsel)
        {
            var farbe = pinsel.Color;
            return Zeichnung.Color.FromArgb(farbe.A, farbe.R, farbe.G, farbe.B);
        }
        // Before the palette is loaded the ring is drawn in grey.
        return Zeichnung.Color.Gray;
    }

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DestroyIcon(IntPtr hIcon);
}
