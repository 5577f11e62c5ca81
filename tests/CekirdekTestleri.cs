/*
 * Exercises the core application object: setup and login, role permissions and field masking, list
 * filtering, search, sorting, paging and totals, setting defaults, cascading deletes, and the
 * data-folder argument. Most tests open a TestOrtami and write rows straight through app.Db.Ekle
 * with raw column values, then check what Listele, Kimlik, Sil and IslemGecmisi return. The two
 * static helpers create users and customer rows; every helper user gets the password "Sifre1234",
 * which the login checks reuse. The setup test instead opens Uygulama twice on a fresh temporary
 * root, so it can see what survives a reopen, and removes that root in its finally block.
 */
using ALMERO.Veri;
using Xunit;

namespace ALMERO.Testler;

public sealed class CekirdekTestleri
{
    /// <summary>
    /// Saves a new user (null second argument) and returns its id; passing an existing id instead,
    /// as RolSeviyeleriVeKullaniciKurallari does, updates that user.
    /// </summary>
    private static long KullaniciEkle(Uygulama app, string ad, string rol, bool aktif = true)
        => app.Kimlik.KullaniciKaydet(new KullaniciBilgisi { Ad = ad, KullaniciAdi = ad, Rol = rol, Aktif = aktif, Sifre = "Sifre1234" }, null);

    /// <summary>
    /// Inserts a musteri row and returns its id, which other rows can use as referans; tarih,
    /// ebulten and referans may be null so the "__bos" and "0" filters have empty values to match.
    /// </summary>
    private static long Musteri(Uygulama app, string ad, string durum, string? tarih, long? ebulten, decimal bakiye, string? telefon = null, long? referans = null)
        => app.Db.Ekle("musteri", new Dictionary<string, object?>
        {
            ["ad"] = ad, ["durum"] = durum, ["kayit_tarihi"] = tarih, ["ebulten"] = ebulten, ["bakiye"] = bakiye,
            ["telefon"] = telefon, ["referans"] = referans,
        });

    [Fact]
    public void KurulumSonraGiris()
    {
        // The first 8 hex digits of a GUID give each run its own root.
        var kok = Path.Combine(Path.GetTempPath(), "almero-kurulum-" + Guid.NewGuid().ToString("N")[..8]);
        try
        {
            // With sifirla: false the second Ac on the same root finds the installation made here,
            // as the check on Kurulu there shows.
            using (var app = Uygulama.Ac(new TestSektoru(), new VeriYollari(kok), sifirla: false))
            {
                Assert.False(app.Kurulu);
                // A username containing a space and a short password fail together, and Hatalar
                // holds exactly those two keys; Firma "A" and YoneticiAd "B" pass.
                var h = Assert.Throws<DogrulamaHatasi>(() => app.Kur(new KurulumBilgisi { Firma = "A", YoneticiAd = "B", KullaniciAdi = "a b", Sifre = "kisa" }));
                Assert.Equal(["kullanici_adi", "sifre"], h.Hatalar.Keys.Order());
                // The company name is stored trimmed, as the next check on firma_adi shows.
                app.Kur(new KurulumBilgisi { Firma = " Deneme Oto ", YoneticiAd = "Ayşe", KullaniciAdi = "İlker", Sifre = "Gizli1234" });
                Assert.True(app.Kurulu);
                Assert.Equal("Deneme Oto", app.Ayar("firma_adi"));
                // Installing twice throws, and installing signs no one in.
                Assert.Throws<Hata>(() => app.Kur(new KurulumBilgisi { Firma = "A", YoneticiAd = "B", KullaniciAdi = "ikinci", Sifre = "Gizli1234" }));
                Assert.False(app.Kimlik.Girisli);
            }
            // Reopening the same root keeps the data, and the stored name is matched in any case.
            using (var app = Uygulama.Ac(new TestSektoru(), new VeriYollari(kok), sifirla: false))
            {
                Assert.True(app.Kurulu);
                // Giris returns null on success and a message on failure. The name matches in any
                // case and with outer spaces, but the password does not: "gizli1234" is refused
                // while "Gizli1234" succeeds.
                Assert.Equal("Kullanıcı adı veya şifre hatalı.", app.Kimlik.Giris("ilker", "gizli1234"));
                Assert.Null(app.Kimlik.Giris(" ILKER ", "Gizli1234"));
                Assert.True(app.Kimlik.Yonetici);
                // A successful login records son_giris on the user row.
                Assert.True(app.Kimlik.Kullanici!.Var("son_giris"));
                var pasif = KullaniciEkle(app, "pasif", "personel", aktif: false);
                app.Kimlik.Cikis();
                Assert.False(app.Kimlik.Girisli);
                // "PASİF" with a dotted capital İ still finds the user "pasif"; because the
                // account is inactive, the refusal message names it.
                Assert.Contains("pasif", app.Kimlik.Giris("PASİF", "Sifre1234"));
                // OturumAc refuses both the inactive user and the non-existent id 0.
                Assert.Throws<Hata>(() => app.Kimlik.OturumAc(pasif));
                Assert.Throws<Hata>(() => app.Kimlik.OturumAc(0));
                // The default filter reads the log across both sessions.
                var islemler = app.IslemGecmisi(new IslemGecmisiFiltresi()).Satirlar.Select(k => k.Metin("islem")).ToList();
                // Exactly three entries are expected, and the logout, the latest action, comes
                // first.
                Assert.Equal(["cikis", "ayar", "giris"], islemler);
            }
        }
        finally { Directory.Delete(kok, true); }
    }

    [Fact]
    public void RolSeviyeleriVeKullaniciKurallari()
    {
        // No sample data, but a user is already signed in, whose id the delete check below reads.
        using var o = new TestOrtami(ornekVeri: false);
        var app = o.App;
        // One record with six bad fields reports all six keys at once, not just the first failure.
        var h = Assert.Throws<DogrulamaHatasi>(() => app.Kimlik.KullaniciKaydet(new KullaniciBilgisi
            { Ad = " ", KullaniciAdi = "YONETICI", Eposta = "x@", Telefon = "123", Rol = "", Sifre = "abcdefgh" }, null));
        Assert.Equal(["ad", "eposta", "kullanici_adi", "rol", "sifre", "telefon"], h.Hatalar.Keys.Order());
        var personel = KullaniciEkle(app, "personel1", "personel");
        var muhasebe = KullaniciEkle(app, "muhasebe1", "muhasebe");
        // An empty password on update keeps the old one.
        app.Kimlik.KullaniciKaydet(new KullaniciBilgisi { Ad = "Mehmet", KullaniciAdi = "personel1", Rol = "personel", Aktif = true }, personel);
        // The signed-in user cannot delete their own account.
        Assert.Throws<Hata>(() => app.Kimlik.KullaniciSil(app.Kimlik.KullaniciId!.Value));

        app.Kimlik.Cikis();
        // The login with the original password confirms that the update above kept it.
        Assert.Null(app.Kimlik.Giris("personel1", "Sifre1234"));
        Assert.Equal("Mehmet", app.KullaniciAdi(personel));
        (string, string)[] ornekler = [("musteri", "yaz"), ("arac", "tam"), ("urun", "oku"), ("odeme", "")];
        foreach (var (v, seviye) in ornekler)
        {
            Assert.Equal(seviye is "oku" or "yaz" or "tam", app.Kimlik.Izin(v, "oku"));
            Assert.Equal(seviye is "yaz" or "tam", app.Kimlik.Izin(v, "yaz"));
            Assert.Equal(seviye == "tam", app.Kimlik.Izin(v, "sil"));
        }
        // fatura_kalem is writable but not deletable for this role.
        Assert.True(app.Kimlik.Izin("fatura_kalem", "yaz"));
        Assert.False(app.Kimlik.Izin("fatura_kalem", "sil"));
        var tckn = app.Varlik("musteri").Alan("tckn")!;
        // personel cannot see musteri.tckn, does not pass a muhasebe-only role check, and cannot
        // create users.
        Assert.False(app.Kimlik.AlaniGorur(tckn));
        Assert.False(app.Kimlik.RolIzinli(["muhasebe"]));
        Assert.Throws<Hata>(() => KullaniciEkle(app, "baska", "personel"));

        app.Kimlik.Cikis();
        // Switching to muhasebe reverses these: tckn is visible and editable, odeme may be
        // deleted, but musteri cannot be written.
        app.Kimlik.OturumAc(muhasebe);
        Assert.True(app.Kimlik.AlaniGorur(tckn) && app.Kimlik.AlaniDuzenler(tckn, false));
        Assert.True(app.Kimlik.Izin("odeme", "sil"));
        Assert.False(app.Kimlik.Izin("musteri", "yaz"));
    }

    [Fact]
    public void ListeGoremedigiAlaniMaskeler()
    {
        using var o = new TestOrtami();
        var app = o.App;
        // Adet = 0 is used here to read the whole list, first as the signed-in admin, to get the
        // raw tckn.
        var ham = app.Listele("musteri", new ListeIstegi { Adet = 0 }).Satirlar.First(k => k.Var("tckn"));
        app.Kimlik.Cikis();
        // "usta" is a sample-data user whose list view must return exactly Alan.Maskele of the raw
        // value, and that value must differ from the raw text.
        Assert.Null(app.Kimlik.Giris("usta", "Demo1234"));
        var gorulen = app.Listele("musteri", new ListeIstegi { Adet = 0 }).Satirlar.First(k => k.Id == ham.Id);
        Assert.Equal(Alan.Maskele(app.Varlik("musteri").Alan("tckn")!, ham["tckn"]), gorulen["tckn"]);
        Assert.NotEqual(ham.Metin("tckn"), gorulen.Metin("tckn"));
    }

    [Fact]
    public void ListeSuzgecAramaSiralamaSayfa()
    {
        using var o = new TestOrtami(ornekVeri: false);
        var app = o.App;
        // Seven customers whose balances sum to 100.5 + 200 − 50 + 4 × 10 = 290.5.
        var ilk = Musteri(app, "ŞAHİN Ticaret", "aktif", "2025-01-10", 1, 100.5m, "0532 111 22 33");
        Musteri(app, "Ayşe Kaya", "aktif", "2025-02-01", 0, 200m, referans: ilk);
        Musteri(app, "Can Demir", "pasif", "2025-03-15", null, -50m);
        for (int i = 0; i < 4; i++) Musteri(app, "Zeynep " + i, "aktif", "2025-04-0" + (i + 1), null, 10m);

        ListeSonucu Liste(Action<ListeIstegi> kur)
        {
            var istek = new ListeIstegi { Adet = 5 };
            kur(istek);
            return app.Listele("musteri", istek);
        }

        var tumu = Liste(_ => { });
        // 7 rows at 5 per page give 2 pages, and the first page holds 5 rows.
        Assert.Equal((7, 2, 5), (tumu.Toplam, tumu.SayfaSayisi, tumu.Satirlar.Count));
        Assert.Equal("Ayşe Kaya", tumu.Satirlar[0].Metin("ad"));
        Assert.Equal(290.5m, tumu.Toplamlar["bakiye"]);
        // Money totals are formatted with a decimal comma and the ₺ sign.
        Assert.Equal("290,50 ₺", tumu.ToplamMetni("bakiye", app));
        // A total in the rows' currency carries the one they share; rows in two currencies give none.
        foreach (var (doviz, toplam) in new[] { ("EUR", 420.6m), ("TRY", 100m) })
            app.Db.Ekle("fatura", new Dictionary<string, object?> { ["no"] = "F-" + doviz, ["doviz"] = doviz, ["toplam"] = toplam });
        var eur = new ListeIstegi();
        eur.Filtreler["doviz"] = "EUR";
        Assert.Equal("420,60 €", app.Listele("fatura", eur).ToplamMetni("toplam", app));
        Assert.False(app.Listele("fatura", new ListeIstegi()).Toplamlar.ContainsKey("toplam"));
        // Only the single pasif row is in the result, and its row colour is "gri".
        Assert.Equal("gri", Liste(i => i.Filtreler["durum"] = "pasif").SatirRenkleri.Values.Single());

        // Page 99 is clamped to the last page, 2, which holds 7 − 5 = 2 rows; sorting by -bakiye
        // puts the lowest balance, −50, last.
        var son = Liste(i => { i.Sayfa = 99; i.Siralama = "-bakiye"; });
        Assert.Equal((2, 2), (son.Sayfa, son.Satirlar.Count));
        Assert.Equal(-50m, Cevir.Ondalik(son.Satirlar[^1]["bakiye"]));
        // Page 0 is raised to 1.
        Assert.Equal(1, Liste(i => i.Sayfa = 0).Sayfa);

        // Both date bounds are inclusive: the aktif rows dated 02-01, 04-01 and 04-02 match,
        // giving 3 rows and 200 + 10 + 10 = 220, while 01-10 and 04-03 fall outside.
        var aktif = Liste(i => { i.Filtreler["durum"] = "aktif"; i.Filtreler["kayit_tarihi__bas"] = "2025-02-01"; i.Filtreler["kayit_tarihi__bit"] = "2025-04-02"; });
        Assert.Equal((3, 220m), (aktif.Toplam, aktif.Toplamlar["bakiye"]));
        // "__bos" matches the six rows with a null referans.
        Assert.Equal(6, Liste(i => i.Filtreler["referans"] = "__bos").Toplam);
        // "0" matches the stored 0 and also the five null ebulten rows: 1 + 5 = 6.
        Assert.Equal(6, Liste(i => i.Filtreler["ebulten"] = "0").Toplam);
        // A field filter matches a part of the text in any case: "demir" finds "Can Demir".
        Assert.Single(Liste(i => i.Filtreler["ad"] = "demir").Satirlar);
        // Search folds Turkish case ("şahin" finds "ŞAHİN") and matches part of the phone: "532
        // 11" is found in "0532 111 22 33".
        Assert.Equal(ilk, Liste(i => i.Arama = "şahin").Satirlar.Single().Id);
        Assert.Equal(ilk, Liste(i => i.Arama = "532 11").Satirlar.Single().Id);
        Assert.Equal(4, Liste(i => i.Arama = "zeynep").Toplam);
        // EkKosul narrows the search further; ilk + 3 is the id of the fourth row inserted, the
        // first Zeynep, so a single row remains.
        Assert.Single(Liste(i => { i.Arama = "zeynep"; i.EkKosul = new Kosul { ["id"] = ilk + 3 }; }).Satirlar);
        // Searching for the id as text finds that row.
        Assert.Contains(Liste(i => i.Arama = ilk.ToString()).Satirlar, k => k.Id == ilk);
        Assert.Empty(Liste(i => i.Arama = "yok%").Satirlar);
        // This overload takes a condition and a row limit; only one customer has referans set to
        // ilk.
        Assert.Single(app.Listele("musteri", new Kosul { ["referans"] = ilk }, limit: 5));
        // A list value in a condition (as tanim.json reads an array) means "any of these".
        Assert.Equal(ilk, app.Listele("musteri", new Kosul { ["ebulten"] = true, ["durum"] = new List<object?> { "pasif", "aktif" } }).Single().Id);
        // An empty list of values matches no row.
        Assert.Empty(app.Listele("musteri", new Kosul { ["durum"] = new List<object?>() }));
        Assert.Equal("ŞAHİN Ticaret", app.GorunumAdi("musteri", ilk));
    }

    [Fact]
    public void AyarVarsayilanlari()
    {
        using var o = new TestOrtami(ornekVeri: false);
        var app = o.App;
        // Ayar returns the default both when the key is missing and when it is stored as "", but
        // Firma.Web still reads the raw "".
        Assert.Null(app.Ayar("firma_web"));
        Assert.Equal("yok", app.Ayar("firma_web", "yok"));
        app.AyarYaz("firma_web", "");
        Assert.Equal("yok", app.Ayar("firma_web", "yok"));
        Assert.Equal("", app.Firma.Web);
        Assert.True(app.AyarBool("hatirlatma_bildir", true));
        // AyarBool reads "0" as false, and AyarTam falls back to the default when the value "x" is
        // not a number.
        app.AyarYaz("hatirlatma_bildir", "0");
        Assert.False(app.AyarBool("hatirlatma_bildir", true));
        app.AyarYaz("hatirlatma_rozet_gun", "x");
        Assert.Equal(7, app.AyarTam("hatirlatma_rozet_gun", 7));
        // Writing null removes the key.
        app.AyarYaz("hatirlatma_rozet_gun", null);
        Assert.Null(app.Ayar("hatirlatma_rozet_gun"));
        app.AyarYaz("tema", "koyu");
        var ayarlar = app.IslemGecmisi(new IslemGecmisiFiltresi { Islem = "ayar" });
        // The four writes above give four "ayar" entries; the later tema write adds none, which
        // the next check confirms.
        Assert.Equal(4, ayarlar.Toplam);
        Assert.DoesNotContain(ayarlar.Satirlar, k => k.Metin("ozet").Contains("tema"));
    }

    [Fact]
    public void SilmeKalemNotEkVeGecmis()
    {
        using var o = new TestOrtami(ornekVeri: false);
        var app = o.App;
        var m = Musteri(app, "Deniz Yapı", "aktif", null, null, 0);
        var f = app.Db.Ekle("fatura", new Dictionary<string, object?> { ["no"] = "FT-1", ["musteri"] = m, ["durum"] = "acik" });
        foreach (var tutar in new[] { 10, 20 })
            app.Db.Ekle("fatura_kalem", new Dictionary<string, object?> { ["fatura"] = f, ["miktar"] = 1, ["tutar"] = tutar });
        // Both item rows belong to the invoice.
        Assert.Equal(2, app.Kalemler("fatura", f).Count);
        // A whitespace-only note is not stored and returns 0; a real note returns its new id.
        Assert.Equal(0, app.Notlar.Ekle("fatura", f, "  "));
        Assert.True(app.Notlar.Ekle("fatura", f, "Aranacak") > 0);
        var dosya = Path.Combine(o.Kok, "ek.txt");
        File.WriteAllText(dosya, "x");
        // The attachment is copied into MedyaKlasoru under the relative path kept in
        // sistem_ek.yol.
        app.Ekler.Ekle("fatura", f, dosya);
        var kopya = Path.Combine(app.Yollar.MedyaKlasoru, app.Db.DegerMetin("SELECT yol FROM sistem_ek")!);
        Assert.True(File.Exists(kopya));

        var personel = KullaniciEkle(app, "personel1", "personel");
        var yonetici = app.Kimlik.KullaniciId!.Value;
        app.Kimlik.Cikis();
        app.Kimlik.OturumAc(personel);
        // personel cannot delete the invoice.
        Assert.Throws<Hata>(() => app.Sil("fatura", f));
        app.Kimlik.Cikis();
        app.Kimlik.OturumAc(yonetici);
        // Even the admin cannot delete a payment row.
        Assert.Throws<Hata>(() => app.Sil("odeme", app.Db.Ekle("odeme", new Dictionary<string, object?>())));

        // Deleting the invoice also removes its items, notes and attachment rows and the copied
        // file.
        app.Sil("fatura", f);
        Assert.Null(app.Bul("fatura", f));
        Assert.Empty(app.Kalemler("fatura", f));
        Assert.Equal(0, app.Db.DegerTam("SELECT COUNT(*) FROM fatura_kalem") + app.Db.DegerTam("SELECT COUNT(*) FROM sistem_not") + app.Db.DegerTam("SELECT COUNT(*) FROM sistem_ek"));
        Assert.False(File.Exists(kopya));
        // A customer that a car points to is not deleted; both stay.
        var arac = app.Db.Ekle("arac", new Dictionary<string, object?> { ["plaka"] = "34 AB 1", ["musteri"] = m });
        // The refusal message counts the one dependent car record.
        Assert.Contains("1 kayıt", Assert.Throws<Hata>(() => app.Sil("musteri", m)).Message);
        Assert.NotNull(app.Bul("musteri", m));
        Assert.NotNull(app.Bul("arac", arac));
        // The log filter combines action, user and search text, and "ft-1" finds "FT-1" in any
        // case.
        var sil = app.IslemGecmisi(new IslemGecmisiFiltresi { Islem = "sil", KullaniciId = yonetici, Arama = "ft-1" });
        Assert.Equal((1, "fatura", f), (sil.Toplam, sil.Satirlar[0].Metin("varlik"), sil.Satirlar[0].Tam("kayit_id")));
        Assert.Equal("Fatura silindi", app.IslemAdi("sil", "fatura"));
        var sayfa = app.IslemGecmisi(new IslemGecmisiFiltresi { Adet = 2, Sayfa = 50 });
        // Page 50 is clamped to the last page, whose row count is the total minus 2 for each full
        // page before it.
        Assert.Equal((sayfa.SayfaSayisi, sayfa.Toplam - 2 * (sayfa.SayfaSayisi - 1)), (sayfa.Sayfa, sayfa.Satirlar.Count));
    }

    [Fact]
    public void VeriArgumaniIkiBicim()
    {
        // Both "--veri path" and "--veri=path" are read, a value may contain a space, and a flag
        // with no value or null arguments give null.
        Assert.Equal("/v/a", VeriYollari.VeriArgumani(["--demo", "--veri", "/v/a"]));
        Assert.Equal("/v/b c", VeriYollari.VeriArgumani(["--veri=/v/b c"]));
        Assert.Null(VeriYollari.VeriArgumani(["--veri"]));
        Assert.Null(VeriYollari.VeriArgumani(null));
        // Coz turns the argument into a full path for Kok.
        Assert.Equal(Path.GetFullPath("/v/a"), VeriYollari.Coz("X", ["--veri", "/v/a"]).Kok);
    }
}
