/*
 * Draws a ring chart in which each item of Veriler gets an arc proportional to its share of the
 * total, with negative values counted as zero. Olcu gives the centre and radius that both hit
 * testing and drawing use, so the pointer and the picture agree. IsabetIndeksi maps a point to a
 * slice by building up the same angles from 12 o'clock that OnRender uses. OnRender draws a
 * background ring, then the slices, the centre text, and a tooltip for UzerindekiIndeks. In
 * GostergeModu only the first slice is drawn or hit, and the rest of the total shows as background
 * ring.
 */
using System.Windows;
using System.Windows.Media;

namespace ALMERO.Arayuz;

/// <summary>Halka/pasta grafiği — örn. "kaç dosyadan kaçı tamamlandı".</summary>
public sealed class HalkaGrafik : GrafikTaban
{
    public double Kalinlik { get; set; } = 18;

    /// <summary>Dilim renkleri için tema renk anahtarları.</summary>
    private static readonly string[] Palet = { "Chart1Color", "Chart2Color", "Chart3Color", "Chart4Color", "Chart5Color", "Chart6Color" };

    /// <summary>Sırayla <c>Chart1Color</c> ... <c>Chart6Color</c>.</summary>
    public static string PaletAnahtari(int indeks) => Palet[indeks % Palet.Length];
    public string? OrtaMetin { get; set; }
    public string? OrtaAltMetin { get; set; }
    public bool GostergeModu { get; set; }

    public HalkaGrafik() => MinHeight = 60;

    private (Point Merkez, double Yaricap) Olcu()
    {
        var cap = Math.Min(ActualWidth, ActualHeight);
        // The radius is half the shorter side minus a 4 px inset, never below zero. For example, a
        // 200×120 control gives centre (100, 60) and radius 56. The inset leaves space for the
        // highlighted pen, which is 4 px wider.
        return (new Point(ActualWidth / 2, ActualHeight / 2), Math.Max(0, cap / 2 - 4));
    }

    protected override int IsabetIndeksi(Point p)
    {
        var (merkez, yaricap) = Olcu();
        var dx = p.X - merkez.X;
        var dy = p.Y - merkez.Y;
        var uzaklik = Math.Sqrt(dx * dx + dy * dy);
        // Only points inside the ring band count as a hit, with 4 px of slack on each side. With
        // radius 56 and Kalinlik 18, distances from 34 to 60 hit.
        if (uzaklik > yaricap + 4 || uzaklik < yaricap - Kalinlik - 4) return -1;

        // Atan2 measures from 3 o'clock, and it turns clockwise because y points down. Adding 90
        // moves zero to 12 o'clock, and the +360 and %360 keep the result in [0, 360). A point
        // straight above the centre gives 0, and one to its right gives 90.
        var aci = (Math.Atan2(dy, dx) * 180 / Math.PI + 90 + 360) % 360;
        var toplam = Veriler.Sum(i => Math.Max(0, i.Deger));
        if (toplam <= 0) return -1;
        double baslangic = 0;
        for (var i = 0; i < Veriler.Count; i++)
        {
            var tarama = Math.Max(0, Veriler[i].Deger) / toplam * 360;
            // Each slice covers the range up to the running total of its degrees. With values 3
            // and 1, slice 0 covers 0–270 and slice 1 covers 270–360, so an angle of 300 returns
            // 1.
            if (aci <= baslangic + tarama)
            {
                // Gösterge modunda sadece ilk dilim (tamamlanan) etkileşim alır — diğer arka plan halkası değil.
                if (GostergeModu && i > 0) return -1;
                return i;
            }
            baslangic += tarama;
        }
        // This line is reached when rounding leaves the last running total just below the angle.
        return -1;
    }

    protected override void OnRender(DrawingContext dc)
    {
        // The transparent fill makes the whole control area take mouse input, not just the drawn
        // arcs.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        var (merkez, yaricap) = Olcu();
        // Nothing is drawn when the radius leaves no room for a ring of the given thickness.
        if (yaricap <= Kalinlik) return;

        // Arka plan halkası
        var arkaplanKalem = new Pen(TemaYoneticisi.Firca("CardAltBrush"), Kalinlik);
        // A pen is centred on its path, so half the thickness is taken off to put the outer edge
        // at yaricap.
        dc.DrawEllipse(null, arkaplanKalem, merkez, yaricap - Kalinlik / 2, yaricap - Kalinlik / 2);

        var toplam = Veriler.Sum(v => Math.Max(0, v.Deger));
        if (toplam > 0)
        {
            // In y-down coordinates, -90° is 12 o'clock, which matches the +90 shift in
            // IsabetIndeksi.
            double baslangic = -90;   // saat yönünün 12'sinden başla
            for (var i = 0; i < Veriler.Count; i++)
            {
                var tarama = Math.Max(0, Veriler[i].Deger) / toplam * 360;
                // Sweeps are still taken from the full total, so values 7 and 3 in gauge mode draw
                // one 252° arc.
                if (GostergeModu && i > 0) break;   // arka plan halkası göstergede kullanılmaz
                if (tarama <= 0.01) continue;
                var renk = TemaRengi(Veriler[i].Renk ?? PaletAnahtari(i), Colors.SteelBlue);
                var vurgu = i == UzerindekiIndeks;
                var kalem = new Pen(new SolidColorBrush(renk), vurgu ? Kalinlik + 4 : Kalinlik)
                {
                    StartLineCap = GostergeModu ? PenLineCap.Round : PenLineCap.Flat,
                    EndLineCap = GostergeModu ? PenLineCap.Round : PenLineCap.Flat,
                };
                // Half the 1.2° gap goes before each slice and half after it. The sweep is clamped
                // below 360 because an arc whose start and end points meet draws nothing. A single
                // full slice is therefore drawn as 359.9°.
                var bosluk = Veriler.Count > 1 && !GostergeModu ? 1.2 : 0d;  // göstergede ve tek dilimde boşluk bırakılmaz
                YayCiz(dc, kalem, merkez, yaricap - Kalinlik / 2, baslangic + bosluk / 2, Math.Max(0.1, Math.Min(359.9, tarama - bosluk)));
                baslangic += tarama;
            }
        }

        if (!string.IsNullOrEmpty(OrtaMetin))
        {
            // The font size grows with the radius, with a floor of 14. A radius of 56 gives about
            // 16.5.
            var m = Metin(OrtaMetin, Math.Max(14, yaricap / 3.4), Yazi, true);
            var alt = Metin(OrtaAltMetin ?? string.Empty, 11, Soluk);
            // The subtitle's height counts only when it is present, so the main text alone is
            // centred on the middle.
            var toplamYukseklik = m.Height + (string.IsNullOrEmpty(OrtaAltMetin) ? 0 : alt.Height);
            dc.DrawText(m, new Point(merkez.X - m.Width / 2, merkez.Y - toplamYukseklik / 2));
            if (!string.IsNullOrEmpty(OrtaAltMetin))
                dc.DrawText(alt, new Point(merkez.X - alt.Width / 2, merkez.Y - toplamYukseklik / 2 + m.Height));
        }

        if (UzerindekiIndeks >= 0 && UzerindekiIndeks < Veriler.Count && toplam > 0)
        {
            var n = Veriler[UzerindekiIndeks];
            // The tooltip is placed at the ring's inner edge at the top. Its percentage uses the
            // raw Deger, while the total uses clamped values.
            IpucuCiz(dc, new Point(merkez.X, merkez.Y - yaricap + Kalinlik), n.Ipucu ?? n.Etiket,
                $"{Bicimle(n.Deger)}  (%{n.Deger / toplam * 100:0})");
        }
    }

    private static void YayCiz(DrawingContext dc, Pen kalem, Point merkez, double yaricap, double baslangicDerece, double taramaDerece)
    {
        double Rad(double e) => e * Math.PI / 180;
        var bas = new Point(merkez.X + yaricap * Math.Cos(Rad(baslangicDerece)),
                            merkez.Y + yaricap * Math.Sin(Rad(baslangicDerece)));
        var son = new Point(merkez.X + yaricap * Math.Cos(Rad(baslangicDerece + taramaDerece)),
                            merkez.Y + yaricap * Math.Sin(Rad(baslangicDerece + taramaDerece)));
        var geometri = new StreamGeometry();
        using (var ctx = geometri.Open())
        {
            ctx.BeginFigure(bas, isFilled: false, isClosed: false);
            // The large-arc flag picks the longer of the two arcs through these points when the
            // sweep is over 180°. Clockwise matches increasing angles in y-down space.
            ctx.ArcTo(son, new Size(yaricap, yaricap), 0, taramaDerece > 180, SweepDirection.Clockwise, true, false);
        }
        geometri.Freeze();
        dc.DrawGeometry(null, kalem, geometri);
    }
}
