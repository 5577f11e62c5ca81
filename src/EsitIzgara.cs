/*
 * A panel that puts its visible children into rows of equal-width cells. EtkinSutun picks the
 * column count from Sutun, EnAzGenislik and Dengeli. MeasureOverride measures each child at the
 * cell width and stores each row's tallest height in _satirYukseklikleri. ArrangeOverride reads
 * those stored heights, so it relies on a measure pass over the same children. Rows are separated
 * by Dikey, and cells within a row by Aralik.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ALMERO.Arayuz;

/// <summary>
/// Çocuklarını EŞİT hücrelere böler; "Sütun" kadar yanyana.
/// </summary>
/// <remarks>
/// "Sütun" en fazla sütun sayısıdır; <c>EnAzGenislik</c> verilirse genişlik daraldıkça sütun sayısı
/// düşer. Satır yüksekliği = o satırın en yükseği; <c>EsitYukseklik</c> hücreleri bu yüksekliğe uzatır.
/// </remarks>
public class EsitIzgara : Panel
{
    public static readonly DependencyProperty SutunProperty = DependencyProperty.Register(nameof(Sutun), typeof(int), typeof(EsitIzgara), new FrameworkPropertyMetadata(3, FrameworkPropertyMetadataOptions.AffectsMeasure));
    public static readonly DependencyProperty AralikProperty = DependencyProperty.Register(nameof(Aralik), typeof(double), typeof(EsitIzgara), new FrameworkPropertyMetadata(16.0, FrameworkPropertyMetadataOptions.AffectsMeasure));
    /// <summary>
    /// A NaN default means "same as Aralik", which is resolved through Dikey.
    /// </summary>
    public static readonly DependencyProperty DikeyAralikProperty = DependencyProperty.Register(nameof(DikeyAralik), typeof(double), typeof(EsitIzgara), new FrameworkPropertyMetadata(double.NaN, FrameworkPropertyMetadataOptions.AffectsMeasure));
    public static readonly DependencyProperty EnAzGenislikProperty = DependencyProperty.Register(nameof(EnAzGenislik), typeof(double), typeof(EsitIzgara), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsMeasure));
    /// <summary>
    /// This only affects arrange, because row heights come from measure whatever this value is.
    /// </summary>
    public static readonly DependencyProperty EsitYukseklikProperty = DependencyProperty.Register(nameof(EsitYukseklik), typeof(bool), typeof(EsitIzgara), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsArrange));
    public static readonly DependencyProperty DengeliProperty = DependencyProperty.Register(nameof(Dengeli), typeof(bool), typeof(EsitIzgara), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// <summary>En fazla sütun sayısı. <c>EnAzGenislik</c> doluysa genişliğe göre aşağı düşebilir.</summary>
    public int Sutun { get => (int)GetValue(SutunProperty); set => SetValue(SutunProperty, value); }
    /// <summary>Sütun aralığı.</summary>
    public double Aralik { get => (double)GetValue(AralikProperty); set => SetValue(AralikProperty, value); }
    /// <summary>Satırlar arası boşluk — verilmezse <see cref="Aralik"/> ile aynı.</summary>
    public double DikeyAralik { get => (double)GetValue(DikeyAralikProperty); set => SetValue(DikeyAralikProperty, value); }
    /// <summary>Daraldıkça sütun sayısı, hücreler bundan dar kalmayacak biçimde düşer (en az bir sütun kalır).</summary>
    public double EnAzGenislik { get => (double)GetValue(EnAzGenislikProperty); set => SetValue(EnAzGenislikProperty, value); }
    /// <summary>
    /// When false, each child keeps its own desired height and sits at the top of its row's band.
    /// </summary>
    public bool EsitYukseklik { get => (bool)GetValue(EsitYukseklikProperty); set => SetValue(EsitYukseklikProperty, value); }
    /// <summary>
    /// Daralınca sütun sayısını sığana kadar yarıya bölerek düşürür (ör. 4 → 2), böylece satırlar
    /// dengeli dolar; kapalıyken sütun sayısı sığan en büyük değere iner.
    /// </summary>
    public bool Dengeli { get => (bool)GetValue(DengeliProperty); set => SetValue(DengeliProperty, value); }

    /// <summary>
    /// Filled by measure and read by arrange, indexed by row number.
    /// </summary>
    private readonly List<double> _satirYukseklikleri = new();

    private double Dikey => double.IsNaN(DikeyAralik) ? Aralik : DikeyAralik;

    /// <summary>Geçerli genişlik için kaç sütun olacak?</summary>
    private int EtkinSutun(double genislik)
    {
        // A Sutun of zero or less is treated as one column.
        int n = Math.Max(1, Sutun);
        if (EnAzGenislik > 0 && !double.IsInfinity(genislik) && genislik > 0)
        {
            // Genişliğe sığan sütun sayısı.
            int onerilen = (int)Math.Floor((genislik + Aralik) / (EnAzGenislik + Aralik));
            if (Dengeli)
            {
                while (n > 1 && n > onerilen) n = (n + 1) / 2;
            }
            else
            {
                // Example: Sutun 4 gives 3 when 3 fit, 1 when none fit, and stays at 4 when 10
                // fit.
                n = Math.Clamp(onerilen, 1, n);
            }
        }
        return n;
    }

    /// <summary>
    /// Collapsed children take no cell. Hidden children still occupy one.
    /// </summary>
    private List<UIElement> Gorunurler() => InternalChildren.Cast<UIElement>().Where(c => c.Visibility != Visibility.Collapsed).ToList();

    protected override Size MeasureOverride(Size alan)
    {
        var cocuklar = Gorunurler();
        // An unbounded width is replaced by 1000 for working out columns and cell width.
        double genislik = double.IsInfinity(alan.Width) ? 1000 : alan.Width;
        int sutun = EtkinSutun(genislik);
        // Example: width 700, 3 columns, gap 16 gives (700 - 32) / 3 ≈ 222.7. Max keeps the cell
        // width from going negative when the gaps exceed the width.
        double hucre = Math.Max(0, (genislik - (Aralik * (sutun - 1))) / sutun);

        _satirYukseklikleri.Clear();
        double toplam = 0;
        for (int i = 0; i < cocuklar.Count; i += sutun)
        {
            double satirYuk = 0;
            for (int j = i; j < Math.Min(i + sutun, cocuklar.Count); j++)
            {
                // Unbounded height lets each child report its natural height at the cell width.
                cocuklar[j].Measure(new Size(hucre, double.PositiveInfinity));
                satirYuk = Math.Max(satirYuk, cocuklar[j].DesiredSize.Height);
            }
            _satirYukseklikleri.Add(satirYuk);
            toplam += satirYuk;
        }
        // Vertical gaps fall only between rows, so one row adds none.
        if (_satirYukseklikleri.Count > 1) toplam += Dikey * (_satirYukseklikleri.Count - 1);

        // With unbounded width, the panel reports cells plus gaps. Otherwise it claims the full
        // available width.
        return new Size(double.IsInfinity(alan.Width) ? hucre * sutun + Aralik * (sutun - 1) : alan.Width, toplam);
    }

    protected override Size ArrangeOverride(Size boyut)
    {
        var cocuklar = Gorunurler();
        // The column count is worked out again from the arranged width.
        int sutun = EtkinSutun(boyut.Width);
        double hucre = Math.Max(0, (boyut.Width - (Aralik * (sutun - 1))) / sutun);
        double imlec = 0;

        for (int i = 0, satir = 0; i < cocuklar.Count; i += sutun, satir++)
        {
            // A row beyond the stored heights is given height 0.
            double satirYuk = satir < _satirYukseklikleri.Count ? _satirYukseklikleri[satir] : 0;
            for (int j = i; j < Math.Min(i + sutun, cocuklar.Count); j++)
            {
                double x = (j - i) * (hucre + Aralik);
                double yuk = EsitYukseklik ? satirYuk : cocuklar[j].DesiredSize.Height;
                cocuklar[j].Arrange(new Rect(x, imlec, hucre, yuk));
            }
            // The next row starts below this row's stored height plus the vertical gap.
            imlec += satirYuk + Dikey;
        }
        return boyut;
    }
}
