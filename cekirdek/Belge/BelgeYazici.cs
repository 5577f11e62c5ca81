using PdfSharp.Drawing;
using PdfSharp.Pdf;
using System.Runtime.Versioning;
using PDFtoImage;

namespace ALMERO.Belge;

/// <summary>
/// PDF belgesi: firma başlığı, belge başlığı ve eklenen bloklar; her sayfada firma başlığı, altta
/// marka adı, alt not ve sayfa numarası. PDFsharp ile çizilir, sayfa görüntüleri PDFium ile üretilir.
/// </summary>
public sealed class BelgeYazici : BelgeIcerigi
{
    // A4 content widths with 16 mm side margins; BelgeServisi measures tables against these values.
    private const float DikeyIcerik = 504.58f, YatayIcerik = 751.19f;
    private const double A4Kisa = 595.28, A4Uzun = 841.89;
    // Slip: 80 mm roll with 4 mm margins; one page as long as its content.
    private const double FisKagit = 226.77, FisKenar = 11.34;
    private const double UstKenar = 34, AltKenar = 28, BaslikArasi = 12, AltBilgiArasi = 8;

    private readonly FirmaBilgisi _firma;
    private string? _baslik;

    /// <summary>Firma kimliği ve (alt bilgide yazan) marka adıyla belge kurar; <paramref name="fis"/> dar fiş kâğıdıdır.</summary>
    public BelgeYazici(FirmaBilgisi firma, string markaAdi, bool fis = false)
    {
        _firma = firma;
        MarkaAdi = markaAdi ?? "";
        Fis = fis;
    }

    /// <summary>Alt bilgide yazan marka adı.</summary>
    public string MarkaAdi { get; }

    /// <summary>Vurgu rengi ("#RRGGBB"); geçersizse koyu mavi.</summary>
    public string? AnaRenk { get; set; }

    /// <summary>Her sayfanın altına yazılan not.</summary>
    public string? AltNot { get; set; }

    /// <summary>Yatay sayfa; çizimde uygulanır, içerik eklendikten sonra da değiştirilebilir. Fişte etkisizdir.</summary>
    public bool Yatay { get; set; }

    /// <summary>Fiş (dar rulo kâğıt) kipi: dönmez, genişliği sabittir.</summary>
    public bool Fis { get; }

    /// <summary>İçerik genişliği (nokta): dikey 504,58, yatay 751,19; fişte 204,09.</summary>
    public float IcerikGenisligi => Fis ? (float)(FisKagit - 2 * FisKenar) : Yatay ? YatayIcerik : DikeyIcerik;

    /// <summary>QuestPDF yerine geçen kütüphanenin lisans ayarını yapar; belgelerden önce bir kez çağrılır.</summary>
    public static void LisansAyarla() => QuestPDF.Settings.License = QuestPDF.LicenseType.Community;

    /// <summary>Belge başlığı: başlık, alt başlık, varsa belge numarası ve tarih.</summary>
    public void Baslik(string baslik, string? altBaslik, string? belgeNo, DateTime tarih)
    {
        _baslik ??= baslik;
        Bloklar.Add(new BaslikBlogu(baslik ?? "", altBaslik, belgeNo, tarih));
    }

    /// <summary>Belgeyi bellekte PDF olarak üretir.</summary>
    public byte[] PdfBaytlari()
    {
        YaziTipiCozucu.Kur();
        using var olcum = XGraphics.CreateMeasureContext(new XSize(2000, 2000), XGraphicsUnit.Point, XPageDirection.Downwards);
        var c = new Cizer(olcum, Cizer.Renk(AnaRenk));
        double w = IcerikGenisligi;
        var kagitW = Fis ? FisKagit : Yatay ? A4Uzun : A4Kisa;
        var kenar = (kagitW - w) / 2;
        var (ust, alt) = Fis ? (FisKenar, FisKenar) : (UstKenar, AltKenar);
        using var logo = LogoYukle();
        var (basY, basCiz) = FirmaBasligi(c, w, logo);
        var (altY, altCiz) = AltBilgi(c, w);

        var parcalar = Yerlesim.Parcalar(this, c, w);
        var alan = Fis ? double.MaxValue : (Yatay ? A4Kisa : A4Uzun) - ust - alt - basY - BaslikArasi - altY - AltBilgiArasi;
        var sayfalar = Yerlesim.Sayfala(parcalar, alan);

        using var belge = new PdfDocument();
        belge.Info.Title = _baslik ?? MarkaAdi;
        belge.Info.Creator = MarkaAdi;
        for (var s = 0; s < sayfalar.Count; s++)
        {
            var icerikY = sayfalar[s].Select(x => x.Y + x.Parca.Yukseklik).DefaultIfEmpty(0).Max();
            var kagitH = Fis ? ust + basY + BaslikArasi + icerikY + AltBilgiArasi + altY + alt
                : Yatay ? A4Kisa : A4Uzun;
            var sayfa = belge.AddPage();
            sayfa.Width = XUnit.FromPoint(kagitW);
            sayfa.Height = XUnit.FromPoint(kagitH);
            using var g = XGraphics.FromPdfPage(sayfa);
            basCiz(g, kenar, ust);
            var y0 = ust + basY + BaslikArasi;
            foreach (var (p, y) in sayfalar[s])
                p.Ciz(g, kenar, y0 + y);
            altCiz(g, kenar, kagitH - alt - altY, s + 1, sayfalar.Count);
        }
        using var akis = new MemoryStream();
        belge.Save(akis, false);
        return akis.ToArray();
    }

    /// <summary>Sayfaların PNG görüntüleri, sayfa sırasıyla (yazdırma ve ön izleme için).</summary>
    public IReadOnlyList<byte[]> SayfaPngleri(int dpi)
    {
        // PDFium ships for these systems only.
        if (OperatingSystem.IsWindows() || OperatingSystem.IsLinux() || OperatingSystem.IsMacOS())
            return Goruntule(PdfBaytlari(), dpi);
        throw new PlatformNotSupportedException("Sayfa görüntüsü bu işletim sisteminde üretilemez.");
    }

    [SupportedOSPlatform("windows"), SupportedOSPlatform("linux"), SupportedOSPlatform("macos")]
    private static List<byte[]> Goruntule(byte[] pdf, int dpi)
    {
        var sonuc = new List<byte[]>();
        var secenek = new RenderOptions { Dpi = dpi };
        for (var i = 0; i < Conversion.GetPageCount(pdf); i++)
        {
            using var akis = new MemoryStream();
            Conversion.SavePng(akis, pdf, i, options: secenek);
            sonuc.Add(akis.ToArray());
        }
        return sonuc;
    }

    /// <summary>
    /// Her sayfayı <paramref name="klasor"/> içine "&lt;onEk&gt;-&lt;sayfa&gt;.png" olarak yazar; yolları
    /// sayfa sırasıyla döndürür.
    /// </summary>
    public IReadOnlyList<string> SayfaGorselleri(string klasor, string onEk, int dpi)
    {
        Directory.CreateDirectory(klasor);
        var yollar = new List<string>();
        foreach (var png in SayfaPngleri(dpi))
        {
            var yol = Path.Combine(klasor, onEk + "-" + (yollar.Count + 1) + ".png");
            File.WriteAllBytes(yol, png);
            yollar.Add(yol);
        }
        return yollar;
    }

    private XImage? LogoYukle()
    {
        if (string.IsNullOrWhiteSpace(_firma.LogoYolu) || !File.Exists(_firma.LogoYolu)) return null;
        try { return XImage.FromFile(_firma.LogoYolu); }
        // An unreadable or unsupported logo leaves the header without a picture rather than failing the document.
        catch (Exception) { return null; }
    }

    /// <summary>Firma başlığı: solda logo, yanında ad ve iletişim satırları, altında vurgu çizgisi.</summary>
    private (double, Action<XGraphics, double, double>) FirmaBasligi(Cizer c, double w, XImage? logo)
    {
        double lw = 0, lh = 0;
        if (logo != null && logo.PointWidth > 0 && logo.PointHeight > 0)
        {
            var oran = Math.Min(Math.Min(140, w * 0.3) / logo.PointWidth, 50 / logo.PointHeight);
            (lw, lh) = (logo.PointWidth * oran, logo.PointHeight * oran);
        }
        var tx = lw > 0 ? lw + 12 : 0;
        var tw = w - tx;
        var ad = Yerlesim.Sar(c, _firma.Ad, 13, true, tw, false);
        var bilgi = new List<string?>
        {
            _firma.Adres,
            string.Join("  ·  ", new[] { Onek("Tel: ", _firma.Telefon), _firma.Eposta, _firma.WebSitesi }.Where(x => !string.IsNullOrWhiteSpace(x))),
            string.Join("  ·  ", new[] { Onek("Vergi Dairesi: ", _firma.VergiDairesi), Onek("Vergi No: ", _firma.VergiNo) }.Where(x => x != null)),
        };
        bilgi.AddRange(_firma.EkSatirlar);
        var satirlar = bilgi.Where(x => !string.IsNullOrWhiteSpace(x)).SelectMany(x => Yerlesim.Sar(c, x, 8, false, tw, false)).ToList();
        var metinY = ad.Count * Cizer.SatirYuksekligi(13) + satirlar.Count * Cizer.SatirYuksekligi(8);
        var h = Math.Max(lh, metinY);
        return (h + 6, (g, x, y) =>
        {
            if (logo != null && lw > 0) g.DrawImage(logo, x, y + (h - lh) / 2, lw, lh);
            Yerlesim.SatirlariCiz(g, c, ad, 13, c.AnaFirca, x + tx, y, tw);
            Yerlesim.SatirlariCiz(g, c, satirlar, 8, Cizer.Gri, x + tx, y + ad.Count * Cizer.SatirYuksekligi(13), tw);
            g.DrawLine(new XPen(c.Ana, 1.2), x, y + h + 5, x + w, y + h + 5);
        });
    }

    private static string? Onek(string onek, string? deger) => string.IsNullOrWhiteSpace(deger) ? null : onek + deger;

    /// <summary>Alt bilgi: ince çizgi, ortada alt not, altında solda marka adı ve sağda "Sayfa i / n".</summary>
    private (double, Action<XGraphics, double, double, int, int>) AltBilgi(Cizer c, double w)
    {
        var not = string.IsNullOrWhiteSpace(AltNot) ? [] : Yerlesim.Sar(c, AltNot, 7.5, false, w, false);
        var lh = Cizer.SatirYuksekligi(7.5);
        var marka = Yerlesim.Sar(c, MarkaAdi, 7.5, false, w * 0.6, false).Take(1).ToList();
        return (4 + not.Count * lh + lh, (g, x, y, sayfa, toplam) =>
        {
            g.DrawLine(Cizer.Cizgi, x, y, x + w, y);
            Yerlesim.SatirlariCiz(g, c, not, 7.5, Cizer.Gri, x, y + 4, w, 1);
            var sy = y + 4 + not.Count * lh;
            Yerlesim.SatirlariCiz(g, c, marka, 7.5, Cizer.Gri, x, sy, w);
            var no = Yerlesim.Sar(c, "Sayfa " + sayfa + " / " + toplam, 7.5, false, w, false);
            Yerlesim.SatirlariCiz(g, c, no, 7.5, Cizer.Gri, x, sy, w, 2);
        });
    }
}
