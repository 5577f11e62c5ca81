/*
 * Tests that documents built with BelgeYazici come out as PDFs carrying the expected text, page
 * count and page size, by reading the bytes back through the PDFium reader at the bottom of the
 * class rather than through the writer. Yazici builds a shared header; each test adds blocks,
 * calls PdfBaytlari and checks the per-page text or the first page's size. One test swaps a table
 * block by reflection before turning the page to landscape, another writes page images into the
 * temporary folder that Dispose removes, and a theory checks file-name cleaning on fixed inputs.
 */
using System.Runtime.InteropServices;
using ALMERO.Belge;
using ALMERO.Veri;
using Xunit;

namespace ALMERO.Testler;

public sealed class BelgeTestleri : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for every test, so each test gets its own folder name; the folder
    /// exists only once something writes into it.
    /// </summary>
    private readonly string _klasor = Path.Combine(Path.GetTempPath(), "belge-test-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // The delete is recursive, so the page images go with the folder.
        if (Directory.Exists(_klasor)) Directory.Delete(_klasor, true);
    }

    /// <summary>
    /// The date 3 May 2024 set here is what the first test expects to see as "03.05.2024"; fis
    /// selects the narrow slip layout checked at the end of the landscape test.
    /// </summary>
    private static BelgeYazici Yazici(bool fis = false)
    {
        var firma = new FirmaBilgisi { Ad = "Çınar Gıda Ltd. Şti.", Adres = "İstiklal Cad. No: 5, Iğdır", Telefon = "0 476 000 00 00" };
        firma.EkSatirlar.Add("MERSİS No: 0123456789");
        var b = new BelgeYazici(firma, "Örnek Program", fis) { AnaRenk = "#2E7D32", AltNot = "Bizi tercih ettiğiniz için teşekkürler." };
        b.Baslik("Satış Faturası", "Şükrü Öztürk", "F-2024-017", new DateTime(2024, 5, 3));
        return b;
    }

    [Fact]
    public void BelgeMetniBaslikTurkceAdVeToplamTasir()
    {
        var b = Yazici();
        // Kacis escapes the stars, so they must appear literally in the text instead of being read
        // as bold markup.
        b.TanimTablosu([("Müşteri", "Şükrü Öztürk"), ("Vergi No", "—"), ("Not", BelgeBicim.Kacis("2*3 **değil** kalın"))], 2);
        b.Bolum("Kalemler");
        // The numeric column indices count over the full header list, so [2, 3] are Miktar and
        // Tutar; the null cell, the total row and the relative widths 1:6:2:3 must not break the
        // output.
        b.Tablo(["#", "Ürün", "Miktar", "Tutar"],
            [["1", "Kaşar peyniri **indirimli**", "2", "450,00"], ["2", null, "1", "784,56"]],
            [2, 3], ["", "Toplam", "3", "1.234,56"], [1, 6, 2, 3]);
        b.Toplamlar([("Ara toplam", "1.234,56 TL"), ("Genel toplam", "1.456,78 TL")]);
        b.UzunMetin("Açıklama", "Teslimat ğüşıöç İĞÜŞÖÇ");
        b.Imzalar("Teslim eden", "Teslim alan");

        var pdf = b.PdfBaytlari();
        // Every PDF file starts with the "%PDF" header.
        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(pdf, 0, 4));
        // Pages are joined so that one Contains call searches all of them; "Sayfa 1 / 1" also
        // proves the content fits on a single page.
        var metin = string.Join("\n", Pdfium.Metinler(pdf));
        foreach (var beklenen in new[] { "Satış Faturası", "Şükrü Öztürk", "Çınar Gıda Ltd. Şti.", "1.456,78 TL",
                     "Teslimat ğüşıöç İĞÜŞÖÇ", "Örnek Program", "Sayfa 1 / 1", "03.05.2024", "MERSİS No" })
            Assert.Contains(beklenen, metin);
        // Markup is consumed, escaped stars stay as typed.
        Assert.Contains("Kaşar peyniri indirimli", metin);
        // Unescaped double stars are consumed as formatting, so only the plain words remain.
        Assert.DoesNotContain("**indirimli**", metin);
        Assert.Contains("2*3 **değil** kalın", metin);
    }

    [Fact]
    public void OrnekFaturaDokumuPdfMetnindeBaslikAdVeToplamTasir()
    {
        using var o = new TestOrtami();
        var app = o.App;
        // A sample invoice whose customer name carries Turkish letters.
        var d = app.Db.Satirlar("SELECT id FROM fatura ORDER BY id").Select(k => app.Motor.Dokum("fatura", k.Id))
            .First(x => x.Ciftler.Any(c => c.Etiket == "Müşteri" && c.Metin.Any("çğıöşüÇĞİÖŞÜ".Contains)));
        var musteri = d.Ciftler.Single(c => c.Etiket == "Müşteri").Metin;

        // What BelgeServisi.KayitDokumu writes, less the WPF text measuring of the column widths.
        var f = app.Firma;
        var b = new BelgeYazici(new FirmaBilgisi { Ad = f.Ad, LogoYolu = f.LogoYolu }, app.Marka.Ad) { AnaRenk = app.Tanim.Renk, AltNot = f.BelgeAltNotu };
        // Falls back to today when the record's creation value cannot be turned into a date.
        b.Baslik(d.Baslik, d.Ad, null, Cevir.Tarih(d.Kayit["olusturma"]) ?? DateTime.Today);
        // Empty values print as an em dash; all others are escaped so stars in the data stay
        // literal.
        b.TanimTablosu(d.Ciftler.Select(c => (c.Etiket, c.Metin.Length > 0 ? BelgeBicim.Kacis(c.Metin) : "—")), 2);
        var kt = d.Kalemler!;
        b.Bolum(kt.Tanim.Baslik);
        // The "#" column is prepended with 1-based row numbers, so every numeric column index
        // shifts by one and the total row gets a blank first cell.
        b.Tablo(["#", .. kt.Sutunlar.Select(a => a.Etiket)],
            kt.Satirlar.Select((s, i) => (IReadOnlyList<string?>)[(i + 1).ToString(), .. s.Select(h => h == null ? null : BelgeBicim.Kacis(h))]),
            kt.Sutunlar.Select((a, i) => (a, i)).Where(x => x.a.Sayisal).Select(x => x.i + 1),
            kt.ToplamSatiri is { } ts ? ["", .. ts.Select(x => x ?? "")] : null);
        b.Toplamlar(d.Toplamlar);
        b.Imzalar("Teslim eden", "Teslim alan");

        var metin = string.Join("\n", Pdfium.Metinler(b.PdfBaytlari()));
        var genel = d.Toplamlar.Single(t => t.Etiket == "Genel toplam").Metin;
        foreach (var beklenen in new[] { "Fatura", d.Ad, musteri, genel, kt.Satirlar[0][0]!, "Test Ltd." })
            Assert.Contains(beklenen, metin);
    }

    [Fact]
    public void YatayaDonenTabloIcerikGenisliginiVeSayfayiDegistirir()
    {
        var b = Yazici();
        // The comparison is rounded to two decimals; this is the portrait content width in points.
        Assert.Equal(504.58f, b.IcerikGenisligi, 2);
        // Fourteen equal-width columns in one row make a table too wide for portrait.
        b.Tablo(Enumerable.Range(1, 14).Select(i => "Sütun " + i).ToList(),
            [Enumerable.Range(1, 14).Select(i => "değer" + i).ToList()], null, null, Enumerable.Repeat(1f, 14).ToList(), null);
        // What BelgeServisi.TablolariOnar does: read the blocks by reflection, clone the table record with
        // new widths, replace the slot, then turn the page.
        var bloklar = (System.Collections.IList)typeof(BelgeIcerigi).GetProperty("Bloklar",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)!.GetValue(b)!;
        // The block is found by its type name, so renaming TabloBlogu breaks this lookup.
        var i = bloklar.Cast<object>().ToList().FindIndex(x => x.GetType().Name == "TabloBlogu");
        // The record's clone method is called, so the original block stays untouched; the setter
        // is then used on the copy.
        var yeni = bloklar[i]!.GetType().GetMethod("<Clone>$")!.Invoke(bloklar[i], null)!;
        yeni.GetType().GetProperty("Genislikler")!.SetValue(yeni, Enumerable.Range(1, 14).Select(x => (float)x).ToArray());
        bloklar[i] = yeni;
        // The page is turned only after the new block is in its slot.
        b.Yatay = true;

        Assert.Equal(751.19f, b.IcerikGenisligi, 2);
        var (w, h) = Pdfium.IlkSayfaBoyutu(b.PdfBaytlari());
        // A page wider than it is tall is landscape.
        Assert.True(w > h, "yatay sayfa bekleniyordu");
        Assert.Contains("Sütun 14", string.Join("", Pdfium.Metinler(b.PdfBaytlari())));

        // A slip keeps its narrow width whatever Yatay says.
        var fis = Yazici(fis: true);
        fis.Yatay = true;
        // The slip keeps a content width under 250 points even when Yatay is set.
        Assert.True(fis.IcerikGenisligi < 250);
        Assert.True(Pdfium.IlkSayfaBoyutu(fis.PdfBaytlari()).Genislik < 250);
    }

    [Fact]
    public void IkiSayfalikBelgeninGorselleriSiraylaYazilirVeBaslikYinelenir()
    {
        var b = Yazici();
        // 45 rows spill onto a second page, where the header row "Ürün Adı" must appear again.
        b.Tablo(["#", "Ürün Adı", "Miktar"], Enumerable.Range(1, 45).Select(i => (IReadOnlyList<string?>)[i.ToString(), "Ürün " + i, "2"]),
            [2], null, [1, 5, 2], null);

        var metinler = Pdfium.Metinler(b.PdfBaytlari());
        Assert.Equal(2, metinler.Count);
        Assert.Contains("Ürün Adı", metinler[1]);
        Assert.Contains("Sayfa 2 / 2", metinler[1]);
        Assert.Contains("Ürün 45", metinler[1]);

        // Files are named from the prefix plus a 1-based page number, in page order.
        var yollar = b.SayfaGorselleri(_klasor, "belge-fatura", 40);
        Assert.Equal(new[] { "belge-fatura-1.png", "belge-fatura-2.png" }, yollar.Select(Path.GetFileName));
        foreach (var yol in yollar)
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(yol)[..4]);
    }

    /// <summary>
    /// ':' and '/' become '-', other forbidden characters and the tab are dropped, trailing dots
    /// and spaces are trimmed, a reserved device name gets a leading underscore, and a name left
    /// empty falls back to "Belge".
    /// </summary>
    [Theory]
    [InlineData("Rapor: Satış/Ay? \"2024\" <özet>*|", "Rapor- Satış-Ay 2024 özet")]
    [InlineData("Fatura\t - Ağ.. ", "Fatura - Ağ")]
    [InlineData("con.txt", "_con.txt")]
    [InlineData(" ?* ", "Belge")]
    public void GuvenliDosyaAdiYasakKarakterleriAyiklar(string ad, string beklenen)
        => Assert.Equal(beklenen, BelgeBicim.GuvenliDosyaAdi(ad));

    /// <summary>PDF'i yazandan bağımsız okuyan PDFium metin arayüzü (PDFtoImage'ın getirdiği kütüphane).</summary>
    private static class Pdfium
    {
        private const string K = "pdfium";
        [DllImport(K)] private static extern void FPDF_InitLibrary();
        [DllImport(K)] private static extern IntPtr FPDF_LoadMemDocument(IntPtr veri, int boyut, string? parola);
        [DllImport(K)] private static extern void FPDF_CloseDocument(IntPtr belge);
        [DllImport(K)] private static extern int FPDF_GetPageCount(IntPtr belge);
        [DllImport(K)] private static extern IntPtr FPDF_LoadPage(IntPtr belge, int sira);
        [DllImport(K)] private static extern void FPDF_ClosePage(IntPtr sayfa);
        [DllImport(K)] private static extern double FPDF_GetPageWidth(IntPtr sayfa);
        [DllImport(K)] private static extern double FPDF_GetPageHeight(IntPtr sayfa);
        [DllImport(K)] private static extern IntPtr FPDFText_LoadPage(IntPtr sayfa);
        [DllImport(K)] private static extern void FPDFText_ClosePage(IntPtr metin);
        [DllImport(K)] private static extern int FPDFText_CountChars(IntPtr metin);
        [DllImport(K)] private static extern int FPDFText_GetText(IntPtr metin, int bas, int adet, ushort[] sonuc);

        /// <summary>
        /// The byte array is pinned because PDFium reads the buffer for as long as the document is
        /// open, so the pin is freed only after FPDF_CloseDocument in the finally block.
        /// </summary>
        private static T Ac<T>(byte[] pdf, Func<IntPtr, T> is_)
        {
            FPDF_InitLibrary();
            var tutamak = GCHandle.Alloc(pdf, GCHandleType.Pinned);
            var belge = FPDF_LoadMemDocument(tutamak.AddrOfPinnedObject(), pdf.Length, null);
            try
            {
                // A zero handle means the bytes were not a readable PDF; the assertion fails the
                // test and the finally block still frees the pin.
                Assert.NotEqual(IntPtr.Zero, belge);
                return is_(belge);
            }
            finally
            {
                if (belge != IntPtr.Zero) FPDF_CloseDocument(belge);
                tutamak.Free();
            }
        }

        public static List<string> Metinler(byte[] pdf) => Ac(pdf, belge =>
            Enumerable.Range(0, FPDF_GetPageCount(belge)).Select(i =>
            {
                var sayfa = FPDF_LoadPage(belge, i);
                var metin = FPDFText_LoadPage(sayfa);
                var n = FPDFText_CountChars(metin);
                // FPDFText_GetText also writes a terminating zero, hence n + 1 here and Take(n)
                // below.
                var tampon = new ushort[n + 1];
                FPDFText_GetText(metin, 0, n, tampon);
                FPDFText_ClosePage(metin);
                FPDF_ClosePage(sayfa);
                // Line breaks are normalized so that tests can match text on "\n".
                return new string(tampon.Take(n).Select(u => (char)u).ToArray()).Replace("\r\n", "\n");
            }).ToList());

        public static (double Genislik, double Yukseklik) IlkSayfaBoyutu(byte[] pdf) => Ac(pdf, belge =>
        {
            var sayfa = FPDF_LoadPage(belge, 0);
            // PDFium reports page sizes in points.
            var boyut = (FPDF_GetPageWidth(sayfa), FPDF_GetPageHeight(sayfa));
            FPDF_ClosePage(sayfa);
            return boyut;
        });
    }
}
