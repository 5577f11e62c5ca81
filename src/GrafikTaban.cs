/*
 * Draws dashboard bar and area charts directly in OnRender from a list of GrafikNoktasi values.
 * The shared base holds the data and tracks which column the mouse is over. It redraws when the
 * data, the hovered column or the theme changes. Each subclass supplies its own plot rectangle,
 * hit test and drawing. Both charts scale the Y axis to a rounded maximum from GuzelUst, draw five
 * grid lines at quarters of it, and finish with a tooltip balloon for the hovered index, taking
 * colours from TemaYoneticisi keys and formatting numbers through Bicimle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace ALMERO.Arayuz
{
    /// <summary>Gösterge panelindeki çubuk ve alan grafiklerinin paylaştığı altyapı: veri
    /// noktalarını tutar, tema değiştiğinde yeniden çizer, renkleri TemaYoneticisi üzerinden
    /// çözer ve sayıları kendisine verilen bir temsilci ile biçimler.</summary>
    public abstract class GrafikTaban : FrameworkElement
    {
        /// <summary>
        /// Never null, because the Veriler setter turns null into an empty array, so render and
        /// hit-test code can read Count without checks.
        /// </summary>
        private IReadOnlyList<GrafikNoktasi> _veriler = Array.Empty<GrafikNoktasi>();

        /// <summary>Sütun dizini (0..Sayi-1); fare grafiğin dışındaysa -1.</summary>
        protected int UzerindekiIndeks { get; private set; } = -1;

        public IReadOnlyList<GrafikNoktasi> Veriler
        {
            get => _veriler;
            // Assigning a list, or null which becomes an empty list, schedules a redraw; the list
            // is read afresh on every render and hit test.
            set
            {
                _veriler = value ?? Array.Empty<GrafikNoktasi>();
                InvalidateVisual();
            }
        }

        /// <summary>Değer metni (eksen, ipucu ve çubuk üstü) için biçimlendirici.</summary>
        public Func<double, string> Bicimle { get; set; } = d => Bicim.Kisa(d);

        /// <summary>Çizgi/çubuk rengi: TemaYoneticisi'ndeki bir renk anahtarı (Chart1Color,
        /// AccentPrimaryColor...). Seri başına <see cref="GrafikNoktasi.Renk"/> bu değeri ezer.</summary>
        public string Renk { get; set; } = "Chart1Color";

        /// <summary>
        /// Text centred in the plot area when there is nothing to draw: no points for the bar
        /// chart, fewer than two for the area chart.
        /// </summary>
        public string BosMetin { get; set; } = "Henüz veri yok";

        protected GrafikTaban()
        {
            // Pixel snapping keeps the one-pixel grid lines, which are placed on half-pixel
            // centres, sharp.
            SnapsToDevicePixels = true;
            ClipToBounds = false;
            MinHeight = 120;
            // Tema değişince o anki temanın renkleriyle yeniden çiz.
            Loaded += (_, _) =>
            {
                // The theme event is static, so the handler is attached only while the element is
                // loaded and detached on Unloaded; otherwise the static event would keep every
                // chart ever created reachable and redrawing.
                TemaYoneticisi.TemaDegisti += TemaDegisti;
            };
            Unloaded += (_, _) =>
            {
                TemaYoneticisi.TemaDegisti -= TemaDegisti;
            };
        }

        /// <summary>
        /// Subclasses map a mouse position to a column index in 0..Count-1, or -1 when the point is
        /// outside the plot or there is no data.
        /// </summary>
        protected abstract int IsabetIndeksi(Point p);

        private void TemaDegisti(object? sender, EventArgs e)
        {
            InvalidateVisual();
        }

        /// <summary>
        /// A null key falls back to Chart1Color; yedek is passed on to TemaYoneticisi.Renk together
        /// with the key.
        /// </summary>
        protected static Color TemaRengi(string anahtar, Color yedek)
        {
            return ALMERO.Arayuz.TemaYoneticisi.Renk(anahtar ?? "Chart1Color", yedek);
        }

        /// <summary>Grafikte kullanılacak tonu verir: seri öncelikli, yoksa grafiğin geneli.</summary>
        protected Color SeriRengi(GrafikNoktasi? nokta = null)
        {
            // A point's own Renk key wins over the chart-wide Renk property; calling with no
            // point, as the area chart does, uses the chart-wide key.
            return TemaRengi(nokta?.Renk ?? Renk, Color.FromRgb(0x25, 0x63, 0xEB));
        }

        /// <summary>Soluk yardımcı metin fırçası (MutedBrush).</summary>
        protected static Brush Soluk => ALMERO.Arayuz.TemaYoneticisi.Firca("MutedBrush");

        /// <summary>Üst ton metin fırçası (TextBrush, etiketler/değerler).</summary>
        protected static Brush Yazi => ALMERO.Arayuz.TemaYoneticisi.Firca("TextBrush");

        /// <summary>Verilen boyut, fırça ve kalınlıkla çizilecek biçimli metni hazırlar.</summary>
        protected FormattedText Metin(string metin, double boyut, Brush firca, bool kalin = false)
        {
            // Uses the element's current DPI so text measures and renders at the right size on
            // scaled displays; the Width and Height of the result drive all label layout.
            return new FormattedText(
                metin,
                Bicim.Kultur,
                FlowDirection.LeftToRight,
                new Typeface(Yazitipi, FontStyles.Normal, kalin ? FontWeights.SemiBold : FontWeights.Normal, FontStretches.Normal),
                boyut,
                firca,
                VisualTreeHelper.GetDpi(this).PixelsPerDip);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // Redraws only when the hovered index actually changes, so moving within one column
            // does not re-render the chart on every mouse event.
            int yeni = IsabetIndeksi(e.GetPosition(this));
            if (yeni == UzerindekiIndeks)
            {
                return;
            }

            UzerindekiIndeks = yeni;
            InvalidateVisual();
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            // Clearing to -1 removes the highlight and the tooltip on the next render.
            UzerindekiIndeks = -1;
            InvalidateVisual();
        }

        /// <summary>Fare ipucu: başlık ve değeri karta benzer bir balonda gösterir (tema renkleri).</summary>
        protected void IpucuCiz(DrawingContext dc, Point capa, string baslik, string deger)
        {
            // The balloon inverts the theme: the text brush fills it and the background brush
            // colours its text, so it contrasts with the chart behind it.
            Brush zemin = ALMERO.Arayuz.TemaYoneticisi.Firca("TextBrush");
            Brush yazi = ALMERO.Arayuz.TemaYoneticisi.Firca("BgBrush");
            FormattedText satirBasligi = Metin(baslik, 11.0, yazi, false);
            FormattedText satirDegeri = Metin(deger, 12.5, yazi, true);
            // Ten pixels of padding on each side of the wider line; the 14 extra pixels of height
            // give 6 above the title, 1 between the lines and 7 below the value.
            double en = Math.Max(satirBasligi.Width, satirDegeri.Width) + 20;
            double boy = satirBasligi.Height + satirDegeri.Height + 14;
            // Centres the balloon on the anchor but keeps it inside the element horizontally; the
            // Math.Max guard stops the upper bound dropping below zero, which Math.Clamp would
            // reject when the balloon is wider than the chart. Example: anchor X 20 and width 100
            // give 20-50 = -30, clamped to 0.
            double x = Math.Clamp(capa.X - (en / 2), 0, Math.Max(0, ActualWidth - en));
            // Sits 8 pixels above the anchor, but is pushed down to the top edge rather than being
            // drawn above it.
            double y = Math.Max(0, capa.Y - boy - 8);
            dc.DrawRoundedRectangle(zemin,
                null,
                new Rect(x, y, en, boy),
                6,
                6);
            dc.DrawText(satirBasligi, new Point(x + 10, y + 6));
            dc.DrawText(satirDegeri, new Point(x + 10, y + (7 + satirBasligi.Height)));
        }

        /// <summary>Ekseni düzgün bir üst sınıra yuvarlar (1/2/2,5/5/10 x 10^n).</summary>
        protected static double GuzelUst(double enBuyuk)
        {
            // Guards Log10, which would give negative infinity or NaN here; an axis top of 1 is
            // used instead.
            if (enBuyuk <= 0)
            {
                return 1;
            }

            // taban is the power of ten at or below the value, and oran lies in [1,10). Example:
            // 730 gives taban 100 and oran 7.3, so kat is 10 and the top is 1000; 230 gives oran
            // 2.3, kat 2.5 and a top of 250; exactly 100 gives oran 1 and stays at 100.
            double taban = Math.Pow(10, Math.Floor(Math.Log10(enBuyuk)));
            double oran = enBuyuk / taban;
            double kat = oran <= 1 ? 1 : oran <= 2 ? 2 : oran <= 2.5 ? 2.5 : oran <= 5 ? 5 : 10;
            return kat * taban;
        }

        /// <summary>Uzun etiket genişliğe sığmıyorsa sonuna … koyarak kırpar.</summary>
        protected string Kirp(string metin, double enFazla, double boyut)
        {
            // Strings of two characters or fewer are never shortened. Measurement uses the muted
            // brush, which does not affect the width.
            if (Metin(metin, boyut, Soluk).Width <= enFazla || metin.Length <= 2)
            {
                return metin;
            }

            // Drops one character at a time from the end, trimming trailing spaces before the
            // ellipsis, until the text fits; with 'Ankara' in a narrow column this tries 'Ankar…',
            // then 'Anka…', and so on down to 'An…'.
            for (int sondan = metin.Length - 1; sondan > 1; sondan--)
            {
                string aday = metin.Substring(0, sondan).TrimEnd() + "…";
                if (Metin(aday, boyut, Soluk).Width <= enFazla)
                {
                    return aday;
                }
            }

            // If even two characters plus the ellipsis do not fit, the first character and the
            // ellipsis are returned regardless of width.
            return metin.Substring(0, 1) + "…";
        }

        /// <summary>
        /// The listed families form a fallback chain: the second is used when the first is not
        /// installed.
        /// </summary>
        private static readonly FontFamily Yazitipi = new FontFamily("Segoe UI Variable Text, Segoe UI");
    }

    /// <summary>Sütun grafiği: yuvarlatılmış üst köşeli çubuklar, isteğe bağlı Y ekseni ve
    /// çubuk üstü değer etiketleri.</summary>
    public sealed class CubukGrafik : GrafikTaban
    {
        /// <summary>
        /// Height reserved below the plot for the category labels.
        /// </summary>
        private const double EtiketYuksekligi = 22;

        public bool EksenGoster { get; set; } = true;

        public bool DegerleriGoster { get; set; }

        /// <summary>
        /// Left margin: room for Y-axis value labels when the axis is shown, otherwise a small
        /// gutter.
        /// </summary>
        private double EksenGenisligi => EksenGoster ? 50 : 6;

        /// <summary>
        /// Plot rectangle: the top margin grows from 10 to 22 when value labels sit above the bars,
        /// and the bottom leaves EtiketYuksekligi for category labels; width and height never go
        /// negative.
        /// </summary>
        private Rect Alan => new Rect(
            x: EksenGenisligi,
            y: DegerleriGoster ? 22 : 10,
            width: Math.Max(0, ActualWidth - EksenGenisligi - 4),
            height: Math.Max(0, ActualHeight - EtiketYuksekligi - (DegerleriGoster ? 22 : 10)));

        protected override int IsabetIndeksi(Point p)
        {
            if (Veriler.Count == 0)
            {
                return -1;
            }

            Rect b = Alan;
            if (p.X < b.Left || p.X > b.Right)
            {
                return -1;
            }

            // Each point owns an equal column of width d. The Clamp catches a pointer exactly on
            // the right edge, which would otherwise give Count. Example: a plot from 50 to 550
            // with 5 points and the pointer at 180 gives 130/100, which is column 1.
            double d = b.Width / Veriler.Count;
            return Math.Clamp((int)((p.X - b.Left) / d), 0, Veriler.Count - 1);
        }

        protected override void OnRender(DrawingContext dc)
        {
            // Filling the whole element with a transparent brush makes every pixel hit-testable,
            // so mouse moves over empty space still reach OnMouseMove.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
            Rect b = Alan;
            if (b.Width <= 0 || b.Height <= 0)
            {
                return;
            }

            // An empty list passes 0, giving an axis top of 1.
            double enBuyuk = GuzelUst(Veriler.Count == 0 ? 0 : Veriler.Max(i => i.Deger));
            Pen izgara = new Pen(new SolidColorBrush(TemaRengi("ChartGridColor", Colors.LightGray)), 1.0);
            // Frozen so the one pen can be reused for every grid line without change tracking.
            izgara.Freeze();

            for (int k = 0; k <= 4; k++)
            {
                // Five lines at quarters of the height, with k=0 as the baseline; rounding and
                // then adding 0.5 centres a one-pixel line on a pixel row. Without the axis only
                // the baseline is drawn.
                double y = Math.Round(b.Bottom - (b.Height * k / 4)) + 0.5;
                if (EksenGoster || k == 0)
                {
                    dc.DrawLine(izgara, new Point(b.Left, y), new Point(b.Right, y));
                }

                if (EksenGoster)
                {
                    // Axis labels show 0, 1/4, 1/2, 3/4 and all of the rounded maximum, for
                    // example 0, 250, 500, 750 and 1000 for a top of 1000, right-aligned 8 pixels
                    // left of the plot.
                    FormattedText etiket = Metin(Bicimle(enBuyuk * k / 4), 10.5, Soluk);
                    dc.DrawText(etiket, new Point(EksenGenisligi - etiket.Width - 8, y - (etiket.Height / 2)));
                }
            }

            if (Veriler.Count == 0)
            {
                FormattedText bos = Metin(BosMetin, 12, Soluk);
                // The minus 8 roughly centres the 12-point text vertically.
                dc.DrawText(bos, new Point(b.Left + ((b.Width - bos.Width) / 2), b.Top + (b.Height / 2) - 8));
                return;
            }

            // Columns share the width equally; each bar takes 58% of its column, up to 40 pixels,
            // so a 100-pixel column gets a 40-pixel bar and a 50-pixel column gets 29.
            double birim = b.Width / Veriler.Count;
            double en = Math.Min(40.0, birim * 0.58);
            for (int i = 0; i < Veriler.Count; i++)
            {
                GrafikNoktasi nokta = Veriler[i];
                // Bar height is proportional to the rounded maximum; negative values are drawn
                // with zero height but still get labels and a hover column.
                double h = enBuyuk <= 0 ? 0 : b.Height * Math.Max(0, nokta.Deger) / enBuyuk;
                double sol = b.Left + (birim * i) + ((birim - en) / 2);

                Color renk = SeriRengi(nokta);
                bool on = i == UzerindekiIndeks;
                // A 90-degree gradient runs from top to bottom and slightly fades the colour; the
                // hovered bar uses a higher alpha at both ends so it stands out.
                LinearGradientBrush firca = new LinearGradientBrush(
                    Color.FromArgb(on ? (byte)255 : (byte)235, renk.R, renk.G, renk.B),
                    Color.FromArgb(on ? (byte)230 : (byte)170, renk.R, renk.G, renk.B),
                    90);

                if (h > 0)
                {
                    Rect dikdortgen = new Rect(sol, b.Bottom - h, en, h);
                    // The corner radius is at most 6 and never more than half the bar's width or
                    // height, so short or narrow bars keep a valid shape.
                    double yay = Math.Min(6, Math.Min(en / 2, h / 2));
                    StreamGeometry geometri = new StreamGeometry();
                    using (StreamGeometryContext c = geometri.Open())
                    {
                        // The figure starts at the bottom-left, rises to the first arc, crosses
                        // the top and descends on the right, and closing it draws the flat bottom;
                        // only the top corners are rounded.
                        c.BeginFigure(new Point(dikdortgen.Left, dikdortgen.Bottom), isFilled: true, isClosed: true);
                        c.LineTo(new Point(dikdortgen.Left, dikdortgen.Top + yay), isStroked: false, isSmoothJoin: false);
                        c.ArcTo(new Point(dikdortgen.Left + yay, dikdortgen.Top), new Size(yay, yay), 0, false, SweepDirection.Clockwise, false, false);
                        c.LineTo(new Point(dikdortgen.Right - yay, dikdortgen.Top), isStroked: false, isSmoothJoin: false);
                        c.ArcTo(new Point(dikdortgen.Right, dikdortgen.Top + yay), new Size(yay, yay), 0, false, SweepDirection.Clockwise, false, false);
                        c.LineTo(new Point(dikdortgen.Right, dikdortgen.Bottom), isStroked: false, isSmoothJoin: false);
                    }

                    geometri.Freeze();

                    dc.DrawGeometry(firca, null, geometri);
                }

                if (DegerleriGoster)
                {
                    FormattedText deger = Metin(Bicimle(nokta.Deger), 10.5, on ? Yazi : Soluk, kalin: true);
                    // The value label is centred over the column and placed 3 pixels above the bar
                    // top, or above the baseline for zero-height bars.
                    dc.DrawText(deger, new Point(b.Left + (birim * i) + ((birim - deger.Width) / 2), b.Bottom - h - deger.Height - 3));
                }

                // Category labels are cut to the column width less 4 pixels so neighbouring labels
                // do not overlap.
                FormattedText altEtiket = Metin(Kirp(nokta.Etiket, birim - 4, 10.5), 10.5, on ? Yazi : Soluk);
                dc.DrawText(altEtiket, new Point(b.Left + (birim * i) + ((birim - altEtiket.Width) / 2), b.Bottom + 6));
            }

            // The tooltip is drawn last so it sits above all bars and labels; the bounds check
            // also covers a hover index left over from a longer earlier list.
            if (UzerindekiIndeks >= 0 && UzerindekiIndeks < Veriler.Count)
            {
                GrafikNoktasi nokta = Veriler[UzerindekiIndeks];
                double h = enBuyuk <= 0 ? 0 : b.Height * Math.Max(0, nokta.Deger) / enBuyuk;
                // Anchored at the top centre of the hovered bar; the title uses the point's Ipucu
                // when set and its Etiket otherwise.
                IpucuCiz(dc, new Point(b.Left + (birim * UzerindekiIndeks) + (birim / 2), b.Bottom - h), nokta.Ipucu ?? nokta.Etiket, Bicimle(nokta.Deger));
            }
        }
    }

    /// <summary>Yumuşatılmış çizgi ve altı degrade dolgulu alan grafiği; isteğe bağlı olarak
    /// önceki dönem değerleri kesik çizgiyle aynı eksende gösterilir.</summary>
    public sealed class AlanGrafik : GrafikTaban
    {
        /// <summary>
        /// Fixed left margin for Y-axis labels, because this chart always shows its axis.
        /// </summary>
        private const double EksenGenisligi = 52;
        private const double EtiketYuksekligi = 22;

        /// <summary>Dolgu olmadan yalnız çizgi çizer.</summary>
        public bool SadeceCizgi { get; set; }

        /// <summary>Karşılaştırma serisi (ör. önceki dönem); sayısı Veriler ile aynıysa kesik
        /// çizgiyle aynı eksende çizilir.</summary>
        public IReadOnlyList<double>? KarsilastirmaDegerleri { get; set; }

        public string KarsilastirmaAdi { get; set; } = "Önceki dönem";

        /// <summary>
        /// Plot rectangle with a 12-pixel top margin and the label strip below it; both sizes are
        /// floored at zero.
        /// </summary>
        private Rect Alan => new Rect(
            x: EksenGenisligi,
            y: 12,
            width: Math.Max(0, ActualWidth - EksenGenisligi - 8),
            height: Math.Max(0, ActualHeight - EtiketYuksekligi - 12));

        /// <summary>
        /// The axis top covers both the main values and any comparison values, and is then rounded
        /// by GuzelUst.
        /// </summary>
        private double EnBuyuk()
        {
            double en = Veriler.Count == 0 ? 0 : Veriler.Max(i => i.Deger);
            IReadOnlyList<double>? kars = KarsilastirmaDegerleri;
            if (kars is not null && kars.Count > 0)
            {
                en = Math.Max(en, kars.Max());
            }

            return GuzelUst(en);
        }

        private Point NoktaKonumu(int indeks, double deger, double enBuyuk)
        {
            Rect b = Alan;
            // Points span the full width, with the first at the left edge and the last at the
            // right, so the spacing divides by Count-1; with one point the spacing is 0.
            double birim = Veriler.Count <= 1 ? 0 : b.Width / (Veriler.Count - 1);
            // Y grows downward, so larger values sit higher; negative values are clamped to the
            // baseline.
            double y = enBuyuk <= 0 ? b.Bottom : b.Bottom - (b.Height * Math.Max(0, deger) / enBuyuk);
            return new Point(b.Left + (birim * indeks), y);
        }

        protected override int IsabetIndeksi(Point p)
        {
            if (Veriler.Count == 0)
            {
                return -1;
            }

            Rect b = Alan;
            // A 10-pixel margin beyond each end lets the first and last points be hovered from
            // just outside the plot.
            if (p.X < b.Left - 10 || p.X > b.Right + 10)
            {
                return -1;
            }

            double d = Veriler.Count <= 1 ? b.Width : b.Width / (Veriler.Count - 1);
            // Rounds to the nearest point rather than flooring, because points sit on boundaries
            // here. Example: width 400 with 5 points gives a spacing of 100, and a pointer 160
            // past the left edge gives 1.6, which rounds to point 2.
            return Math.Clamp((int)Math.Round((p.X - b.Left) / d), 0, Veriler.Count - 1);
        }

        /// <summary>Catmull-Rom teğetlerine dayanan kübik Bezier eğrisi; çizgi ve tabana kapanan
        /// dolgu geometrisi tek geçişte üretilir.</summary>
        private static (StreamGeometry Dolu, StreamGeometry Cizgi) Egri(IReadOnlyList<Point> noktalar, double taban)
        {
            StreamGeometry cizgi = new StreamGeometry();
            StreamGeometry dolgu = new StreamGeometry();
            using (StreamGeometryContext c = cizgi.Open())
            using (StreamGeometryContext d = dolgu.Open())
            {
                // Both figures trace the same curve. The line starts at the first point. The fill
                // starts on the baseline below that point, climbs to it, follows the curve and
                // drops back to the baseline, and closing it completes the area. At least one
                // point is required; callers pass two or more.
                c.BeginFigure(noktalar[0], isFilled: false, isClosed: false);
                d.BeginFigure(new Point(noktalar[0].X, taban), isFilled: true, isClosed: true);
                d.LineTo(noktalar[0], isStroked: false, isSmoothJoin: false);
                for (int i = 0; i < noktalar.Count - 1; i++)
                {
                    // At the ends the missing neighbour is replaced by the endpoint itself, so the
                    // first and last tangents are one-sided.
                    Point once = noktalar[Math.Max(0, i - 1)];
                    Point p1 = noktalar[i];
                    Point p2 = noktalar[i + 1];
                    Point sonra = noktalar[Math.Min(noktalar.Count - 1, i + 2)];

                    // Control points sit one sixth of the neighbour-to-neighbour difference away
                    // from each end, which converts Catmull-Rom to Bezier. Capping Y at the
                    // baseline with Math.Min keeps every control point, and so the whole curve,
                    // from dipping below the axis.
                    Point kontrol1 = new Point(p1.X + ((p2.X - once.X) / 6), Math.Min(taban, p1.Y + ((p2.Y - once.Y) / 6)));
                    Point kontrol2 = new Point(p2.X - ((sonra.X - p1.X) / 6), Math.Min(taban, p2.Y - ((sonra.Y - p1.Y) / 6)));
                    c.BezierTo(kontrol1, kontrol2, p2, isStroked: true, isSmoothJoin: true);
                    d.BezierTo(kontrol1, kontrol2, p2, isStroked: false, isSmoothJoin: false);
                }

                d.LineTo(new Point(noktalar[noktalar.Count - 1].X, taban), isStroked: false, isSmoothJoin: false);
            }

            cizgi.Freeze();
            dolgu.Freeze();
            // Returned in (fill, line) order to match the tuple element names.
            return (dolgu, cizgi);
        }

        protected override void OnRender(DrawingContext dc)
        {
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
            Rect b = Alan;
            if (b.Width <= 0 || b.Height <= 0)
            {
                return;
            }

            double enBuyuk = EnBuyuk();

            // İzgara + Y ölçeği.
            Pen izgara = new Pen(new SolidColorBrush(TemaRengi("ChartGridColor", Colors.LightGray)), 1.0);
            izgara.DashStyle = new DashStyle(new double[] { 3, 3 }, 0);
            izgara.Freeze();
            // Unlike in the bar chart, all five grid lines and axis labels are always drawn, even
            // with no data.
            for (int k = 0; k <= 4; k++)
            {
                double y = Math.Round(b.Bottom - (b.Height * k / 4)) + 0.5;
                dc.DrawLine(izgara, new Point(b.Left, y), new Point(b.Right, y));
                FormattedText etiket = Metin(Bicimle(enBuyuk * k / 4), 10.5, Soluk);
                dc.DrawText(etiket, new Point(EksenGenisligi - etiket.Width - 10, y - (etiket.Height / 2)));
            }

            // A single point cannot form a curve, so one point shows the empty message, just as no
            // points do.
            if (Veriler.Count < 2)
            {
                FormattedText bos = Metin(BosMetin, 12, Soluk);
                dc.DrawText(bos, new Point(b.Left + ((b.Width - bos.Width) / 2), b.Top + (b.Height / 2) - 8));
                return;
            }

            Color renk = SeriRengi();

            // Screen positions for the main series, reused for the curve, the markers, the labels
            // and the tooltip anchor.
            List<Point> noktalar = Enumerable.Range(0, Veriler.Count).Select(i => NoktaKonumu(i, Veriler[i].Deger, enBuyuk)).ToList();

            // Karşılaştırma serisi: soluk renkte kesik çizgi.
            IReadOnlyList<double>? kars = KarsilastirmaDegerleri;
            // The comparison series is drawn first, beneath the main series, and only when its
            // count matches Veriler so the indices line up.
            if (kars is not null && kars.Count == Veriler.Count)
            {
                List<Point> karsNoktalari = Enumerable.Range(0, kars.Count).Select(i => NoktaKonumu(i, kars[i], enBuyuk)).ToList();
                StreamGeometry onceki = Egri(karsNoktalari, b.Bottom).Cizgi;
                Pen karsPen = new Pen(
                    new SolidColorBrush(TemaRengi("MutedBrush", Colors.Gray)),
                    1.6);
                karsPen.DashStyle = new DashStyle(new double[] { 3, 2.5 }, 0);
                karsPen.LineJoin = PenLineJoin.Round;
                // Only the line geometry is used, so the comparison series gets no fill.
                dc.DrawGeometry(null, karsPen, onceki);
            }

            (StreamGeometry dolu, StreamGeometry cizgi) = Egri(noktalar, b.Bottom);

            if (!SadeceCizgi)
            {
                // The fill fades from alpha 90 at the top to fully transparent at the bottom.
                LinearGradientBrush doluluk = new LinearGradientBrush(
                    Color.FromArgb(90, renk.R, renk.G, renk.B),
                    Color.FromArgb(0, renk.R, renk.G, renk.B),
                    90);
                dc.DrawGeometry(doluluk, null, dolu);
            }

            dc.DrawGeometry(
                null,
                new Pen(new SolidColorBrush(renk), 2.5) { LineJoin = PenLineJoin.Round },
                cizgi);

            Brush nokta = ALMERO.Arayuz.TemaYoneticisi.Firca("CardBrush");
            // Step between the X labels that are shown, allowing about one label per 46 pixels.
            // Example: 30 points on a 460-pixel plot allow 10 labels, so every 3rd label is drawn,
            // plus the hovered one and the last one.
            int atlama = Math.Max(1, (int)Math.Ceiling(Veriler.Count / Math.Max(1.0, b.Width / 46.0)));
            for (int i = 0; i < noktalar.Count; i++)
            {
                bool on = i == UzerindekiIndeks;
                // Markers are drawn over the line and filled with the card brush; the hovered
                // marker grows from radius 3.5 to 5.5.
                dc.DrawEllipse(nokta, new Pen(new SolidColorBrush(renk), 2.0), noktalar[i], on ? 5.5 : 3.5, on ? 5.5 : 3.5);

                if (i % atlama == 0 || on || i == noktalar.Count - 1)
                {
                    FormattedText etiket = Metin(Veriler[i].Etiket, 10.5, on ? Yazi : Soluk);
                    // Labels are centred under their point but clamped to the element's width so
                    // the first and last do not spill off the edges.
                    dc.DrawText(etiket, new Point(Math.Clamp(noktalar[i].X - (etiket.Width / 2), 0, Math.Max(0, ActualWidth - etiket.Width)), b.Bottom + 6));
                }
            }

            if (UzerindekiIndeks >= 0 && UzerindekiIndeks < Veriler.Count)
            {
                Point capa = noktalar[UzerindekiIndeks];
                // A faint vertical guide at the hovered point spans the full plot height.
                dc.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(90, renk.R, renk.G, renk.B)), 1.0), new Point(capa.X, b.Top), new Point(capa.X, b.Bottom));
                string ipucuDeger = Bicimle(Veriler[UzerindekiIndeks].Deger);
                IReadOnlyList<double>? karsNokta = KarsilastirmaDegerleri;
                if (karsNokta is not null && karsNokta.Count == Veriler.Count)
                {
                    // When a matching comparison series exists, its value at the same index is
                    // appended to the tooltip after the series name.
                    ipucuDeger += "  •  " + KarsilastirmaAdi + ": " + Bicimle(karsNokta[UzerindekiIndeks]);
                }

                IpucuCiz(dc, capa, Veriler[UzerindekiIndeks].Ipucu ?? Veriler[UzerindekiIndeks].Etiket, ipucuDeger);
            }
        }
    }
}
