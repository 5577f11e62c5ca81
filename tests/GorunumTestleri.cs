/*
 * Checks the reminder, calendar, dashboard, report, search and menu views against records inserted
 * for each test. Dates are built with Gun relative to today, so results do not depend on the day
 * the tests run; the fixed calendar and report dates use their own explicit ranges. Ekle writes a
 * row from field/value pairs, and Oturum creates a user with a given role and signs in as them, so
 * the menu and search tests can compare what each role is shown.
 */
using System.Globalization;
using ALMERO.Veri;
using Xunit;

namespace ALMERO.Testler;

/// <summary>Hatırlatmalar, ajanda, pano, raporlar, arama ve menü: örnek tanım üzerinde, bilinen kayıtlarla.</summary>
public sealed class GorunumTestleri
{
    /// <summary>
    /// Today plus fark days in invariant yyyy-MM-dd; Gun(-1) is yesterday and Gun(0) today.
    /// </summary>
    private static string Gun(int fark) => DateTime.Today.AddDays(fark).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// The pairs become a dictionary, so a field named twice would throw.
    /// </summary>
    private static long Ekle(TestOrtami o, string v, params (string Alan, object? Deger)[] d)
        => o.App.Db.Ekle(v, d.ToDictionary(x => x.Alan, x => x.Deger));

    private static void Oturum(TestOrtami o, string rol)
    {
        // The username and the role share the same text, and the new user is signed in at once.
        var id = o.App.Kimlik.KullaniciKaydet(new KullaniciBilgisi { Ad = "Deneme " + rol, KullaniciAdi = rol, Rol = rol, Sifre = "Deneme123" }, null);
        o.App.Kimlik.OturumAc(id);
    }

    [Fact]
    public void Hatirlatmalar_gecikmis_bugun_yakin_sonra_renkli_ve_pencereyle_kesilir()
    {
        using var o = new TestOrtami(ornekVeri: false);
        Ekle(o, "musteri", ("ad", "Ayşe Kaya"), ("takip_tarihi", Gun(0)));
        Ekle(o, "fatura", ("no", "F1"), ("vade", Gun(-400)), ("durum", "acik"));
        Ekle(o, "fatura", ("no", "F2"), ("vade", Gun(-1)), ("durum", "odendi"));   // outside the reminder condition
        Ekle(o, "arac", ("plaka", "34 AB 123"), ("muayene", Gun(5)));
        Ekle(o, "fatura", ("no", "F3"), ("vade", Gun(20)), ("durum", "acik"));
        Ekle(o, "fatura", ("no", "F4"), ("vade", Gun(45)), ("durum", "acik"));
        Ekle(o, "fatura", ("no", "F5"), ("vade", ""), ("durum", "acik"));

        // With a 30-day window, the overdue F1 stays however old it is; F2 is paid, F4 (45 days)
        // is past the window and F5 has no due date. Results are ordered by days, from −400 up to
        // 20, and each gets a colour for its range.
        var l = o.App.Hatirlatmalar(30);
        Assert.Equal([-400, 0, 5, 20], l.Select(h => h.Gun));
        Assert.Equal(["kirmizi", "turuncu", "sari", "gri"], l.Select(h => h.Renk));
        Assert.Equal(["400 gün gecikti", "Bugün", "5 gün kaldı", "20 gün kaldı"], l.Select(h => h.DurumMetni));
        Assert.Equal(("fatura", "F1", "Fatura vadesi"), (l[0].Varlik, l[0].Ad, l[0].Etiket));
        Assert.Equal(("Ayşe Kaya", "Müşteri takibi"), (l[1].Ad, l[1].Etiket));
        // A 7-day window drops the entry 20 days away.
        Assert.Equal([-400, 0, 5], o.App.Hatirlatmalar(7).Select(h => h.Gun));
    }

    [Fact]
    public void Ajanda_ayi_tarihli_kayitlari_gunlerinde_tutar()
    {
        using var o = new TestOrtami(ornekVeri: false);
        Ekle(o, "musteri", ("ad", "Ali Demir"), ("son_gorusme", "2025-06-15 14:30:00"));
        Ekle(o, "arac", ("plaka", "06 ZZ 1"), ("muayene", "2025-06-15"));
        Ekle(o, "fatura", ("no", "F9"), ("vade", "2025-06-30"), ("durum", "odendi"));
        Ekle(o, "arac", ("plaka", "06 ZZ 2"), ("muayene", "2025-07-01"));

        // June 2025 begins on a Sunday, so 6 blank cells precede it in a week that starts on
        // Monday; September 2025 begins on a Monday, so it has 0.
        var ay = o.App.Takvim.Ay(2025, 6);
        Assert.Equal(("Haziran 2025", 6), (ay.Baslik, ay.IlkGunBosluk));
        // Unlike reminders, the calendar keeps the paid F9, and the July car is outside the month;
        // dates are the dictionary keys.
        Assert.Equal(["2025-06-15", "2025-06-30"], ay.Olaylar.Keys);
        // On the same day the entry with no time ("") comes before the 14:30 one.
        Assert.Equal([("", "06 ZZ 1", "arac"), ("14:30", "Ali Demir", "musteri")], ay.Olaylar["2025-06-15"].Select(x => (x.Saat, x.Ad, x.Varlik)));
        Assert.Contains(ay.Kaynaklar, k => k.Etiket == "Araç muayenesi");
        Assert.Equal(0, o.App.Takvim.Ay(2025, 9).IlkGunBosluk);
    }

    [Fact]
    public void Pano_kutucuklari_sayar_toplar_ve_liste_kartinin_tumu_suzgeci_satirlarina_uyar()
    {
        using var o = new TestOrtami(ornekVeri: false);
        foreach (var d in new[] { "aktif", "aktif", "aktif", "pasif" }) Ekle(o, "musteri", ("ad", "M " + d), ("durum", d));
        var yakin = Ekle(o, "fatura", ("no", "F1"), ("vade", Gun(3)), ("toplam", 250.5), ("durum", "acik"));
        var uzak = Ekle(o, "fatura", ("no", "F2"), ("vade", Gun(10)), ("toplam", 100), ("durum", "acik"));
        var buAy = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        Ekle(o, "fatura", ("no", "F3"), ("tarih", buAy.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)), ("toplam", 1000), ("durum", "odendi"));
        Ekle(o, "fatura", ("no", "F4"), ("tarih", buAy.AddMonths(-2).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)), ("toplam", 500), ("durum", "odendi"));

        var p = o.App.Pano.Hesapla();
        // Tiles give 3 active customers, open invoice totals of 250.5 + 100 = 350.5, and 0 cars.
        Assert.Equal([("Aktif müşteri", "3"), ("Açık faturalar", Tr.ParaBicim(350.5m, "₺")), ("Araç", "0")], p.Kutucuklar.Select(k => (k.Baslik, k.Deger)));
        // The first tile carries a durum=aktif filter, while the car tile has none.
        Assert.Equal("aktif", Assert.IsType<Dictionary<string, string?>>(p.Kutucuklar[0].Filtre)["durum"]);
        Assert.Null(p.Kutucuklar[2].Filtre);

        var grafik = p.Kartlar.Single(k => k.Tip == "grafik");
        // The six monthly points run oldest first: the paid invoice dated two months back is in
        // slot 3, and this month's 1000 is in the last slot.
        Assert.Equal([0m, 0m, 0m, 500m, 0m, 1000m], grafik.Seri!.Select(s => s.Deger));
        Assert.Equal("para", grafik.Bicim);

        var liste = p.Kartlar.Single(k => k.Tip == "liste");
        // The list card orders the open invoices by due date; each row has an empty first cell and
        // the formatted due date in the second.
        Assert.Equal([yakin, uzak], liste.Satirlar!.Select(s => s.Id));
        Assert.All(liste.Satirlar!, s => Assert.Equal(["", Tr.TarihBicim(Gun(s.Id == yakin ? 3 : 10))], s.Hucreler.Take(2)));
        var istek = new ListeIstegi();
        // Turning the card's condition into list filters, with null written as "__bos", must
        // return the same ids as the card, so opening its full list shows the same rows.
        foreach (var (a, d) in PanoMotoru.KosulFiltresi(liste.Oge.Kosul)) istek.Filtreler[a] = d ?? "__bos";
        Assert.Equal(liste.Satirlar!.Select(s => s.Id).Order(), o.App.Listele("fatura", istek).Satirlar.Select(k => k.Id).Order());
        // An empty-value condition reaches the list as null, which the list shows as "(boş)" and asks as "__bos".
        Assert.Null(PanoMotoru.KosulFiltresi(new Kosul { ["vade"] = null })["vade"]);

        Assert.Contains(p.Kartlar, k => k.Tip == "ozel");
        // The dashboard reminders include both open invoices, due in 3 and 10 days.
        Assert.Equal(2, p.Hatirlatmalar.Count);
    }

    [Fact]
    public void Rapor_donemde_gruplar_olcer_bos_donem_tarihleri_korur()
    {
        using var o = new TestOrtami(ornekVeri: false);
        Ekle(o, "fatura", ("no", "F1"), ("tarih", "2025-01-10"), ("toplam", 100), ("durum", "odendi"));
        Ekle(o, "fatura", ("no", "F2"), ("tarih", "2025-01-20"), ("toplam", 50), ("durum", "odendi"));
        Ekle(o, "fatura", ("no", "F3"), ("tarih", "2025-03-05"), ("toplam", 200), ("durum", "odendi"));
        Ekle(o, "fatura", ("no", "F4"), ("tarih", "2025-01-15"), ("toplam", 999), ("durum", "acik"));
        Ekle(o, "fatura", ("no", "F5"), ("tarih", "2024-12-31"), ("toplam", 77), ("durum", "odendi"));
        Ekle(o, "odeme", ("tarih", "2025-02-01"), ("tutar", 10), ("yontem", "havale"));
        Ekle(o, "odeme", ("tarih", "2025-02-02"), ("tutar", 20), ("yontem", "nakit"));
        Ekle(o, "odeme", ("tarih", "2025-02-03"), ("tutar", 5), ("yontem", "nakit"));

        // Only paid invoices in the period count: January gives 2 totalling 150, March gives 1
        // totalling 200. F4 is open and F5 is outside the period, and February has no row at all.
        var r = o.App.Raporlar.Calistir("ciro", "2025-01-01", "2025-03-31");
        Assert.Equal(("Ay", true), (r.GrupBasligi, r.TarihFiltreli));
        Assert.Equal([("Ocak 2025", "2|" + Tr.ParaBicim(150, "₺")), ("Mart 2025", "1|" + Tr.ParaBicim(200, "₺"))],
            r.Satirlar.Select(s => (s.GrupEtiketi, string.Join("|", s.Metinler))));
        // Column totals are 3 invoices and 350, and the chart plots the count per month.
        Assert.Equal([3m, 350m], r.Toplamlar);
        Assert.Equal([("Ocak 2025", 2m), ("Mart 2025", 1m)], r.Grafik);

        var y = o.App.Raporlar.Calistir("tahsilat_yontemi", "2025-01-01", "2025-12-31");
        // Payments are grouped by method with display labels: nakit has 2 totalling 25, havale 1
        // totalling 10.
        Assert.Equal([("Nakit", "2|" + Tr.ParaBicim(25, "₺")), ("Havale/EFT", "1|" + Tr.ParaBicim(10, "₺"))],
            y.Satirlar.Select(s => (s.GrupEtiketi, string.Join("|", s.Metinler))));

        var bos = o.App.Raporlar.Calistir("ciro", "2030-01-01", "2030-01-31");
        Assert.Empty(bos.Satirlar);
        // An empty period still echoes back the requested dates.
        Assert.Equal(("2030-01-01", "2030-01-31"), (bos.Bas, bos.Bit));

        var varsayilan = o.App.Raporlar.Calistir("ciro");
        var ay1 = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-11);
        // With no dates the period runs from the first day of the month eleven months back through
        // today, twelve months in all.
        Assert.Equal((ay1.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), Gun(0)), (varsayilan.Bas, varsayilan.Bit));

        Assert.NotNull(o.App.Raporlar.Ozel("borclular", new SayfaBaglami()));
        // borclular is built by Ozel; Calistir refuses it.
        Assert.Throws<Hata>(() => o.App.Raporlar.Calistir("borclular"));
    }

    [Fact]
    public void Arama_tek_harf_ve_telefon_rakamlariyla_bulur()
    {
        using var o = new TestOrtami(ornekVeri: false);
        var id = Ekle(o, "musteri", ("ad", "Şule Çınar"), ("telefon", "05321234567"));
        Ekle(o, "arac", ("plaka", "34 KL 77"), ("musteri", id));

        // A single letter is enough to search, and "532 123" finds the phone "05321234567" across
        // its digits.
        var tek = o.App.Arama.Ara("ş", 8);
        Assert.Equal((id, "Şule Çınar"), (tek.Single().Sonuclar.Single().Id, tek.Single().Sonuclar.Single().Ad));
        Assert.Equal("musteri", o.App.Arama.Ara("532 123", 8).Single().Varlik.Anahtar);
        Assert.Empty(o.App.Arama.Ara("zzz", 8));
    }

    [Fact]
    public void Menu_ve_hizli_ogeler_rolun_acamadiklarini_birakir()
    {
        using var o = new TestOrtami(ornekVeri: false);
        Ekle(o, "odeme", ("tarih", Gun(0)), ("tutar", 1), ("aciklama", "avans"));
        // As admin, the payment is found through its aciklama "avans".
        Assert.Contains(o.App.Arama.Ara("a", 8), g => g.Varlik.Anahtar == "odeme");
        var tumu = o.App.MenuGruplari().SelectMany(g => g.Ogeler).Select(x => x.Tur + ":" + x.Anahtar).ToList();
        Assert.Contains("varlik:odeme", tumu);
        Assert.Contains("rapor:ciro", tumu);

        // As personel, the payment entity, the ciro report and the whole Finans group disappear
        // from the menu; only borclular stays reachable, ciro's definition throws, and search
        // drops payments.
        Oturum(o, "personel");
        var gruplar = o.App.MenuGruplari().ToList();
        var ogeler = gruplar.SelectMany(g => g.Ogeler).Select(x => x.Tur + ":" + x.Anahtar).ToList();
        Assert.DoesNotContain("varlik:odeme", ogeler);
        Assert.DoesNotContain("rapor:ciro", ogeler);
        Assert.DoesNotContain(gruplar, g => g.Grup == "Finans");
        Assert.Equal(["borclular"], o.App.Raporlar.Erisilebilir().Select(r => r.Anahtar));
        Assert.Throws<Hata>(() => o.App.Raporlar.RaporTanimi("ciro"));
        Assert.DoesNotContain(o.App.Arama.Ara("a", 8), g => g.Varlik.Anahtar == "odeme");

        o.App.Kimlik.Cikis();
        // Oturum creates a user, so the admin is signed in again before the muhasebe user is made.
        o.App.Kimlik.OturumAc(o.App.Db.DegerTam("SELECT id FROM sistem_kullanici WHERE rol = 'yonetici'"));
        Oturum(o, "muhasebe");
        ogeler = [.. o.App.MenuGruplari().SelectMany(g => g.Ogeler).Select(x => x.Tur + ":" + x.Anahtar)];
        Assert.DoesNotContain("sayfa:gunluk_ozet", ogeler);
        Assert.Contains("baglanti:", ogeler);
        // For muhasebe the quick-add items reduce to fatura only.
        Assert.Equal(["fatura"], o.App.HizliOgeler().Select(h => h.Varlik));
    }
}
