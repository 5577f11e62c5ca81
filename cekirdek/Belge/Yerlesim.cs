using System.Globalization;
using System.Text;
using PdfSharp.Drawing;

namespace ALMERO.Belge;

/// <summary>
/// Yerleşmiş bir parça: yüksekliği bilinir, verilen sol üst köşeye çizilir. Sayfalar parçalar
/// arasında bölünür.
/// </summary>
internal sealed class Parca
{
    public double Yukseklik;
    public Action<XGraphics, double, double> Ciz = (_, _, _) => { };
    /// <summary>Parça yeni sayfayı açarsa önce bu (tablo başlığı) çizilir.</summary>
    public Parca? TekrarBaslik;
    /// <summary>Sonraki parçayla aynı sayfada kalır.</summary>
    public bool SonrakiyleTut;
    /// <summary>Sayfa başına düşerse atlanan boşluk.</summary>
    public bool Bosluk;

    public static Parca Aralik(double y) => new() { Yukseklik = y, Bosluk = true };
}

/// <summary>Ölçüm bağlamı, yazı tipleri ve renkler.</summary>
internal sealed class Cizer(XGraphics olcum, XColor ana)
{
    private readonly Dictionary<(double, bool), XFont> _fontlar = [];

    public XColor Ana { get; } = ana;
    /// <summary>Ana rengin beyaza karışmış açık tonu (tablo başlığı, toplam zemini).</summary>
    public XColor AnaAcik { get; } = Karistir(ana, 0.12);
    public static readonly XBrush Metin = new XSolidBrush(XColor.FromArgb(34, 34, 34));
    public static readonly XBrush Gri = new XSolidBrush(XColor.FromArgb(110, 110, 110));
    public static readonly XPen Cizgi = new(XColor.FromArgb(214, 214, 214), 0.6);

    public XBrush AnaFirca => new XSolidBrush(Ana);
    public XBrush AcikFirca => new XSolidBrush(AnaAcik);

    public XFont Font(double punto, bool kalin)
    {
        if (!_fontlar.TryGetValue((punto, kalin), out var f))
            _fontlar[(punto, kalin)] = f = new XFont(YaziTipiCozucu.Aile, punto, kalin ? XFontStyleEx.Bold : XFontStyleEx.Regular);
        return f;
    }

    public double Genislik(string s, double punto, bool kalin)
        => s.Length == 0 ? 0 : olcum.MeasureString(s, Font(punto, kalin)).Width;

    public static double SatirYuksekligi(double punto) => punto * 1.3;

    private static XColor Karistir(XColor c, double oran) => XColor.FromArgb(
        (int)(255 - (255 - c.R) * oran), (int)(255 - (255 - c.G) * oran), (int)(255 - (255 - c.B) * oran));

    /// <summary>"#RRGGBB" (veya "#AARRGGBB") metnini renge çevirir; geçersizse koyu mavi.</summary>
    public static XColor Renk(string? hex)
    {
        var h = (hex ?? "").Trim().TrimStart('#');
        if (h.Length == 8) h = h[2..];
        return h.Length == 6 && int.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v)
            ? XColor.FromArgb((v >> 16) & 255, (v >> 8) & 255, v & 255)
            : XColor.FromArgb(31, 78, 121);
    }
}

/// <summary>Sarılmış bir metin satırı: aynı kalınlıktaki ardışık sözcükler tek parça olur.</summary>
internal sealed record MetinSatiri(List<(string Metin, bool Kalin, double X)> Parcalar, double Genislik);

/// <summary>Blokları parçalara çeviren ve metin saran yerleşim kuralları.</summary>
internal static class Yerlesim
{
    private const double HucreYatay = 7, HucreDikey = 4, KutuIc = 11, KutuAra = 10, SutunAra = 16;

    // --- Metin -------------------------------------------------------------

    /// <summary>
    /// İşaretlemeyi çözer: "**" kalını açıp kapatır, "\" sonraki karakteri düz yazar. İşaretlemesiz
    /// metin tek koşudur.
    /// </summary>
    public static List<(string Metin, bool Kalin)> Kosular(string metin, bool kalin, bool isaretli)
    {
        if (!isaretli) return [(metin, kalin)];
        var sonuc = new List<(string, bool)>();
        var sb = new StringBuilder();
        var k = kalin;
        for (var i = 0; i < metin.Length; i++)
        {
            if (metin[i] == '\\' && i + 1 < metin.Length) { sb.Append(metin[++i]); continue; }
            if (metin[i] == '*' && i + 1 < metin.Length && metin[i + 1] == '*')
            {
                if (sb.Length > 0) sonuc.Add((sb.ToString(), k));
                sb.Clear();
                // Bold markup can only add weight: inside an already bold text it changes nothing.
                k = kalin || !k;
                i++;
                continue;
            }
            sb.Append(metin[i]);
        }
        if (sb.Length > 0) sonuc.Add((sb.ToString(), k));
        return sonuc;
    }

    /// <summary>Metni verilen genişliğe sarar; satır sonları korunur, sığmayan sözcük harf harf bölünür.</summary>
    public static List<MetinSatiri> Sar(Cizer c, string? metin, double punto, bool kalin, double genislik, bool isaretli)
    {
        var satirlar = new List<MetinSatiri>();
        var parcalar = new List<(string Metin, bool Kalin, double X)>();
        double x = 0;
        void Bitir()
        {
            satirlar.Add(new MetinSatiri(parcalar, x));
            parcalar = [];
            x = 0;
        }
        void Ekle(string s, bool k, bool bosluk)
        {
            var w = c.Genislik(s, punto, k);
            var ara = bosluk && parcalar.Count > 0 ? c.Genislik(" ", punto, k) : 0;
            if (parcalar.Count > 0 && x + ara + w > genislik) { Bitir(); ara = 0; }
            if (w > genislik && s.Length > 1)
            {
                // A word longer than the line is cut where it stops fitting.
                var n = 1;
                while (n < s.Length && c.Genislik(s[..(n + 1)], punto, k) <= genislik) n++;
                Ekle(s[..n], k, false);
                Bitir();
                Ekle(s[n..], k, false);
                return;
            }
            if (parcalar.Count > 0 && parcalar[^1].Kalin == k)
                parcalar[^1] = (parcalar[^1].Metin + (ara > 0 ? " " : "") + s, k, parcalar[^1].X);
            else
                parcalar.Add((s, k, x + ara));
            x += ara + w;
        }
        foreach (var paragraf in (metin ?? "").Replace("\r\n", "\n").Split('\n'))
        {
            var bosluk = false;
            foreach (var (kosu, k) in Kosular(paragraf, kalin, isaretli))
            {
                var sozcukler = kosu.Split(' ');
                for (var j = 0; j < sozcukler.Length; j++)
                {
                    if (j > 0) bosluk = true;
                    if (sozcukler[j].Length == 0) continue;
                    Ekle(sozcukler[j], k, bosluk);
                    bosluk = false;
                }
            }
            Bitir();
        }
        return satirlar;
    }

    /// <summary>Sarılmış satırları çizer; <paramref name="hiza"/> 0 sol, 1 orta, 2 sağ.</summary>
    public static void SatirlariCiz(XGraphics g, Cizer c, List<MetinSatiri> satirlar, double punto, XBrush firca,
        double x, double y, double genislik, int hiza = 0)
    {
        var lh = Cizer.SatirYuksekligi(punto);
        foreach (var s in satirlar)
        {
            var kay = hiza == 2 ? genislik - s.Genislik : hiza == 1 ? (genislik - s.Genislik) / 2 : 0;
            foreach (var (metin, kalin, px) in s.Parcalar)
                g.DrawString(metin, c.Font(punto, kalin), firca, x + kay + px, y, XStringFormats.TopLeft);
            y += lh;
        }
    }

    /// <summary>Satır satır bölünebilen metin parçaları.</summary>
    private static IEnumerable<Parca> MetinParcalari(Cizer c, string metin, double punto, bool kalin, double genislik,
        XBrush firca, bool isaretli)
    {
        var lh = Cizer.SatirYuksekligi(punto);
        foreach (var s in Sar(c, metin, punto, kalin, genislik, isaretli))
            yield return new Parca { Yukseklik = lh, Ciz = (g, x, y) => SatirlariCiz(g, c, [s], punto, firca, x, y, genislik) };
    }

    // --- Bloklar -----------------------------------------------------------

    /// <summary>İçeriğin bütün bloklarını verilen genişlikte parçalara çevirir.</summary>
    public static List<Parca> Parcalar(BelgeIcerigi icerik, Cizer c, double genislik)
    {
        var sonuc = new List<Parca>();
        foreach (var blok in icerik.Bloklar)
            sonuc.AddRange(blok switch
            {
                BaslikBlogu b => Baslik(c, b, genislik),
                ParagrafBlogu p => [Parca.Aralik(6), .. MetinParcalari(c, p.Metin, 9.5, false, genislik, Cizer.Metin, true)],
                BolumBlogu b => Bolum(c, b, genislik),
                TabloBlogu t => Tablo(c, t, genislik),
                TanimBlogu t => Tanim(c, t, genislik),
                ToplamlarBlogu t => Toplamlar(c, t, genislik),
                UzunMetinBlogu u => UzunMetin(c, u, genislik),
                ImzalarBlogu i => Imzalar(c, i, genislik),
                KutuBlogu k => Kutu(c, k, genislik),
                KutularBlogu k => YanYana(c, k.Kutular.Select(x => (x.Icerik, x.Baslik, true)).ToList(), KutuAra, genislik),
                SutunlarBlogu s => YanYana(c, s.Sutunlar.Select(x => (x, (string?)null, false)).ToList(), SutunAra, genislik),
                _ => [],
            });
        return sonuc;
    }

    private static IEnumerable<Parca> Baslik(Cizer c, BaslikBlogu b, double genislik)
    {
        // Beside the title sit the document number and date; on narrow (slip) pages they go below it.
        var dar = genislik < 320;
        var sagGenislik = dar ? genislik : 150;
        var solGenislik = dar ? genislik : genislik - sagGenislik - 10;
        var baslik = Sar(c, b.Baslik, 16, true, solGenislik, false);
        var alt = Sar(c, b.AltBaslik, 10, false, solGenislik, false);
        if (string.IsNullOrEmpty(b.AltBaslik)) alt.Clear();
        var sag = new List<string>();
        if (!string.IsNullOrWhiteSpace(b.BelgeNo)) sag.Add("Belge No: " + b.BelgeNo);
        sag.Add("Tarih: " + b.Tarih.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture));
        var sagSatirlar = sag.SelectMany(s => Sar(c, s, 9, false, sagGenislik, false)).ToList();
        var solY = baslik.Count * Cizer.SatirYuksekligi(16) + alt.Count * Cizer.SatirYuksekligi(10);
        var sagY = sagSatirlar.Count * Cizer.SatirYuksekligi(9);
        var y = (dar ? solY + 4 + sagY : Math.Max(solY, sagY)) + 8;
        yield return new Parca
        {
            Yukseklik = y,
            Ciz = (g, x, ust) =>
            {
                SatirlariCiz(g, c, baslik, 16, c.AnaFirca, x, ust, solGenislik);
                SatirlariCiz(g, c, alt, 10, Cizer.Gri, x, ust + baslik.Count * Cizer.SatirYuksekligi(16), solGenislik);
                if (dar) SatirlariCiz(g, c, sagSatirlar, 9, Cizer.Metin, x, ust + solY + 4, genislik);
                else SatirlariCiz(g, c, sagSatirlar, 9, Cizer.Metin, x + genislik - sagGenislik, ust, sagGenislik, 2);
            },
        };
        yield return Parca.Aralik(4);
    }

    private static IEnumerable<Parca> Bolum(Cizer c, BolumBlogu b, double genislik)
    {
        var satirlar = Sar(c, b.Baslik, 11, true, genislik, false);
        var y = satirlar.Count * Cizer.SatirYuksekligi(11);
        yield return Parca.Aralik(12);
        yield return new Parca
        {
            Yukseklik = y + 6,
            SonrakiyleTut = true,
            Ciz = (g, x, ust) =>
            {
                SatirlariCiz(g, c, satirlar, 11, c.AnaFirca, x, ust, genislik);
                g.DrawLine(new XPen(c.Ana, 0.8), x, ust + y + 2, x + genislik, ust + y + 2);
            },
        };
    }

    private static IEnumerable<Parca> Tablo(Cizer c, TabloBlogu t, double genislik)
    {
        var n = Math.Max(t.Basliklar.Count, t.Satirlar.Count == 0 ? 0 : t.Satirlar.Max(s => s.Count));
        if (n == 0) yield break;
        // Relative weights are scaled to the width; missing weights count as the average one.
        var agirlik = Enumerable.Range(0, n).Select(i => i < t.Genislikler.Count && t.Genislikler[i] > 0
            ? (double)t.Genislikler[i] : t.Genislikler.Where(w => w > 0).DefaultIfEmpty(1).Average(w => (double)w)).ToArray();
        var toplam = agirlik.Sum();
        var w = agirlik.Select(a => genislik * a / toplam).ToArray();

        Parca Satir(IReadOnlyList<string?> hucreler, double punto, bool kalin, bool isaretli, XBrush? zemin, bool ustCizgi)
        {
            var sarilmis = Enumerable.Range(0, n).Select(i =>
                Sar(c, i < hucreler.Count ? hucreler[i] : null, punto, kalin, Math.Max(1, w[i] - 2 * HucreYatay), isaretli)).ToList();
            var y = sarilmis.Max(s => s.Count) * Cizer.SatirYuksekligi(punto) + 2 * HucreDikey;
            if (t.EnAzSatirYuksekligi is { } enAz && !ustCizgi && zemin == null) y = Math.Max(y, enAz);
            return new Parca
            {
                Yukseklik = y,
                Ciz = (g, x, ust) =>
                {
                    if (zemin != null) g.DrawRectangle(zemin, x, ust, genislik, y);
                    if (ustCizgi) g.DrawLine(new XPen(c.Ana, 1), x, ust, x + genislik, ust);
                    else g.DrawLine(Cizer.Cizgi, x, ust + y, x + genislik, ust + y);
                    var hx = x;
                    for (var i = 0; i < n; i++)
                    {
                        SatirlariCiz(g, c, sarilmis[i], punto, Cizer.Metin, hx + HucreYatay, ust + HucreDikey,
                            w[i] - 2 * HucreYatay, t.SagaHizali.Contains(i) ? 2 : 0);
                        hx += w[i];
                    }
                },
            };
        }

        yield return Parca.Aralik(6);
        var baslik = Satir(t.Basliklar, 8.5, true, false, c.AcikFirca, false);
        baslik.SonrakiyleTut = true;
        yield return baslik;
        foreach (var s in t.Satirlar)
        {
            var p = Satir(s, 9, false, true, null, false);
            p.TekrarBaslik = baslik;
            yield return p;
        }
        if (t.ToplamSatiri != null)
        {
            var p = Satir(t.ToplamSatiri, 9, true, true, c.AcikFirca, true);
            p.TekrarBaslik = baslik;
            yield return p;
        }
    }

    private static IEnumerable<Parca> Tanim(Cizer c, TanimBlogu t, double genislik)
    {
        var hw = genislik / t.SutunSayisi;
        yield return Parca.Aralik(6);
        foreach (var satir in t.Ciftler.Chunk(t.SutunSayisi))
        {
            var hucreler = satir.Select(ct => (
                Etiket: Sar(c, ct.Etiket, 7.5, false, hw - 12, false),
                Deger: Sar(c, ct.Deger, 9.5, false, hw - 12, true))).ToList();
            var y = hucreler.Max(h => h.Etiket.Count * Cizer.SatirYuksekligi(7.5) + h.Deger.Count * Cizer.SatirYuksekligi(9.5)) + 8;
            yield return new Parca
            {
                Yukseklik = y,
                Ciz = (g, x, ust) =>
                {
                    for (var i = 0; i < hucreler.Count; i++)
                    {
                        var (etiket, deger) = hucreler[i];
                        SatirlariCiz(g, c, etiket, 7.5, Cizer.Gri, x + i * hw + 6, ust + 4, hw - 12);
                        SatirlariCiz(g, c, deger, 9.5, Cizer.Metin, x + i * hw + 6,
                            ust + 4 + etiket.Count * Cizer.SatirYuksekligi(7.5), hw - 12);
                    }
                    g.DrawLine(Cizer.Cizgi, x, ust + y, x + genislik, ust + y);
                },
            };
        }
    }

    private static IEnumerable<Parca> Toplamlar(Cizer c, ToplamlarBlogu t, double genislik)
    {
        var kw = Math.Min(genislik, Math.Max(220, genislik * 0.45));
        yield return Parca.Aralik(8);
        for (var i = 0; i < t.Satirlar.Count; i++)
        {
            var (etiket, metin) = t.Satirlar[i];
            var son = i == t.Satirlar.Count - 1;
            var punto = son ? 10.5 : 9.5;
            var sol = Sar(c, etiket, punto, son, kw * 0.55 - 8, false);
            var sag = Sar(c, metin, punto, son, kw * 0.45 - 8, false);
            var y = Math.Max(sol.Count, sag.Count) * Cizer.SatirYuksekligi(punto) + 6;
            yield return new Parca
            {
                Yukseklik = y,
                SonrakiyleTut = !son,
                Ciz = (g, x, ust) =>
                {
                    var bx = x + genislik - kw;
                    if (son)
                    {
                        g.DrawRectangle(c.AcikFirca, bx, ust, kw, y);
                        g.DrawLine(new XPen(c.Ana, 1), bx, ust, bx + kw, ust);
                    }
                    SatirlariCiz(g, c, sol, punto, son ? c.AnaFirca : Cizer.Gri, bx + 6, ust + 3, kw * 0.55 - 8);
                    SatirlariCiz(g, c, sag, punto, Cizer.Metin, bx + kw * 0.55, ust + 3, kw * 0.45 - 6, 2);
                },
            };
        }
    }

    private static IEnumerable<Parca> UzunMetin(Cizer c, UzunMetinBlogu u, double genislik)
    {
        yield return Parca.Aralik(10);
        var etiket = Sar(c, u.Etiket, 9, true, genislik, false);
        yield return new Parca
        {
            Yukseklik = etiket.Count * Cizer.SatirYuksekligi(9) + 2,
            SonrakiyleTut = true,
            Ciz = (g, x, y) => SatirlariCiz(g, c, etiket, 9, c.AnaFirca, x, y, genislik),
        };
        foreach (var p in MetinParcalari(c, u.Metin, 9.5, false, genislik, Cizer.Metin, true))
            yield return p;
    }

    private static IEnumerable<Parca> Imzalar(Cizer c, ImzalarBlogu i, double genislik)
    {
        if (i.Etiketler.Length == 0) yield break;
        var n = i.Etiketler.Length;
        var w = (genislik - 24 * (n - 1)) / n;
        var etiketler = i.Etiketler.Select(e => Sar(c, e, 9, false, w, false)).ToList();
        yield return Parca.Aralik(28);
        yield return new Parca
        {
            Yukseklik = 64,
            Ciz = (g, x, y) =>
            {
                for (var k = 0; k < n; k++)
                {
                    var sx = x + k * (w + 24);
                    SatirlariCiz(g, c, etiketler[k], 9, Cizer.Gri, sx, y, w, 1);
                    g.DrawLine(new XPen(XColor.FromArgb(120, 120, 120), 0.7), sx + 10, y + 58, sx + w - 10, y + 58);
                }
            },
        };
    }

    /// <summary>Kutu başlığı ve içeriği; baştaki boşluklar atılır.</summary>
    private static List<Parca> KutuIcerigi(Cizer c, BelgeIcerigi icerik, string? baslik, double genislik)
    {
        var ic = Parcalar(icerik, c, genislik).SkipWhile(p => p.Bosluk).ToList();
        if (!string.IsNullOrEmpty(baslik))
        {
            var satirlar = Sar(c, baslik, 9, true, genislik, false);
            ic.Insert(0, new Parca
            {
                Yukseklik = satirlar.Count * Cizer.SatirYuksekligi(9) + 3,
                SonrakiyleTut = true,
                Ciz = (g, x, y) => SatirlariCiz(g, c, satirlar, 9, c.AnaFirca, x, y, genislik),
            });
        }
        return ic;
    }

    private static void Cerceve(XGraphics g, Cizer c, double x, double y, double w, double h, bool ust, bool alt)
    {
        g.DrawRectangle(new XSolidBrush(XColor.FromArgb(250, 250, 251)), x, y, w, h);
        var kalem = new XPen(XColor.FromArgb(200, 200, 204), 0.7);
        g.DrawLine(kalem, x, y, x, y + h);
        g.DrawLine(kalem, x + w, y, x + w, y + h);
        if (ust) g.DrawLine(new XPen(c.Ana, 1.2), x, y, x + w, y);
        if (alt) g.DrawLine(kalem, x, y + h, x + w, y + h);
    }

    /// <summary>
    /// Tek kutu sayfalar arasında bölünebilir: her iç parça kendi çerçeve kesitini çizer, ilk parça
    /// üst, son parça alt kenarı ve iç boşluğu alır.
    /// </summary>
    private static IEnumerable<Parca> Kutu(Cizer c, KutuBlogu k, double genislik)
    {
        var ic = KutuIcerigi(c, k.Icerik, k.Baslik, genislik - 2 * KutuIc);
        yield return Parca.Aralik(8);
        if (ic.Count == 0)
        {
            yield return new Parca { Yukseklik = 2 * KutuIc, Ciz = (g, x, y) => Cerceve(g, c, x, y, genislik, 2 * KutuIc, true, true) };
            yield break;
        }
        var sarili = new Dictionary<Parca, Parca>();
        Parca Kapla(Parca p, bool ilk, bool son)
        {
            var ust = ilk ? KutuIc : 0;
            var h = p.Yukseklik + ust + (son ? KutuIc : 0);
            return new Parca
            {
                Yukseklik = h,
                SonrakiyleTut = p.SonrakiyleTut,
                TekrarBaslik = p.TekrarBaslik == null ? null
                    : sarili.TryGetValue(p.TekrarBaslik, out var b) ? b : sarili[p.TekrarBaslik] = Kapla(p.TekrarBaslik, false, false),
                Ciz = (g, x, y) =>
                {
                    Cerceve(g, c, x, y, genislik, h, ilk, son);
                    p.Ciz(g, x + KutuIc, y + ust);
                },
            };
        }
        for (var i = 0; i < ic.Count; i++)
            yield return Kapla(ic[i], i == 0, i == ic.Count - 1);
    }

    /// <summary>Yan yana kutular veya sütunlar: bölünmez tek parça, yüksekliği en uzun sütunun.</summary>
    private static IEnumerable<Parca> YanYana(Cizer c, List<(BelgeIcerigi Icerik, string? Baslik, bool Kutu)> sutunlar,
        double ara, double genislik)
    {
        if (sutunlar.Count == 0) yield break;
        var sw = (genislik - ara * (sutunlar.Count - 1)) / sutunlar.Count;
        var ic = sutunlar.Select(s => KutuIcerigi(c, s.Icerik, s.Baslik, s.Kutu ? sw - 2 * KutuIc : sw)).ToList();
        var pay = sutunlar[0].Kutu ? 2 * KutuIc : 0;
        var h = ic.Max(p => p.Sum(x => x.Yukseklik)) + pay;
        yield return Parca.Aralik(8);
        yield return new Parca
        {
            Yukseklik = h,
            Ciz = (g, x, y) =>
            {
                for (var i = 0; i < sutunlar.Count; i++)
                {
                    var sx = x + i * (sw + ara);
                    if (sutunlar[i].Kutu) Cerceve(g, c, sx, y, sw, h, true, true);
                    var py = y + pay / 2;
                    foreach (var p in ic[i])
                    {
                        p.Ciz(g, sx + pay / 2, py);
                        py += p.Yukseklik;
                    }
                }
            },
        };
    }

    // --- Sayfalama ---------------------------------------------------------

    /// <summary>
    /// Parçaları sayfalara dağıtır: sayfa başındaki boşluk atılır, birlikte tutulan parçalar
    /// sığmıyorsa birlikte yeni sayfaya geçer, tablo satırı yeni sayfayı açarsa başlığı yinelenir.
    /// </summary>
    public static List<List<(Parca Parca, double Y)>> Sayfala(List<Parca> parcalar, double alan)
    {
        var sayfalar = new List<List<(Parca, double)>> { new() };
        double y = 0;
        for (var i = 0; i < parcalar.Count; i++)
        {
            var p = parcalar[i];
            if (p.Bosluk && y == 0) continue;
            var gereken = p.Yukseklik;
            for (var j = i; j + 1 < parcalar.Count && parcalar[j].SonrakiyleTut && gereken < alan; j++)
                gereken += parcalar[j + 1].Yukseklik;
            if (y > 0 && y + Math.Min(gereken, alan) > alan)
            {
                sayfalar.Add([]);
                y = 0;
                if (p.Bosluk) continue;
                if (p.TekrarBaslik != null)
                {
                    sayfalar[^1].Add((p.TekrarBaslik, 0));
                    y = p.TekrarBaslik.Yukseklik;
                }
            }
            sayfalar[^1].Add((p, y));
            y += p.Yukseklik;
        }
        return sayfalar;
    }
}
