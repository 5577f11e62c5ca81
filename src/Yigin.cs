/*
 * A panel that lines up its visible children one after another along Yon, with Aralik between
 * neighbours. Measure adds up the children's sizes along the main axis plus the gaps and takes the
 * largest size across it. Arrange then places each child at a running offset with its desired
 * length, stretched to the panel's full cross size.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ALMERO.Arayuz;

/// <summary>
/// Çocuklarını <see cref="Yon"/> ekseni üzerinde, aralarında <see cref="Aralik"/> kadar boşluk bırakarak art arda dizer.
/// </summary>
public class Yigin : Panel
{
    public static readonly DependencyProperty YonProperty = DependencyProperty.Register(nameof(Yon), typeof(Orientation), typeof(Yigin), new FrameworkPropertyMetadata(Orientation.Vertical, FrameworkPropertyMetadataOptions.AffectsMeasure));
    public static readonly DependencyProperty AralikProperty = DependencyProperty.Register(nameof(Aralik), typeof(double), typeof(Yigin), new FrameworkPropertyMetadata(10.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// <summary>Diziliş doğrultusu: Dikey (üstten alta) ya da Yatay (soldan sağa).</summary>
    public Orientation Yon
    {
        get => (Orientation)GetValue(YonProperty);
        set => SetValue(YonProperty, value);
    }

    public double Aralik
    {
        get => (double)GetValue(AralikProperty);
        set => SetValue(AralikProperty, value);
    }

    protected override Size MeasureOverride(Size alan)
    {
        bool dikey = Yon == Orientation.Vertical;
        double ana = 0, karsi = 0;
        int gorunur = 0;

        foreach (UIElement cocuk in InternalChildren)
        {
            // Collapsed children are skipped in both passes and not counted for gaps.
            if (cocuk.Visibility == Visibility.Collapsed) continue;

            // Each child is unbounded along the stacking axis and limited by the available size
            // across it.
            cocuk.Measure(dikey ? new Size(alan.Width, double.PositiveInfinity) : new Size(double.PositiveInfinity, alan.Height));
            var isteyen = cocuk.DesiredSize;
            ana += dikey ? isteyen.Height : isteyen.Width;
            karsi = Math.Max(karsi, dikey ? isteyen.Width : isteyen.Height);
            gorunur++;
        }

        // Example: vertical children of heights 20, 30 and 40 with Aralik 10 give 90 + 2 × 10 =
        // 110.
        if (gorunur > 1) ana += Aralik * (gorunur - 1);
        return dikey ? new Size(karsi, ana) : new Size(ana, karsi);
    }

    protected override Size ArrangeOverride(Size boyut)
    {
        bool dikey = Yon == Orientation.Vertical;
        double imlec = 0;

        foreach (UIElement cocuk in InternalChildren)
        {
            if (cocuk.Visibility == Visibility.Collapsed) continue;
            var isteyen = cocuk.DesiredSize;

            if (dikey)
            {
                // Each child gets the full arranged width but only its desired height, so extra
                // height is left empty at the bottom.
                cocuk.Arrange(new Rect(0, imlec, boyut.Width, isteyen.Height));
                imlec += isteyen.Height + Aralik;
            }
            else
            {
                cocuk.Arrange(new Rect(imlec, 0, isteyen.Width, boyut.Height));
                imlec += isteyen.Width + Aralik;
            }
        }
        return boyut;
    }
}
