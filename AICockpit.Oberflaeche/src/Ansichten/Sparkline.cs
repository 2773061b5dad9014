using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace AICockpit.Oberflaeche.Ansichten;

/// <summary>
/// Der Verlaufsstreifen eines Verbrauchsfensters: die jüngsten Stichproben als schmale,
/// reine Linie ohne Achsen oder Gitter.
/// </summary>
public sealed class Sparkline : FrameworkElement
{
    /// <summary>Die Stichproben, alt nach jüngste.</summary>
    public static readonly DependencyProperty WerteProperty = DependencyProperty.Register(
        nameof(Werte), typeof(IReadOnlyList<double>), typeof(Sparkline),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>Die Linienfarbe.</summary>
    public static readonly DependencyProperty LinieProperty = DependencyProperty.Register(
        nameof(Linie), typeof(Brush), typeof(Sparkline),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// <c>true</c>: feste Skala 0-100 für Prozentwerte; <c>false</c>: Skala aus der Spanne des Verlaufs selbst.
    /// </summary>
    public static readonly DependencyProperty FesteSkalaProperty = DependencyProperty.Register(
        nameof(FesteSkala), typeof(bool), typeof(Sparkline),
        new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>Die Stichproben, alt nach jüngste; gezeichnet wird, sobald mindestens zwei da sind.</summary>
    public IReadOnlyList<double>? Werte
    {
        get => (IReadOnlyList<double>?)GetValue(WerteProperty);
        set => SetValue(WerteProperty, value);
    }

    /// <summary>Die Linienfarbe; liegt sie nicht vor, malt dieser Streifen nichts.</summary>
    public Brush? Linie
    {
        get => (Brush?)GetValue(LinieProperty);
        set => SetValue(LinieProperty, value);
    }

    /// <summary>
    /// <c>true</c>: Skala <c>0-100</c> für Prozentwerte; <c>false</c>: Skala aus der Spanne des Verlaufs.
    /// </summary>
    public bool FesteSkala
    {
        get => (bool)GetValue(FesteSkalaProperty);
        set => SetValue(FesteSkalaProperty, value);
    }

    protected override void OnRender(DrawingContext zeichnung)
    {
        base.OnRender(zeichnung);
        // With fewer than two samples or no brush there is no line to draw.
        if (Werte is not { Count: >= 2 } werte || Linie is not { } linie)
        {
            return;
        }
        var breite = ActualWidth;
        var hoehe = ActualHeight;
        // A size of one DIP or less leaves no room for the stroke.
        if (breite <= 1 || hoehe <= 1)
        {
            return;
        }
        // Together, the 0.75 offset and the 1.5 subtracted from the height keep the 1.5-wide
        // stroke fully inside the element.
        const double oben = 0.75; // halbe Strichbreite, damit die Linie nicht abgeschnitten wird
        var nutzhoehe = Math.Max(1, hoehe - 1.5); // Höhe abzüglich der Strichbreite
        var stift = new Pen(linie, 1.5) { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        // The Pen is frozen because it is not changed after OnRender, and frozen Freezables cost
        // less to render.
        stift.Freeze();

        var (min, spanne) = Bezugsgroessen(werte);
        var figur = new PathFigure { IsClosed = false, IsFilled = false };
        // Samples are spread evenly over the full width. Five samples on 100 DIP are 25 apart,
        // with the first at 0 and the last at 100.
        var schritt = breite / (werte.Count - 1);
        for (var i = 0; i < werte.Count; i++)
        {
            // Values outside the scale are pinned to the edge. On the fixed scale, 120 draws at
            // the top and -5 at the bottom.
            var anteil = Math.Clamp((werte[i] - min) / spanne, 0d, 1d);
            // Y grows downward, so a fraction of 1 lands at the top line and 0 at the bottom.
            var punkt = new Point(i * schritt, oben + (1 - anteil) * nutzhoehe);
            if (i == 0)
            {
                figur.StartPoint = punkt;
            }
            else
            {
                figur.Segments.Add(new LineSegment(punkt, true));
            }
        }
        var geometrie = new PathGeometry();
        geometrie.Figures.Add(figur);
        geometrie.Freeze();
        zeichnung.DrawGeometry(null, stift, geometrie);
    }

    /// <summary>
    /// Grundwert und Spanne der Skala: fest 0..100 bei <see cref="FesteSkala"/>, sonst die Spanne der
    /// endlichen Werte mit je zehn Prozent Luft oben und unten. Ein flacher Verlauf liegt in der Mitte.
    /// </summary>
    private (double Grund, double Spanne) Bezugsgroessen(IReadOnlyList<double> werte)
    {
        if (FesteSkala)
        {
            return (0, 100);
        }
        var min = double.MaxValue;
        var max = double.MinValue;
        foreach (var wert in werte)
        {
            // Infinite and NaN samples do not widen the scale.
            if (!double.IsFinite(wert))
            {
                continue;
            }
            if (wert < min)
            {
                min = wert;
            }
            if (wert > max)
            {
                max = wert;
            }
        }
        // min above max means no sample was finite, so a unit scale from 0 is used.
        if (min > max)
        {
            return (0, 1);
        }
        var spanne = max - min;
        if (spanne <= double.Epsilon)
        {
            // A base of min-0.5 with a span of 1 maps every value at min to 0.5.
            return (min - 0.5, 1); // Flacher Verlauf: die Linie liegt in der Mitte.
        }
        var luft = spanne * 0.1;
        // Zehn Prozent Luft je Seite, damit die Linie nicht am Rand klebt.
        return (min - luft, spanne + luft * 2);
    }

    protected override Size MeasureOverride(Size verfuegbar)
    {
        // An unbounded width yields 0, so the line only takes the width its container gives it.
        var breite = double.IsInfinity(verfuegbar.Width) ? 0 : verfuegbar.Width;
        // Ohne Höhenvorgabe gilt die gesetzte Höhe.
        var hoehe = double.IsInfinity(verfuegbar.Height) ? Height : verfuegbar.Height;
        if (double.IsNaN(hoehe))
        {
            hoehe = 0;
        }
        return new Size(breite, hoehe);
    }

    public override string ToString()
        => string.Create(CultureInfo.InvariantCulture, $"Sparkline({Werte?.Count ?? 0})");
}
