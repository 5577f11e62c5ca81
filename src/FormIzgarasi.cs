/*
 * Lays children out on a 12-column form grid, filling rows left to right. Each visible child spans
 * the column count in its attached Genislik, which defaults to half (6). A child moves to a new
 * row when it would overflow the row or has YeniSatir set. Below 520 px of width, every child
 * takes a full row. Measure fills the placement list and the row heights. Arrange repeats the
 * placement for the final width but reuses the measured row heights, so it relies on a prior
 * Measure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ALMERO.Arayuz;

public class FormIzgarasi : Panel
{
    public static readonly DependencyProperty GenislikProperty =
        DependencyProperty.RegisterAttached("Genislik", typeof(AlanGenisligi), typeof(FormIzgarasi),
            new FrameworkPropertyMetadata(AlanGenisligi.Yarim, FrameworkPropertyMetadataOptions.AffectsParentMeasure));

    public static readonly DependencyProperty YeniSatirProperty =
        DependencyProperty.RegisterAttached("YeniSatir", typeof(bool), typeof(FormIzgarasi),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsParentMeasure));

    public static readonly DependencyProperty YatayAralikProperty = DependencyProperty.Register(
        nameof(YatayAralik), typeof(double), typeof(FormIzgarasi),
        new FrameworkPropertyMetadata(16d, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty DikeyAralikProperty = DependencyProperty.Register(
        nameof(DikeyAralik), typeof(double), typeof(FormIzgarasi),
        new FrameworkPropertyMetadata(12d, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static AlanGenisligi GetGenislik(DependencyObject d) => (AlanGenisligi)d.GetValue(GenislikProperty);
    public static void SetGenislik(DependencyObject d, AlanGenisligi deger) => d.SetValue(GenislikProperty, deger);
    public static bool GetYeniSatir(DependencyObject d) => (bool)d.GetValue(YeniSatirProperty);
    public static void SetYeniSatir(DependencyObject d, bool deger) => d.SetValue(YeniSatirProperty, deger);

    public double YatayAralik
    {
        get => (double)GetValue(YatayAralikProperty);
        set => SetValue(YatayAralikProperty, value);
    }

    public double DikeyAralik
    {
        get => (double)GetValue(DikeyAralikProperty);
        set => SetValue(DikeyAralikProperty, value);
    }

    /// <summary>
    /// One entry per visible child, holding its row, start column and span; it is rebuilt by
    /// Yerlestir on every measure and arrange.
    /// </summary>
    private readonly List<(UIElement Oge, int Satir, int Kolon, int Kapsam)> _yerlesim = [];
    /// <summary>
    /// Height of each row from the last measure, taken as the tallest child in that row.
    /// </summary>
    private readonly List<double> _satirlar = [];

    private void Yerlestir(double genislik)
    {
        _yerlesim.Clear();
        var dar = genislik < 520;
        var satir = 0;
        var kolon = 0;
        foreach (UIElement oge in InternalChildren)
        {
            if (oge.Visibility == Visibility.Collapsed) continue;
            // The enum value is the span, clamped to 1..12, so Ucte gives 4 columns; in narrow
            // mode the span is always 12.
            var kapsam = dar ? 12 : Math.Clamp((int)GetGenislik(oge), 1, 12);
            // Wrapping is checked only when the row already holds something, so YeniSatir on the
            // first child of a row changes nothing.
            if (kolon > 0 && (kolon + kapsam > 12 || GetYeniSatir(oge)))
            {
                satir++;
                kolon = 0;
            }
            _yerlesim.Add((oge, satir, kolon, kapsam));
            kolon += kapsam;
            // A full row is closed at once; two Yarim children (6+6) fill row 0 and the third
            // starts row 1 at column 0.
            if (kolon >= 12)
            {
                satir++;
                kolon = 0;
            }
        }
    }

    private double KapsamGenisligi(double genislik, int kapsam)
    {
        // The eleven gutters come out first: at 720 px with a 16 px gap, a column is (720-176)/12
        // ≈ 45.33, and span 6 gives 45.33*6 + 16*5 = 352.
        var birim = (genislik - YatayAralik * 11) / 12;
        return Math.Max(0, birim * kapsam + YatayAralik * (kapsam - 1));
    }

    protected override Size MeasureOverride(Size alan)
    {
        // An unbounded width, as inside a horizontal scroller, is laid out as 720 px and reported
        // as such.
        var genislik = double.IsInfinity(alan.Width) ? 720 : alan.Width;
        Yerlestir(genislik);
        _satirlar.Clear();
        foreach (var (oge, satir, _, kapsam) in _yerlesim)
        {
            // Height is unconstrained so each row grows to its tallest content.
            oge.Measure(new Size(KapsamGenisligi(genislik, kapsam), double.PositiveInfinity));
            while (_satirlar.Count <= satir) _satirlar.Add(0);
            _satirlar[satir] = Math.Max(_satirlar[satir], oge.DesiredSize.Height);
        }
        // Gaps are counted only between rows: three rows of 30 px with a 12 px gap give 90 + 24 =
        // 114.
        var yukseklik = _satirlar.Sum() + Math.Max(0, _satirlar.Count - 1) * DikeyAralik;
        return new Size(double.IsInfinity(alan.Width) ? genislik : alan.Width, yukseklik);
    }

    protected override Size ArrangeOverride(Size boyut)
    {
        Yerlestir(boyut.Width);
        var birim = (boyut.Width - YatayAralik * 11) / 12;
        var satirDusey = new List<double>();
        var y = 0d;
        foreach (var yukseklik in _satirlar)
        {
            satirDusey.Add(y);
            y += yukseklik + DikeyAralik;
        }
        foreach (var (oge, satir, kolon, kapsam) in _yerlesim)
        {
            var x = kolon * (birim + YatayAralik);
            // If the arrange width yields more rows than were measured, the extra rows fall back
            // to the top.
            var dusey = satir < satirDusey.Count ? satirDusey[satir] : 0;
            // Each child keeps its own desired height rather than the row height, so shorter
            // children sit at the row top.
            oge.Arrange(new Rect(x, dusey, KapsamGenisligi(boyut.Width, kapsam), oge.DesiredSize.Height));
        }
        return boyut;
    }
}
