/*
 * Draws a sparkline of Degerler, stretched to fill the element, as a 2 px line over a
 * gradient-filled area. It subscribes to the static TemaDegisti event only while loaded, so it
 * repaints on theme changes. The static event stops holding a reference to it after unload.
 * Setting Degerler also triggers a repaint.
 */
using System.Windows;
using System.Windows.Media;

namespace ALMERO.Arayuz;

/// <summary>
/// Küçük-çizgi (sparkline) grafiği — trendi tek bakışta.
/// </summary>
public sealed class Kivilcim : FrameworkElement
{
    private IReadOnlyList<double> _degerler = Array.Empty<double>();

    /// <summary>Çizgi rengi — tema renk anahtarı (varsayılan: Chart1Color).</summary>
    public string Renk { get; set; } = "Chart1Color";

    public Kivilcim()
    {
        Loaded += (_, _) => TemaYoneticisi.TemaDegisti += Yenile;
        Unloaded += (_, _) => TemaYoneticisi.TemaDegisti -= Yenile;
    }
    private void Yenile(object? sender, EventArgs e) => InvalidateVisual();

    public IReadOnlyList<double> Degerler
    {
        get => _degerler;
        // A null value is stored as an empty list, so OnRender never sees null.
        set { _degerler = value ?? Array.Empty<double>(); InvalidateVisual(); }
    }

    protected override void OnRender(DrawingContext dc)
    {
        // A line needs two points, and the step below divides by Count - 1.
        if (_degerler.Count < 2 || ActualWidth <= 0 || ActualHeight <= 0) return;
        var enUst = _degerler.Max();
        var enKucuk = _degerler.Min();
        // The floor avoids division by zero when all values are equal. In that case every point
        // sits on the bottom line.
        var aralik = Math.Max(1e-9, enUst - enKucuk);
        var adim = ActualWidth / (_degerler.Count - 1);

        // The minimum maps to y = height - 2 and the maximum to y = 2, with y running down. With a
        // height of 30 and values from 0 to 10, the value 5 lands at y = 15.
        Point P(int i) => new(i * adim, ActualHeight - 2 - (ActualHeight - 4) * (_degerler[i] - enKucuk) / aralik);

        var renk = TemaYoneticisi.Renk(Renk, Colors.SteelBlue);
        var cizgi = new StreamGeometry();
        var alan = new StreamGeometry();
        using (var ctx = cizgi.Open())
        using (var alanCtx = alan.Open())
        {
            ctx.BeginFigure(P(0), isFilled: false, isClosed: false);
            // The fill shape runs from the bottom-left corner up to the first point, along every
            // point, down to the bottom-right corner, and then closes.
            alanCtx.BeginFigure(new Point(0, ActualHeight), isFilled: true, isClosed: true);
            alanCtx.LineTo(P(0), isStroked: false, isSmoothJoin: false);
            for (var i = 1; i < _degerler.Count; i++)
            {
                ctx.LineTo(P(i), isStroked: true, isSmoothJoin: true);
                alanCtx.LineTo(P(i), isStroked: false, isSmoothJoin: false);
            }
            alanCtx.LineTo(new Point(ActualWidth, ActualHeight), isStroked: false, isSmoothJoin: false);
        }

        // The 90° gradient runs from top to bottom, fading from alpha 70 to fully transparent.
        dc.DrawGeometry(new LinearGradientBrush(Color.FromArgb(70, renk.R, renk.G, renk.B),
                                                 Color.FromArgb(0, renk.R, renk.G, renk.B), 90), null, alan);
        dc.DrawGeometry(null, new Pen(new SolidColorBrush(renk), 2) { LineJoin = PenLineJoin.Round }, cizgi);
    }
}
