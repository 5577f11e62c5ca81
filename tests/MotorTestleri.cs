/*
 * Each test gets a new TestOrtami without sample data, disposed with the class. Helpers create
 * customers, products and a two-line invoice through FormKaydet, so the data under test goes
 * through the same numbering, formulas and validation as the forms do.
 */
using ALMERO.Veri;
using Xunit;

namespace ALMERO.Testler;

/// <summary>Kayıt motoru: form kaydı (formüller, toplamlar, kalemler, otomatik numara), doğrulama, KVKK,
/// ilişki seçenekleri, detay ve döküm.</summary>
public sealed class MotorTestleri : IDisposable
{
    private readonly TestOrtami _o = new(ornekVeri: false);
    private Uygulama App => _o.App;
    private Motor M => _o.App.Motor;

    public void Dispose() => _o.Dispose();

    /// <summary>
    /// A null id makes FormKaydet create the record and return its new id.
    /// </summary>
    private long Musteri(string ad, string durum = "aktif", string tur = "bireysel")
        => M.FormKaydet("musteri", null, new Kayit { ["ad"] = ad, ["durum"] = durum, ["tur"] = tur }, null);

    private long Urun(string kod, decimal fiyat)
        => M.FormKaydet("urun", null, new Kayit { ["kod"] = kod, ["ad"] = "Ürün " + kod, ["fiyat"] = fiyat }, null);

    /// <summary>
    /// One line-item row: a null id adds a line, an existing id updates that line.
    /// </summary>
    private static Kayit Satir(long? id, object? urun, object? miktar, object? fiyat)
        => new() { ["id"] = id, ["urun"] = urun, ["miktar"] = miktar, ["birim_fiyat"] = fiyat };

    /// <summary>
    /// 10% discount and 20% VAT over 2 × 100 and 3 × "12,5", with an all-empty row between them:
    /// 200 + 37.5 = 237.5, × 0.9 = 213.75, VAT 42.75, total 256.5.
    /// </summary>
    private long Fatura(long musteri, long urun)
        => M.FormKaydet("fatura", null, new Kayit { ["musteri"] = musteri, ["iskonto"] = 10m, ["kdv_orani"] = 20m },
            [Satir(null, urun, 2m, 100m), Satir(null, null, null, null), Satir(null, urun, 3m, "12,5")]);

    [Fact]
    public void KalemliFaturaHesaplanirKaydedilirVeGuncellenir()
    {
        var m = Musteri("Ayşe Yılmaz");
        // The first customer is numbered M-0001, and kayit_tarihi defaults to today.
        Assert.Equal("M-0001", App.Bul("musteri", m)!.Metin("no"));
        Assert.Equal(DateTime.Today, Cevir.Tarih(App.Bul("musteri", m)!["kayit_tarihi"]));
        var f = Fatura(m, Urun("A1", 100m));

        var k = App.Bul("fatura", f)!;
        // The invoice number carries the current year and its own counter.
        Assert.Equal($"FT-{DateTime.Today.Year}-0001", k.Metin("no"));
        Assert.Equal(237.5m, Cevir.Ondalik(k["ara_toplam"]));
        Assert.Equal(42.75m, Cevir.Ondalik(k["kdv"]));          // 237,50 × 0,9 × 0,2
        Assert.Equal(256.5m, Cevir.Ondalik(k["toplam"]));        // 213,75 + 42,75
        Assert.Equal("acik", k.Metin("durum"));

        var fv = M.FormHazirla("fatura", f, null);
        var satirlar = fv.Kalemler.ToList();
        // Only two lines are stored: the empty row is dropped.
        Assert.Equal([200m, 37.5m], satirlar.Select(s => Cevir.Ondalik(s["tutar"])));
        Assert.Equal(DateTime.Today.AddYears(1), Cevir.Tarih(satirlar[0]["garanti"]));   // function default
        // The line-item columns leave out the link back to fatura.
        Assert.DoesNotContain(fv.KalemSutunlari!, a => a.Anahtar == "fatura");

        // Edit: the first line changes, the second is dropped; totals follow and the log says what changed.
        M.FormKaydet("fatura", f, new Kayit { ["musteri"] = m, ["iskonto"] = 0m, ["kdv_orani"] = 20m },
            [Satir(satirlar[0].Id, satirlar[0]["urun"], 1m, 100m)]);
        var kalan = App.Kalemler("fatura", f);
        // The kept line is updated in place under its old id, and the missing one is deleted.
        Assert.Equal(satirlar[0].Id, Assert.Single(kalan).Id);
        // 1 × 100 with no discount plus 20% VAT gives 120.
        Assert.Equal(120m, Cevir.Ondalik(App.Bul("fatura", f)!["toplam"]));
        var ozet = App.Db.DegerMetin("SELECT ozet FROM sistem_islem WHERE islem = 'guncelle' AND varlik = 'fatura' AND kayit_id = @p0", f);
        Assert.Contains("Ara toplam", ozet);
        Assert.Contains("1 satır silindi", ozet);
    }

    [Fact]
    public void DogrulamaHatalariAlanaVeBosOlmayanSatiraGore()
    {
        var u = Urun("A1", 10m);
        // Line errors are keyed "kalem.{index}.{field}", and the index counts only non-empty rows:
        // the leading empty row is skipped, so the 0 quantity is kalem.0 and the "x" is kalem.1.
        var h = Assert.Throws<DogrulamaHatasi>(() => M.FormKaydet("fatura", null, new Kayit { ["musteri"] = null, ["kdv_orani"] = "abc" },
            [Satir(null, null, null, null), Satir(null, u, 0m, 5m), Satir(null, null, "x", null)])).Hatalar;
        Assert.Equal("Müşteri zorunludur.", h["musteri"]);
        Assert.Equal("Geçerli bir sayı yazın.", h["kdv_orani"]);
        Assert.Equal("En az 1 olmalıdır.", h["kalem.0.miktar"]);
        Assert.Equal("Geçerli bir sayı yazın.", h["kalem.1.miktar"]);
        // With non-empty rows present, no form-level error is raised.
        Assert.DoesNotContain("_genel", h.Keys);

        // Only empty rows: EnAz is a form-level message.
        var m = Musteri("Ali Kaya");
        h = Assert.Throws<DogrulamaHatasi>(() => M.FormKaydet("fatura", null, new Kayit { ["musteri"] = m }, [Satir(null, null, null, null)])).Hatalar;
        Assert.Equal("En az 1 satır girilmelidir.", h["_genel"]);

        // "Ali Kaya" was saved above, so the unique name fails; the IBAN differs from the accepted
        // one below only in its last digit.
        h = Assert.Throws<DogrulamaHatasi>(() => M.FormKaydet("musteri", null, new Kayit
        {
            ["ad"] = "Ali Kaya", ["eposta"] = "ali@", ["tckn"] = "12345678901", ["iban"] = "TR33 0006 1005 1978 6457 8413 27",
            ["plaka"] = "99 X 1", ["uygun_saat"] = "25:00", ["iskonto"] = 60m,
        }, null)).Hatalar;
        Assert.Equal(["ad", "eposta", "iban", "iskonto", "plaka", "tckn", "uygun_saat"], h.Keys.Order());
        Assert.Equal("Bu değer başka bir kayıtta kullanılıyor.", h["ad"]);

        var id = M.FormKaydet("musteri", null, new Kayit
        {
            ["ad"] = "Veli Demir", ["tckn"] = "10000000146", ["vkn"] = "1234567890", ["iban"] = "tr33 0006 1005 1978 6457 8413 26",
            ["plaka"] = "34abc123", ["telefon"] = "+90 (532) 123 45 67", ["ilgi"] = new List<string> { "bakim", "lastik" },
        }, null);
        var k = App.Bul("musteri", id)!;
        // Values are normalized on save: IBAN upper-case without spaces, plate spaced and
        // upper-case, phone as 11 digits with a leading 0, the multi-select list joined by commas.
        Assert.Equal(("TR330006100519786457841326", "34 ABC 123", "05321234567", "bakim,lastik"),
            (k.Metin("iban"), k.Metin("plaka"), k.Metin("telefon"), k.Metin("ilgi")));
    }

    [Fact]
    public void KisitliVeSaltOkunurAlanKayitliDegeriniKorur()
    {
        var id = M.FormKaydet("musteri", null, new Kayit { ["ad"] = "Zeynep Şahin", ["tckn"] = "12345678950" }, null);
        // This correction is made under the default session, before personnel signs in.
        M.FormKaydet("musteri", id, new Kayit { ["tckn"] = "10000000146" }, null);
        var per = App.Kimlik.KullaniciKaydet(new KullaniciBilgisi { Ad = "Per Sonel", KullaniciAdi = "per", Rol = "personel", Sifre = "Parola123" }, null);
        App.Kimlik.OturumAc(per);

        // Under personnel only ad changes; the restricted tckn and the read-only no keep their
        // stored values.
        M.FormKaydet("musteri", id, new Kayit { ["ad"] = "Zeynep Ş.", ["tckn"] = "12345678950", ["no"] = "X-1" }, null);
        var k = App.Bul("musteri", id)!;
        Assert.Equal(("Zeynep Ş.", "10000000146", "M-0001"), (k.Metin("ad"), k.Metin("tckn"), k.Metin("no")));

        // For personnel, the detail view masks the restricted field.
        var satir = M.Detay("musteri", id).Bolumler.SelectMany(b => b.Alanlar).Single(s => s.Alan.Anahtar == "tckn");
        Assert.DoesNotContain("10000000146", satir.Metin);
        Assert.Contains('*', satir.Metin);
        // The administrator's correction reaches the history without the restricted values.
        var gecmis = string.Join("\n", M.Detay("musteri", id).Gecmis.Select(g => g.Metin("ozet")));
        Assert.Contains("T.C. Kimlik No değişti", gecmis);
        Assert.DoesNotContain("12345678950", gecmis);
        Assert.DoesNotContain("10000000146", gecmis);

        // Personnel may read but not write products.
        Assert.Equal("Bu işlem için yetkiniz yok. Yöneticinizle görüşün.", Assert.Throws<Hata>(() => M.FormHazirla("urun", null, null)).Message);
    }

    [Fact]
    public void IliskiSecenekleriKosuluUygularMevcutDegeriKatar()
    {
        var aktif = Musteri("Ali Aktif");
        var pasif = Musteri("Ali Pasif", "pasif");
        var alan = App.Varlik("fatura").Alan("musteri")!;

        // The field's IliskiKosul leaves out the passive customer; the search "ali" still finds
        // "Ali".
        var bulunan = M.IliskiAra("musteri", "ali", 30, alan.IliskiKosul);
        Assert.Equal(aktif, Assert.Single(bulunan).Id);
        Assert.Equal("Ali Aktif", bulunan[0].Ad);
        Assert.NotNull(bulunan[0].Kayit);

        // The form options add the current value, though the condition excludes it, and put it
        // first.
        var liste = M.FormIliskiSecenekleri(alan, pasif);
        Assert.False(liste.AramaKipi);
        Assert.Equal([pasif, aktif], liste.Secenekler.Select(s => s.Id));
        Assert.Equal(2, M.IliskiFiltreSecenekleri(alan)!.Count);

        // Too many targets: search mode with just the current value, and no filter options.
        App.Db.Islem((b, t) =>
        {
            for (int i = 0; i < 201; i++) Db.Ekle(b, t, "musteri", new Dictionary<string, object?> { ["ad"] = "Toplu " + i, ["durum"] = "aktif" });
            return 0;
        });
        liste = M.FormIliskiSecenekleri(alan, pasif);
        Assert.True(liste.AramaKipi);
        Assert.Equal(pasif, Assert.Single(liste.Secenekler).Id);
        Assert.Null(M.IliskiFiltreSecenekleri(alan));
    }

    [Fact]
    public void DetayVeDokumBolumleriKalemToplamlariVeAltListeyiVerir()
    {
        var m = Musteri("Kuzey İnşaat", tur: "kurumsal");
        var f = Fatura(m, Urun("A1", 100m));
        M.FormKaydet("arac", null, new Kayit { ["plaka"] = "06 AB 1234", ["musteri"] = m }, null);
        App.Notlar.Ekle("fatura", f, "Ara beni");
        var dosya = Path.Combine(_o.Kok, "teklif.pdf");
        // 2048 bytes is shown as "2 KB".
        File.WriteAllBytes(dosya, new byte[2048]);
        App.Ekler.Ekle("fatura", f, dosya);

        var d = M.Detay("fatura", f);
        Assert.Equal($"FT-{DateTime.Today.Year}-0001", d.Ad);
        Assert.True(d.Yazabilir && d.Silebilir);
        // The total is shown in Turkish format, "256,50".
        Assert.Contains(d.Bolumler.SelectMany(b => b.Alanlar), s => s.Alan.Anahtar == "toplam" && s.Metin.Contains("256,50"));
        var kt = d.Kalemler!;
        Assert.Equal(2, kt.Kayitlar.Count);
        var tutar = kt.Sutunlar.FindIndex(a => a.Anahtar == "tutar");
        Assert.Contains("237,50", kt.ToplamSatiri![tutar]);
        // Only some columns are totalled: tutar has a sum, miktar holds null.
        Assert.Null(kt.ToplamSatiri[kt.Sutunlar.FindIndex(a => a.Anahtar == "miktar")]);
        Assert.Equal(["Müşteri hesabı", "Online ödeme", "İptal talebi"], d.Islemler.Select(i => i.Etiket));   // durum = acik
        Assert.Equal("Ara beni", Assert.Single(d.Notlar).Metin("metin"));
        var ek = Assert.Single(d.Ekler);
        Assert.True(File.Exists(ek["tam_yol"] as string));
        Assert.Equal(("teklif.pdf", "2 KB"), (ek.Metin("ad"), ek.Metin("boyut_metni")));
        Assert.Contains(d.Gecmis, g => g.Metin("islem") == "ekle");
        // An open invoice gets the turuncu row colour.
        Assert.Equal("turuncu", M.SatirRengi("fatura", d.Kayit));
        Assert.Equal(["fatura"], M.GorunurBelgeler("fatura", d.Kayit).Select(b => b.Anahtar));

        var md = M.Detay("musteri", m);
        Assert.Equal(["Genel", "İletişim", "Vergi", "Hesap", "Takip", "Belgeler"], md.Bolumler.Select(b => b.Baslik));
        var alanlar = md.Bolumler.SelectMany(b => b.Alanlar).Select(s => s.Alan.Anahtar).ToList();
        Assert.Contains("web", alanlar);            // kurumsal: shown
        Assert.DoesNotContain("tckn", alanlar);     // bireysel only
        var faturalar = md.AltListeler.Single(a => a.Varlik.Anahtar == "fatura");
        // The invoice sub-list is linked through musteri and hides that column, since every row
        // shares it.
        Assert.Equal((1, "musteri"), (faturalar.Toplam, faturalar.BaglantiAlani.Anahtar));
        Assert.DoesNotContain(faturalar.Sutunlar, a => a.Anahtar == "musteri");
        Assert.Contains(md.AltListeler, a => a.Varlik.Anahtar == "arac" && a.Kayitlar.Count == 1);
        // The line-item entity is never offered as a sub-list of a customer.
        Assert.DoesNotContain(md.AltListeler, a => a.Varlik.Anahtar == "fatura_kalem");

        var dk = M.Dokum("fatura", f);
        Assert.Equal(["Ara toplam", "KDV", "Genel toplam"], dk.Toplamlar.Select(t => t.Etiket));
        // KDV appears among the totals and is not repeated in the pairs.
        Assert.DoesNotContain(dk.Ciftler, c => c.Etiket == "KDV");
        Assert.Equal(2, dk.Kalemler!.Satirlar.Count);

        // An unknown id throws Hata rather than returning an empty view.
        Assert.Equal("Kayıt bulunamadı.", Assert.Throws<Hata>(() => M.Detay("fatura", 999)).Message);
    }
}
